using System;

namespace Babel
{
	/// <summary>
	/// Stav bodu.
	/// </summary>
	[Serializable]
	public struct PointState
	{
		public float X;
		public float Y;
		public float VX;
		public float VY;
        [System.Xml.Serialization.XmlIgnore]
		public float FX;
        [System.Xml.Serialization.XmlIgnore]
		public float FY;
        /// <summary>
        /// Vytvoreni stavu bodu se zadanou pozici.
        /// </summary>
        /// <param name="X">X - ova souradnice.</param>
        /// <param name="Y">Y - ova souradnice.</param>
        public PointState(float X, float Y)
            : this()
		{
			this.X=X;
			this.Y=Y;
		}
        /// <summary>
        /// Nascita prirustku stavu bodu. Nasobeni prirustku delkou kroku.
        /// </summary>
        /// <param name="State">Prirustek.</param>
        /// <param name="Step">Delka kroku.</param>
		public void Add(PointState State, float Step){
			X+=State.X*Step;
			Y+=State.Y*Step;
			VX+=State.VX*Step;
			VY+=State.VY*Step;
		}
        /// <summary>
        /// Vytvori textovou reprezentaci.
        /// </summary>
        /// <returns>Textova reprezentace bodu.</returns>
		public override string ToString(){
			return String.Format("{0:0.00}:{1:0.00} ({2:0.00},{3:0.00})",X,Y,VX,VY);
		}
        /// <summary>
        /// Serializace stavu bodu.
        /// </summary>
        /// <param name="Writer">Do jakeho souboru se ma serilaizovat.</param>
        public void Serialize(System.Xml.XmlTextWriter Writer)
        {
            // The X, Y, VX, VY order and BabelTower.NrFormat must match what Deserialize reads.
            Writer.WriteElementString("X", X.ToString("E",BabelTower.NrFormat));
            Writer.WriteElementString("Y", Y.ToString("E", BabelTower.NrFormat));
            Writer.WriteElementString("VX", VX.ToString("E", BabelTower.NrFormat));
            Writer.WriteElementString("VY", VY.ToString("E", BabelTower.NrFormat));
        }
        /// <summary>
        /// Deserializace.
        /// </summary>
        /// <param name="Reader">Odkud se ma deserializace cist.</param>
        /// <returns>Deserializovany stav bodu.</returns>
        public static PointState Deserialize(System.Xml.XmlTextReader Reader)
        {
            // Element names are not checked; the values are taken strictly in the order Serialize
            // writes them.
            float x = float.Parse(Reader.ReadElementString(), BabelTower.NrFormat);
            float y = float.Parse(Reader.ReadElementString(), BabelTower.NrFormat);
            return new PointState(x, y)
            {
                VX = float.Parse(Reader.ReadElementString(), BabelTower.NrFormat),
                VY = float.Parse(Reader.ReadElementString(), BabelTower.NrFormat),
            };
        }
	}

    /// <summary>
    /// Prezentuje bod v simulaci..
    /// </summary>
    [Serializable]
	public partial class ConnectionPoint
	{
        [System.Xml.Serialization.XmlIgnore]
        public PointState[] AddStates=null;
        [System.Xml.Serialization.XmlIgnore]
        public int No = 0;
        /// <summary>
        /// Serialize writes only State, so a loaded point has Pinned false, M 0 and new AddStates.
        /// </summary>
        public PointState State;
        [System.Xml.Serialization.XmlIgnore]
        public bool Pinned;
        /// <summary>
        /// Hmotnost.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public float M=0;

        /// <summary>
        /// Vytvoreni bodu na pozici 0,0.
        /// </summary>
        public ConnectionPoint()
            : this(0, 0, false)
        {
        }

        /// <summary>
        /// Vytvoreni bodu na pozici X,Y.
        /// </summary>
        /// <param name="X">X - ova souradnice.</param>
        /// <param name="Y">Y - ova souradnice.</param>
        /// <param name="Pinned">Je bod pevny.</param>
        public ConnectionPoint(float X, float Y, bool Pinned)
        {
            State = new PointState(X, Y);
            this.Pinned = Pinned;
            // Pet mezistavu, ktere pouziva BabelTower.Step.
            AddStates = new PointState[5];
        }

        #region Overriden operators

        #region Equals
        public override bool Equals(Object obj)
        {
            // Points are equal when their coordinates match exactly; velocity, mass and pin state
            // are ignored.
            return obj is ConnectionPoint && ((ConnectionPoint)obj).State.X == State.X && ((ConnectionPoint)obj).State.Y == State.Y;
        }

        #endregion

        #region ==
        public static bool operator ==(ConnectionPoint P1, ConnectionPoint P2)
        {
            // When exactly one side is null they are not equal. The casts to object stop this
            // operator from calling itself.
            if ((object)P1 == null != ((object)P2 == null)) { return false; }
            if ((object)P1 == null && (object)P2 == null) { return true; }
            return P1.State.X == P2.State.X && P1.State.Y == P2.State.Y;
        }
        #endregion
        #region !=
        public static bool operator !=(ConnectionPoint P1, ConnectionPoint P2)
        {
            return !(P1 == P2);
        }
        #endregion

        #region GetHashCode
        public override int GetHashCode()
        {
            // Built from the same coordinates that Equals compares.
            return State.X.GetHashCode() ^ State.Y.GetHashCode();
        }
        #endregion

        #endregion

        public void AddForce(float DFX, float DFY)
		{
			State.FX+=DFX;
			State.FY+=DFY;
		}

        /// <summary>
        /// Serializace sebe.
        /// </summary>
        /// <param name="Writer">Do jakeho souboru se ma zapisovat.</param>
        public void Serialize(System.Xml.XmlTextWriter Writer)
        {
            Writer.WriteStartElement("State");
            State.Serialize(Writer);
            Writer.WriteEndElement();
        }
        /// <summary>
        /// Deserializace bodu.
        /// </summary>
        /// <param name="Reader">Odkud se ma deserializovat.</param>
        /// <returns>Deserializovany bod.</returns>
        public static ConnectionPoint Deserialize(System.Xml.XmlTextReader Reader)
        {
            ConnectionPoint retValue = new ConnectionPoint();
            Reader.ReadStartElement("State");
            retValue.State = PointState.Deserialize(Reader);
            Reader.ReadEndElement();
            return retValue;
        }

        /// <summary>
        /// Vytvori kopii tohoto bodu.
        /// </summary>
        /// <returns>Kopie tohoto bodu.</returns>
        public ConnectionPoint Clone(){
            // Shallow copy: State is a struct and is copied, but the AddStates array is shared
            // with the original.
            return (ConnectionPoint)MemberwiseClone();
        }
	}
}
