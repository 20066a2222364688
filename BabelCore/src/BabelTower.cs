/*
 * Holds a structure of point masses joined by connectors, edits it and simulates it, either in a
 * native library or in a managed integrator. The editing methods keep ConnectionPoints as the
 * shared set of endpoints. Adding a connector merges its ends with existing points, and removing
 * one takes mass off its ends and drops points left with almost none. A native run needs
 * InitComputingCore, then repeated Step calls, with UpdateData copying positions and connector
 * states back and Cleanup ending it. EnvInfoProvider must be set before adding, removing, loading
 * or clearing, and optional history recorders receive each change.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;


namespace Babel
{
	[Serializable]
	public class BabelTower : IDeserializationCallback
	{
		/// <summary>
		/// Damping rate: each managed step multiplies velocity by (1 - F*Step), e.g. 0.999 for Step
		/// 1; it is also sent to the native core.
		/// </summary>
		private const float F = 0.001F;
		/// <summary>
		/// Gravity per unit of mass, added to FY in ModifyForces and sent to the native core.
		/// </summary>
		private const float G = 2;
		/// <summary>
		/// Selects the native library path in InitComputingCore, Step and UpdateData instead of the
		/// managed integrator.
		/// </summary>
		private bool UseComputingCore = true;
		[XmlIgnore()] 
		public ArrayList ConnectionPoints = new ArrayList();
		[XmlElement(Type = typeof(Connector))] 
		public ArrayList Connectors = new ArrayList();
		/// <summary>
		/// Culture-independent format with four decimals, a dot separator and no digit grouping,
		/// set once by the static constructor.
		/// </summary>
		public static NumberFormatInfo NrFormat;
		[XmlIgnore()]
		public IEnvironmentInfoProvider EnvInfoProvider;

		static BabelTower()
		{
			NrFormat = new NumberFormatInfo();
			NrFormat.NumberDecimalDigits = 4;
			NrFormat.NumberDecimalSeparator = ".";
			NrFormat.NumberGroupSeparator = "";
			NrFormat.NumberGroupSizes = new int[] {9};
		}

		/// <summary>
		/// Native core: Init receives the packed point and connector records built by
		/// InitComputingCore, Calculate advances it, GetData fills the caller's buffers and Cleanup
		/// ends it.
		/// </summary>
		[DllImport("ComputingCore.dll", EntryPoint = "Init")]
		public static extern void ExtInit(ref float F, ref float G, ref float LowestPoint, int PointCount, byte[] Points, int ConnectorCount, byte[] Connectors);
		[DllImport("ComputingCore.dll", EntryPoint = "Calculate")]
		public static extern void ExtCalculate (ref float Step);
		[DllImport("ComputingCore.dll", EntryPoint = "GetData")]
		public static extern void ExtGetData (int PointCount, byte[] Points, int ConnectorCount, byte[] Connectors);
		[DllImport("ComputingCore.dll", EntryPoint = "Cleanup")]
		public static extern void ExtCleanup();

		/// <summary>
		/// Packs each point as X, Y, VX, VY, M and an int pinned flag, and each connector as two
		/// int slots starting at 100 and 0, then k, OriginalLength, the two endpoint indices and
		/// MaxP as an int. The point loop must run first because it assigns each point's No, which
		/// the connector records use as endpoint indices.
		/// </summary>
		public void InitComputingCore(float LowestPoint)
		{
			if (UseComputingCore)
			{
				MemoryStream ms = new MemoryStream();
				BinaryWriter bw = new BinaryWriter (ms);
				MemoryStream msC = new MemoryStream();
				BinaryWriter bwC = new BinaryWriter (msC);
				int i;
				for (i=0; i<this.ConnectionPoints.Count; i++)
				{
					bw.Write (((ConnectionPoint)this.ConnectionPoints[i]).State.X);
					bw.Write (((ConnectionPoint)this.ConnectionPoints[i]).State.Y);
					bw.Write (((ConnectionPoint)this.ConnectionPoints[i]).State.VX);
					bw.Write (((ConnectionPoint)this.ConnectionPoints[i]).State.VY);
					bw.Write (((ConnectionPoint)this.ConnectionPoints[i]).M);
					bw.Write (((ConnectionPoint)this.ConnectionPoints[i]).Pinned?1:0);
					((ConnectionPoint)this.ConnectionPoints[i]).No = i;
				}
				for (i=0; i<this.Connectors.Count; i++)
				{
					// These two slots sit where UpdateData reads LengthPercent and Broken, so each
					// connector starts at 100 percent and not broken.
					bwC.Write (100);
					bwC.Write (0);
					bwC.Write (((Connector)this.Connectors[i]).k);
					bwC.Write (((Connector)this.Connectors[i]).OriginalLength);
					bwC.Write (((Connector)this.Connectors[i]).A.No);
					bwC.Write (((Connector)this.Connectors[i]).B.No);
					bwC.Write ((int)((Connector)this.Connectors[i]).MaxP);
				}
				float Damping=F;
				float Gravity=G;
				// Constants cannot be passed by ref, so F and G go through local copies.
				ExtInit (ref Damping, ref Gravity, ref LowestPoint, this.ConnectionPoints.Count, ms.GetBuffer(), this.Connectors.Count, msC.GetBuffer());
			}
		}

		protected void ModifyForces(ConnectionPoint ConnectionPoint)
		{
			// Gravity adds G per unit of mass to FY; positive Y points downward here.
			ConnectionPoint.State.FY += G*ConnectionPoint.M;
		}

		/// <summary>
		/// Returns the rate of change used by Step's four evaluations. VX and VY become force over
		/// mass times Step, X and Y become the sum of that and the old velocity times Step, and the
		/// forces are reset to zero. With Step 1, FX 4 and Mass 2, VX becomes 2.
		/// </summary>
		public PointState CalculateNextState(PointState State, float Mass, float Step)
		{
			PointState tmp = State;
			tmp.VX = Step * tmp.FX / Mass;
			tmp.VY = Step * tmp.FY / Mass;
			tmp.X = (tmp.VX + State.VX) * Step;
			tmp.Y = (tmp.VY + State.VY) * Step;
			tmp.FX = 0;
			tmp.FY = 0;
			return tmp;
		}

		/// <summary>
		/// With the native core this only advances it, and UpdateData must follow before the
		/// results are visible. Otherwise it runs a four-stage integration over the unpinned points
		/// and then checks each connector for breaking.
		/// </summary>
		public void Step(float Step)
		{
			if (this.UseComputingCore)
				ExtCalculate (ref Step);
			else
			{
				// Every stage restores State from AddStates[0], whose forces are zero, so each
				// stage evaluates from the same start state with fresh forces.
				foreach (ConnectionPoint cp in this.ConnectionPoints)
				{
					cp.State.FX = 0;
					cp.State.FY = 0;
					cp.AddStates[0] = cp.State;
				}
				foreach (Connector c in this.Connectors)
				{
					c.CalculateForces();
				}
				// First stage: the rate is taken at the start state, then State moves half a step
				// along it for the next force pass. Pinned points are skipped in every stage, so
				// their state never changes here.
				foreach (ConnectionPoint cp in this.ConnectionPoints)
				{
					if (!cp.Pinned)
					{
						ModifyForces (cp);
						cp.AddStates[1] = CalculateNextState(cp.State, cp.M, 1);
						cp.State = cp.AddStates[0];
						cp.State.Add (cp.AddStates[1], Step*0.5F);
					}
				}
				foreach (Connector c in this.Connectors)
				{
					c.CalculateForces();
				}
				// Second stage, again half a step from the start state, using the rate found at
				// the first midpoint.
				foreach (ConnectionPoint cp in this.ConnectionPoints)
				{
					if (!cp.Pinned)
					{
						ModifyForces (cp);
						cp.AddStates[2] = CalculateNextState(cp.State, cp.M, 1);
						cp.State = cp.AddStates[0];
						cp.State.Add (cp.AddStates[2], Step*0.5F);
					}
				}
				foreach (Connector c in this.Connectors)
				{
					c.CalculateForces();
				}
				foreach (ConnectionPoint cp in this.ConnectionPoints)
				{
					if (!cp.Pinned)
					{
						ModifyForces(cp);
						cp.AddStates[3] = CalculateNextState(cp.State, cp.M, 1);
						cp.State = cp.AddStates[0];
						// The fourth evaluation is taken a whole step ahead.
						cp.State.Add (cp.AddStates[3], Step);
					}
				}
				foreach (Connector c in this.Connectors)
				{
					c.CalculateForces();
				}
				// Combines the four rates with the weights 1/6, 1/3, 1/3 and 1/6 into the
				// velocity, damps it, then moves the position by the new velocity times Step. Only
				// the VX and VY of the rates are used here.
				foreach (ConnectionPoint cp in this.ConnectionPoints)
				{
					if (!cp.Pinned)
					{
						ModifyForces(cp);
						cp.AddStates[4] = CalculateNextState(cp.State, cp.M, 1);
						cp.State = cp.AddStates[0];
						cp.State.VX+=(cp.AddStates[1].VX*Step/6);
						cp.State.VY+=(cp.AddStates[1].VY*Step/6);
						cp.State.VX+=(cp.AddStates[2].VX*Step/3);
						cp.State.VY+=(cp.AddStates[2].VY*Step/3);
						cp.State.VX+=(cp.AddStates[3].VX*Step/3);
						cp.State.VY+=(cp.AddStates[3].VY*Step/3);
						cp.State.VX+=(cp.AddStates[4].VX*Step/6);
						cp.State.VY+=(cp.AddStates[4].VY*Step/6);
						cp.State.VX*=(1-F*Step);
						cp.State.VY*=(1-F*Step);
						cp.State.X+=cp.State.VX*Step;
						cp.State.Y+=cp.State.VY*Step;
					}
				}
				// Break
				foreach (Connector c in this.Connectors)
				{
					c.CheckIfBroken();
				}
			}
		}

		/// <summary>
		/// Copies the native results back and does nothing on the managed path. Each point has a
		/// 24-byte record: X and Y are read and 16 bytes skipped. Each connector has a 28-byte
		/// record whose first two ints become LengthPercent and Broken (nonzero means broken), and
		/// the remaining 20 bytes are skipped.
		/// </summary>
		public void UpdateData()
		{
			if (UseComputingCore)
			{
				byte[] bufP=new byte[this.ConnectionPoints.Count*(2*4+4*4)];
				byte[] bufC=new byte[this.Connectors.Count*(2*4+5*4)];
				BinaryReader brP = new BinaryReader (new MemoryStream(bufP));
				BinaryReader brC = new BinaryReader (new MemoryStream(bufC));
				ExtGetData (this.ConnectionPoints.Count, bufP, this.Connectors.Count, bufC);
				for (int i=0; i<this.ConnectionPoints.Count;i++)
				{
					((ConnectionPoint)this.ConnectionPoints[i]).State.X = brP.ReadSingle();
					((ConnectionPoint)this.ConnectionPoints[i]).State.Y = brP.ReadSingle();
					brP.BaseStream.Seek(2*4+2*4, SeekOrigin.Current);
				}
				for (int i=0; i<this.Connectors.Count; i++)
				{
					((Connector)this.Connectors[i]).LengthPercent = brC.ReadInt32();
					((Connector)this.Connectors[i]).Broken = brC.ReadInt32()!=0;
					brC.BaseStream.Seek(5*4,SeekOrigin.Current);
				}
			}
		}

		public void Cleanup()
		{
			ExtCleanup();
		}

		/// <summary>
		/// Pinned is always overwritten from the environment's IsPointConst for the point's
		/// position, even for a point already in the list. If an equal point is already present,
		/// that instance is returned, so connectors meeting there share one object.
		/// </summary>
		public ConnectionPoint AddConnectionPoint(ConnectionPoint ConnectionPoint)
		{
			ConnectionPoint.Pinned = EnvInfoProvider.IsPointConst (ConnectionPoint.State.X, ConnectionPoint.State.Y);
			foreach (ConnectionPoint cp in this.ConnectionPoints)
			{
				if (ConnectionPoint == cp)
					return cp;
			}
			this.ConnectionPoints.Add (ConnectionPoint);
			return ConnectionPoint;
		}

		public ConnectionPoint AddConnectionPoint(float X, float Y, bool Pinned)
		{
			// The Pinned argument is replaced by the environment's answer in the overload called.
			return AddConnectionPoint (new ConnectionPoint(X,Y,Pinned));
		}

		/// <summary>
		/// If the connector is already present, it is recorded as overwritten and the existing one
		/// is returned. Otherwise the environment is told its type, a connector longer than
		/// MaxLength throws ConnectorToLongException, and its ends are merged with existing points
		/// before it is added. AddAction false lets a caller group several adds under one action it
		/// records itself.
		/// </summary>
		public Connector AddConnector(Connector Connector, IHistoryRecorder Recorder, bool AddAction)
		{
			foreach (Connector c in this.Connectors)
			{
				if (Connector == c)
				{
					if (Recorder!=null)
					{
						if (AddAction)
							Recorder.AddAction (Babel.Action.ActionType.Add);
						Recorder.AddConnector (Connector, true);
					}
					return c;
				}
			}
			// This is reported before the length check, so a rejected connector has already been
			// reported to the environment.
			EnvInfoProvider.UseConnector(Connector.GetType());
			if (Connector.OriginalLength > Connector.MaxLength)
			{
				throw new Babel.ConnectorToLongException(Connector.MaxLength, Connector.OriginalLength);
			}
			Connector.A = AddConnectionPoint (Connector.A);
			Connector.B = AddConnectionPoint (Connector.B);
			this.Connectors.Add (Connector);
			if (Recorder!=null) 
			{
				if (AddAction)
					Recorder.AddAction (Babel.Action.ActionType.Add);
				Recorder.AddConnector (Connector);
			}
			return Connector;
		}

		public Connector AddConnector(float X1, float Y1, bool P1, float X2, float Y2, bool P2, Type ConnectorType, IHistoryRecorder Recorder, bool AddAction)
		{
			// ConnectorType needs a public constructor taking two ConnectionPoint arguments; if it
			// has none, GetConstructor returns null and the next line throws.
			System.Reflection.ConstructorInfo ci = ConnectorType.GetConstructor(new Type[] {typeof(ConnectionPoint), typeof(ConnectionPoint)});
			return AddConnector ((Connector)ci.Invoke(new object[] {new ConnectionPoint(X1,Y1,P1), new ConnectionPoint(X2,Y2,P2)}), Recorder, AddAction);
		}

		private float Distance(ConnectionPoint Point, float X, float Y)
		{
			return (float)Math.Sqrt((Point.State.X-X)*(Point.State.X-X)+(Point.State.Y-Y)*(Point.State.Y-Y));
		}

		/// <summary>
		/// Returns the first point in list order that is closer than MaxDistance, not the nearest
		/// one, or null.
		/// </summary>
		public ConnectionPoint FindConnectionPoint(float X, float Y, float MaxDistance)
		{
			foreach (ConnectionPoint cp in this.ConnectionPoints)
			{
				if (this.Distance(cp, X, Y)<MaxDistance)
					return cp;		
			}
			return null;
		}

		/// <summary>
		/// A connector is selected only when both endpoints, truncated to integers, lie in Rect;
		/// Rectangle.Contains excludes the right and bottom edges, so a point at X = Rect.Right is
		/// outside.
		/// </summary>
		public ArrayList GetConnectorsInRect(Rectangle Rect)
		{
			ArrayList Selected = new ArrayList();
			foreach (Connector c in this.Connectors)
			{
				if (Rect.Contains((int)c.A.State.X, (int)c.A.State.Y) && Rect.Contains((int)c.B.State.X, (int)c.B.State.Y))
					Selected.Add (c);
			}
			return Selected;
		}

		/// <summary>
		/// Moving removes each original first, except those that are keys in Overwritten, and then
		/// re-adds a copy shifted by DX and DY; copying skips removal after the environment checks
		/// the list. One AddAction(DX, DY) covers all the adds, so each AddConnector gets AddAction
		/// false. Afterwards the caller's list holds the new connectors, e.g. with DX 10 a
		/// connector from (0,0) to (5,0) becomes one from (10,0) to (15,0).
		/// </summary>
		public void MoveCopyConnectors(ArrayList Connectors, float DX, float DY, bool Move, IHistoryRecorder Recorder, Hashtable Overwritten)
		{
			if (!Move)
				EnvInfoProvider.CheckConnectors(Connectors);
			if (Move)
				foreach (Connector c in Connectors)
				{
					if  (Overwritten==null || !Overwritten.ContainsKey(c))
						RemoveConnector (c, null, false);
				}
			{
				// This block runs for both moving and copying.
				Queue Q = new Queue();
				if (Recorder!=null)
					Recorder.AddAction (DX, DY);
				foreach (Connector c in Connectors)
				{
					Q.Enqueue (
						AddConnector (
							c.A.State.X +DX,
							c.A.State.Y+DY,
							c.A.Pinned,
							c.B.State.X+DX,
							c.B.State.Y+DY,
							c.B.Pinned,
							c.GetType(),
							Recorder,
							false)
						);
				}
				Connectors.Clear();
				Connectors.AddRange(Q);
			}
		}

		/// <summary>
		/// Recorder must not be null here; one Delete action covers every removal.
		/// </summary>
		public void RemoveConnectors (ArrayList Connectors, IHistoryRecorder Recorder)
		{
			Recorder.AddAction (Action.ActionType.Delete);
			foreach (Connector c in Connectors)
			{
				this.RemoveConnector (c, Recorder, false);
			}
		}

		/// <summary>
		/// Gives the perpendicular distance from (X, Y) to the connector's line, using the
		/// projection of A-to-point onto A-to-B divided by OriginalLength. A projection outside (0,
		/// OriginalLength] gives Single.MaxValue. Example: A (0,0), B (10,0), OriginalLength 10,
		/// point (4,3): LP 40, lp 4, distance sqrt(16+9-16) = 3.
		/// </summary>
		protected float ConnectorDistance(Connector Connector, float X, float Y)
		{
			float MX = X - Connector.A.State.X;
			float MY = Y - Connector.A.State.Y;
			float CX = Connector.B.State.X - Connector.A.State.X;
			float CY = Connector.B.State.Y - Connector.A.State.Y;
			float LP = MX*CX+MY*CY;
			float lp = LP/Connector.OriginalLength;
			if (lp>0 && lp<=Connector.OriginalLength)
				return (float)Math.Sqrt(MX*MX+MY*MY-lp*lp);
			else
				return Single.MaxValue;
		}

		/// <summary>
		/// Picks the connector with the smallest distance. Starting at MaxDistance + 1 and
		/// comparing with &lt;= accepts distances up to MaxDistance + 1, and on ties the later
		/// connector wins. Returns null when none qualifies.
		/// </summary>
		public Connector FindConnector(float X, float Y, float MaxDistance, ICollection Connectors)
		{
			float MinDistance = MaxDistance+1, D;
			Connector Result = null;
			foreach (Connector c in Connectors)
			{
				if ((D=this.ConnectorDistance(c,X,Y))<=MinDistance)
				{
					MinDistance = D;
					Result = c;
				}
			}
			return Result;
		}

		public Connector FindConnector(float X, float Y, float MaxDistance)
		{
			return this.FindConnector (X, Y, MaxDistance, this.Connectors);
		}

		/// <summary>
		/// Works on the stored instance found by IndexOf; a connector not in the list gives index
		/// -1 and the lookup throws. Each end loses RealM of mass and is dropped from
		/// ConnectionPoints once its mass falls to 0.0001 or less.
		/// </summary>
		public void RemoveConnector (Connector Connector, IHistoryRecorder Recorder, bool StartAction)
		{
			this.EnvInfoProvider.RemoveConnector  (Connector.GetType());
			Connector = (Connector)this.Connectors[this.Connectors.IndexOf(Connector)];
			Connector.A.M-=Connector.RealM;
			Connector.B.M-=Connector.RealM;
			if (Connector.A.M<=0.0001)
				this.ConnectionPoints.Remove (Connector.A);
			if (Connector.B.M<=0.0001)
				this.ConnectionPoints.Remove (Connector.B);
			this.Connectors.Remove (Connector);
			if (Recorder!=null)
			{
				if (StartAction)
					Recorder.AddAction (Action.ActionType.Delete);
				Recorder.AddConnector (Connector);
			}
		}

		/// <summary>
		/// Connectors touching the point are collected first because removing them while
		/// enumerating Connectors would break the enumeration. The point itself leaves the list
		/// only through the mass rule in RemoveConnector.
		/// </summary>
		public void RemovePoint(ConnectionPoint Point, IHistoryRecorder Recorder)
		{
			Queue q = new Queue();
			foreach (Connector c in this.Connectors)
			{
				if (c.A == Point || c.B == Point)
					q.Enqueue (c);
			}
			if (Recorder!=null)
				Recorder.AddAction(Babel.Action.ActionType.Delete);
			foreach (Connector c in q)
			{
				this.RemoveConnector (c, Recorder, false);
			}
		}

		#region Neuer SerializationObject

		/// <summary>
		/// Rebuilds ConnectionPoints, which is not serialized, by merging every connector's ends,
		/// rejects any connector longer than its MaxLength, then reports the whole list to the
		/// environment. EnvInfoProvider must already be set, as the Deserialize methods do.
		/// </summary>
		public void OnDeserialization(object sender)
		{
			foreach (Connector c in this.Connectors)
			{
				c.A = this.AddConnectionPoint (c.A);
				c.B = this.AddConnectionPoint (c.B);
				if (c.OriginalLength > c.MaxLength)
				{
					throw new Babel.ConnectorToLongException(c.MaxLength, c.OriginalLength);
				}
			}
			this.EnvInfoProvider.UseConnectors (this.Connectors);
		}

		public void Serialize(XmlTextWriter Writer, EditEnvironment Environment)
		{
			Writer.WriteStartElement ("BabelTower");
			foreach (Connector c in Connectors)
			{
				c.Serialize (Writer, Environment);
			}
			Writer.WriteEndElement();
		}

		public void Serialize(XmlWriter Writer, XmlAttributeOverrides Overrides)
		{
			XmlSerializer xs = new XmlSerializer (this.GetType(), Overrides);
			xs.Serialize (Writer, this);
		}

		/// <summary>
		/// Reads child elements while their name, with "_x0020_" turned back into a space, is a
		/// tool the environment knows; the first other name ends the list.
		/// </summary>
		public static BabelTower Deserialize (XmlTextReader Reader, EditEnvironment Environment)
		{
			BabelTower bt = new BabelTower();
			Reader.ReadStartElement();
			while (Environment.FindToolByName(Reader.Name.Replace ("_x0020_", " "))!=null)
			{
				bt.Connectors.Add (Connector.Deserialize (Reader, Environment));
				Reader.Read();
			}
			Reader.ReadEndElement();
			bt.EnvInfoProvider = Environment;
			bt.OnDeserialization (null);
			return bt;
		}

		public static BabelTower Deserialize (XmlReader Reader, XmlAttributeOverrides Overrides, 
			IEnvironmentInfoProvider ConstPointProvider)
		{
			XmlSerializer xs = new XmlSerializer (typeof(BabelTower),Overrides);
			BabelTower bt = (BabelTower)xs.Deserialize (Reader);
			bt.EnvInfoProvider = ConstPointProvider;
			bt.OnDeserialization (null);
			return bt;
		}

		public static BabelTower Deserialize (Stream Stream, XmlAttributeOverrides Overrides,
			IEnvironmentInfoProvider ConstPointProvider)
		{
			XmlSerializer xs = new XmlSerializer (typeof(BabelTower),Overrides);
			BabelTower bt = (BabelTower)xs.Deserialize (Stream);
			bt.EnvInfoProvider = ConstPointProvider;
			bt.OnDeserialization (null);
			return bt;
		}

		/// <summary>
		/// Also resets the environment, so EnvInfoProvider must be set.
		/// </summary>
		public void Clear()
		{
			this.ConnectionPoints.Clear();
			this.Connectors.Clear();
			this.EnvInfoProvider.Reset();
		}

		#endregion <Neuer SerializationObject>
	}
}
