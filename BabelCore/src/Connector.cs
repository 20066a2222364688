using System;
using System.Xml.Serialization;

namespace Babel
{
	/// <summary>
	/// Abstraktni trida konektoru - pruta, ...
	/// </summary>
	[Serializable] 
	abstract public class Connector
	{
		public static float[,] Lengths;
		private ConnectionPoint a;
		private ConnectionPoint b;
		[XmlElement("OriginalLength")] 
		public float OriginalLength;
		public bool Broken;

        /// <summary>
        /// Konstanta k.
        /// </summary>
        abstract public float k { get;}
        /// <summary>
        /// MAXIMALNI VAHA.
        /// </summary>
        abstract public float M { get;}
        /// <summary>
        /// Maximalni procentualni odchylka.
        /// </summary>
        abstract public float MaxP { get;}
        /// <summary>
        /// Barva.
        /// </summary>
        abstract public System.Drawing.Color Color { get;}
        /// <summary>
        /// Maximalni delka.
        /// </summary>
        abstract public float MaxLength { get;}

		/// <summary>
		/// Pointer to the first edge.
		/// </summary>
		public ConnectionPoint A {
			get { return a; }
			set {
				// The mass moves from the old point to the new one, so each point's M follows the
				// connectors attached to it.
				if(a!=null)	{ a.M-=RealM; }
				a=value;
				if(a!=null)	{ a.M+=RealM; }
			}
		}
		/// <summary>
		/// Pointer to the seccond edge.
		/// </summary>
		public ConnectionPoint B {
			get { return b; }
			set { 
				if(b!=null)	{ b.M-=RealM; }
				b=value;
				if(b!=null)	{ b.M+=RealM; }
			}
		}
		#region Property realna vaha
		public float RealM{
			// Mass grows with length and reaches the full M at MaxLength. Example: a Steel bar 40
			// long weighs 40*24/80 = 12.
			get { return OriginalLength*M/MaxLength; }
		}
		#endregion
		#region Property Length
        /// <summary>
        /// Delka konektoru.
        /// </summary>
		public float Length{ get { return (float)Math.Sqrt((A.State.X-B.State.X)*(A.State.X-B.State.X)+(A.State.Y-B.State.Y)*(A.State.Y-B.State.Y)); } }
		#endregion
        public int LengthPercent=100;
		#region Constructors
        /// <summary>
        /// Vytvoreni konektoru mezi dvema body a s realnou deleou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        /// <param name="OriginalLength">Realna delka.</param>
		public Connector(ConnectionPoint A,ConnectionPoint B,float OriginalLength){
			// OriginalLength must be set before A and B, because their setters add RealM, which is
			// computed from it.
			this.OriginalLength=OriginalLength;
			this.A=A;
			this.B=B;
            Broken = false;
			// The points are let go first, so they lose the mass that the setters gave them.
			if(OriginalLength>MaxLength){this.A=this.B=null;throw new ConnectorToLongException(MaxLength,OriginalLength);}
		}
        /// <summary>
        /// Vytvoreni prazdneho konektoru.
        /// </summary>
		public Connector(){
			A=B=null;
			OriginalLength=0;
			Broken=false;
		}
        /// <summary>
        /// Vytvoreni konektoru s realnou delou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        public Connector(ConnectionPoint A, ConnectionPoint B)
            : this(A,B,(float)Math.Sqrt((A.State.X-B.State.X)*(A.State.X-B.State.X) + (A.State.Y-B.State.Y)*(A.State.Y-B.State.Y))){
		}
		#endregion

        #region Overriden operators

        #region Equals
        public override bool Equals(object obj)
		{
			// Direction does not matter: A-B equals B-A.
			return obj is Connector && ((((Connector)obj).A.Equals(A) && ((Connector)obj).B.Equals(B)) || (((Connector)obj).A.Equals(B) && ((Connector)obj).B.Equals(A)));
		}
		#endregion

        #region ==
        public static bool operator ==(Connector C1, Connector C2)
		{
			if((object)C1 == null || (object)C2 == null){
				return ((object)C1==null)==((object)C2==null);
			}else{
				return	(C1.A==C2.A && C1.B==C2.B) || (C1.A==C2.B && C1.B==C2.A);
			}
		}
        #endregion
        #region !=
        public static bool operator !=(Connector C1, Connector C2)
		{
			return !(C1==C2);
		}
        #endregion

        #region GetHashCode
        public override int GetHashCode()
		{
			// A product of the two ends, so swapping A and B gives the same hash, as Equals
			// requires.
			return (int)(A.State.X*B.State.X);
		}
        #endregion

        #endregion

		/// <summary>
		/// Zkontroluje jestli se konektor roztrhnul 
		/// </summary>
		virtual public void CheckIfBroken()
		{
			float AConn=Length;
			// Truncated percent of the original length. Example: 105 long from 100 gives 105. The
			// connector breaks when this is more than MaxP away from 100 in either direction.
			LengthPercent=(int)(100*AConn/OriginalLength);
			if (Math.Abs(LengthPercent-100)>MaxP)
			{
				Broken=true;
			}
		}

        /// <summary>
        /// Vypocita sily
        /// </summary>
		virtual public void CalculateForces()
		{
			if(!Broken)
			{
				float AConn=Length;
				float DLen=AConn-OriginalLength; 
				// Each end gets half of DLen*k. With k positive, a stretched bar pulls its ends
				// together and a compressed one pushes them apart.
				float Force=DLen*k/2;

				float PX=B.State.X-A.State.X;
				float PY=B.State.Y-A.State.Y;
				// Force times the unit vector from A to B; the two ends get equal and opposite
				// forces.
				float SFX=Force*PX/AConn;
				float SFY=Force*PY/AConn;

				A.AddForce(SFX,SFY);
				B.AddForce(-SFX,-SFY);
			}
		}
		public override string ToString()
		{
			return String.Format("{0}%", LengthPercent);
		}
        /// <summary>
        /// Serializace konektoru.
        /// </summary>
        /// <param name="Writer">Kam se ma zapisovat.</param>
        /// <param name="Environment">Prostredi - nutne pro znalost skutecne konfigurace.</param>
        public void Serialize(System.Xml.XmlTextWriter Writer, EditEnvironment Environment)
        {
            EditEnvironment.AvailableToolInfo t = Environment.GetToolByType(this.GetType());
            // Spaces in the tool name become _x0020_ to form a valid element name; Deserialize
            // turns them back.
            Writer.WriteStartElement(t.Attributes.Name.Replace(" ", "_x0020_"));
            Writer.WriteElementString("OriginalLength", OriginalLength.ToString("E", BabelTower.NrFormat));
            Writer.WriteElementString("LengthPercent", LengthPercent.ToString());
            Writer.WriteElementString("Broken", Broken.ToString());
            Writer.WriteStartElement("A");
            A.Serialize(Writer);
            Writer.WriteEndElement();
            Writer.WriteStartElement("B");
            B.Serialize(Writer);
            Writer.WriteEndElement();
            Writer.WriteEndElement();
        }

        /// <summary>
        /// Deserializuje konektor.
        /// </summary>
        /// <param name="Reader">Odkud se ma nacitat.</param>
        /// <param name="Environment">Prostredi - nutne pro vytvoreni bodu.</param>
        /// <returns>Konektor odpovidajici nactenemu typu.</returns>
        public static Connector Deserialize(System.Xml.XmlTextReader Reader,EditEnvironment Environment)
        {
            // The element name selects the tool, whose type needs a public parameterless
            // constructor.
            Connector retValue = (Connector)Environment.FindToolByName(Reader.Name.Replace("_x0020_", " ")).ConnectorType.GetConstructor(new Type[] { }).Invoke(null);
            retValue.OriginalLength = Single.Parse(Reader.ReadElementString(), BabelTower.NrFormat);
            retValue.LengthPercent = Int32.Parse(Reader.ReadElementString(), BabelTower.NrFormat);
            retValue.Broken = Boolean.Parse(Reader.ReadElementString());
            Reader.ReadStartElement("A");
            // A and B go through the setters after OriginalLength is read, so the new points get
            // this connector's mass.
            retValue.A = ConnectionPoint.Deserialize(Reader);
            Reader.ReadEndElement();
            Reader.ReadStartElement("B");
            retValue.B = ConnectionPoint.Deserialize(Reader);
            Reader.ReadEndElement();
            return retValue;
        }

        /// <summary>
        /// Vytvoreni kopie.
        /// </summary>
        /// <returns>Kopie.</returns>
        public Connector Clone(){
            Connector retValue = (Connector)MemberwiseClone();
            // The ends are cloned too, so the copy shares no points with the original. The clones
            // keep the M of the originals.
            retValue.a=a.Clone();
            retValue.b=b.Clone();
            return retValue;
        }
	}
}
