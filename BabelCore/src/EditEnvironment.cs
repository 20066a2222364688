/*
 * Holds the editing setup: the fixed points, the list of connector tools with how many of each may
 * still be used, and the chosen tool. Each tool entry loads its connector type by reflection from
 * an assembly file and reads its ConnectorDescriptionAttribute, whose Name is the key used to pick
 * tools, build connectors and name them in XML. The GetConnector overloads build connectors by
 * finding a constructor through reflection. UseConnector, RemoveConnector and Reset keep the
 * counts, and CheckConnectors tests a list against them without changing anything. Serialize and
 * Deserialize use the same element order.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Xml.Serialization ;
using System.Xml;

namespace Babel
{
	/// <summary>
	/// Vytvori informaci o editacnim prostredi
	/// </summary>
	public class EditEnvironment : IEnvironmentInfoProvider
    {
        /// <summary>
        /// Fixed points as System.Drawing.Point, so their coordinates are whole numbers, and
        /// IsPointConst compares float positions against them exactly.
        /// </summary>
        [XmlElement(Type = typeof(Point))]
        public ArrayList ConstPoints = new ArrayList();
        /// <summary>
        /// Link with a Hashtable which contains information about available tools listed by that tools' types
        /// </summary>
        [XmlElement(Type = typeof(AvailableToolInfo))]
        public ArrayList AvailableTools = new ArrayList();
        /// <summary>
        /// Set only by the ActualTool setter, to the MaxLength of the tool it matched; Serialize
        /// does not write it.
        /// </summary>
        [XmlIgnore]
        public float ActualToolMaxLen = 0;
        public string FullName = "";

        /// <summary>
        /// With Init true, registers four connector types from the file of the running assembly,
        /// 999 of each; with Init false (the parameterless form that Deserialize uses) the list
        /// starts empty.
        /// </summary>
        public EditEnvironment(bool Init)
        {
            if (Init)
            {
                AvailableTools.Add(new AvailableToolInfo(Path.GetFileName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "Babel.Bungee", 999));
                AvailableTools.Add(new AvailableToolInfo(Path.GetFileName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "Babel.Steel", 999));
                AvailableTools.Add(new AvailableToolInfo(Path.GetFileName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "Babel.SteelRope", 999));
                AvailableTools.Add(new AvailableToolInfo(Path.GetFileName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "Babel.Wood", 999));
            }
        }
        public EditEnvironment() : this(false) { }

        /// <summary>
        /// Jmeno aktualniho nastroje.
        /// </summary>
        protected string actualTool;
		/// <summary>
		/// Accepts only a name found among the tools' attribute names; any other value, null
		/// included, leaves actualTool null while ActualToolMaxLen keeps its last value. If two
		/// tools share a name, the later one sets the length.
		/// </summary>
		public string ActualTool { 
			get { return actualTool; }
			set {
				actualTool=null;
                foreach (AvailableToolInfo t in AvailableTools)
                {
                    if (t.Attributes.Name == value)
                    {
                        actualTool = value;
                        ActualToolMaxLen = t.Attributes.MaxLength;
                    }
                }
			}
		}
        /// <summary>
        /// Vrati informace o nastroji.
        /// </summary>
        /// <param name="Name">Jmeno nastroje - ktery se ma vratit</param>
        /// <returns>Informace o nastroji</returns>
        public AvailableToolInfo FindToolByName(string Name)
        {
            // Returns the first tool whose attribute Name equals Name exactly, or null.
            // Connector.Deserialize turns _x0020_ back into spaces first, so the element
            // Steel_x0020_rope finds the tool named "Steel rope".
            foreach (AvailableToolInfo t in AvailableTools)
            {
                if (t.Attributes.Name == Name)
                {
                    return t;
                }
            }
            return null;
        }

        #region IEnvironmentInfoProvider Members

        /// <summary>
        /// Finds the tool's type and calls its (ConnectionPoint, ConnectionPoint, float)
        /// constructor. The Connector constructor throws ConnectorToLongException when Length
        /// exceeds MaxLength, and Invoke hands that to the caller wrapped in a
        /// TargetInvocationException.
        /// </summary>
        public Connector GetConnector(string TypeName, ConnectionPoint A, ConnectionPoint B, float Length)
        {
            AvailableToolInfo a = FindToolByName(TypeName);
            Type t = a.ConnectorType;
            ConstructorInfo ci = t.GetConstructor(new Type[] { typeof(ConnectionPoint), typeof(ConnectionPoint), typeof(float) });
            return (Connector)ci.Invoke(
                        new object[] { A, B, Length }
                        );
        }
        /// <summary>
        /// Uses the two-point constructor instead, so the connector's length is the current
        /// distance between A and B.
        /// </summary>
        public Connector GetConnector(string TypeName, ConnectionPoint A, ConnectionPoint B)
        {
            AvailableToolInfo a = FindToolByName(TypeName);
            Type t = a.ConnectorType;
            ConstructorInfo ci = t.GetConstructor(new Type[] { typeof(ConnectionPoint), typeof(ConnectionPoint) });
            return (Connector)ci.Invoke(
                        new object[] { A, B }
                        );
        }
        /// <summary>
        /// Uses whatever ActualTool holds, so a tool has to be chosen through the setter first.
        /// </summary>
        public Connector GetConnector(ConnectionPoint A, ConnectionPoint B, float Length)
        {
            return GetConnector(ActualTool, A, B, Length);
        }
        public Connector GetConnector(ConnectionPoint A, ConnectionPoint B)
        {
            return GetConnector(ActualTool, A, B);
        }

        #endregion

        #region Interface implemenation independent methods

        public ContextMenu CreateContextMenu(EventHandler Handler)
        {
            ContextMenu context = new ContextMenu();
            // Sorting a copy leaves the order of AvailableTools unchanged, and that is the order
            // Serialize writes.
            ArrayList resortedList = new ArrayList(AvailableTools);
            resortedList.Sort(new ToolEntriesComparer());
            foreach (AvailableToolInfo t in resortedList)
            {
                MenuItem item = new MenuItem();
                // Example for Steel with 999 left: Steel(999), a tab, then M:24.00 k:1000.00
                // Max%:009.00 MaxL:080.00. k is shown as its absolute value because the rope types
                // give it a negative sign.
                item.Text = String.Format("{0}({5})\tM:{1:00.00} k:{2:0000.00} Max%:{3:000.00} MaxL:{4:000.00}", t.Attributes.Name, t.Attributes.M, Math.Abs(t.Attributes.k), t.Attributes.MaxP, t.Attributes.MaxLength, t.Count);
                // A tool with no pieces left shows but can't be picked; every item gets the same
                // Handler, which has to tell them apart by the item it receives.
                item.Enabled = (t.Count > 0);
                item.Checked = (t.Attributes.Name == actualTool);
                item.Click += Handler;
                context.MenuItems.Add(item);
            }
            return context;
        }

        /// <summary>
        /// Writes each fixed point as its own ConstPoints element, then one AvailableTools element
        /// per tool, then FullName, which is the order Deserialize reads back.
        /// </summary>
        public void Serialize(XmlTextWriter Writer)
        {
            Writer.WriteStartElement("EditEnvironment");
            #region Const Points
            foreach (Point p in ConstPoints)
            {
                Writer.WriteStartElement("ConstPoints");
                Writer.WriteElementString("X", p.X.ToString());
                Writer.WriteElementString("Y", p.Y.ToString());
                Writer.WriteEndElement();
            }
            #endregion
            #region Available tools
            foreach (AvailableToolInfo t in AvailableTools)
            {
                t.Serialize(Writer);
            }
            #endregion
            #region FullName
            Writer.WriteElementString("FullName", FullName);
            #endregion
            Writer.WriteEndElement();
        }
        public static EditEnvironment Deserialize(XmlTextReader Reader)
        {
            EditEnvironment retValue = new EditEnvironment();
            // Moves one node, opens the EditEnvironment element and moves again before testing
            // names. Each loop then reads repeated elements while the current name matches,
            // advancing one node after each.
            Reader.Read();
            Reader.ReadStartElement();
            Reader.Read();
            while (Reader.Name == "ConstPoints")
            {
                Reader.ReadStartElement();
                int X = Int32.Parse(Reader.ReadElementString());
                int Y = Int32.Parse(Reader.ReadElementString());
                retValue.ConstPoints.Add(new Point(X, Y));
                Reader.ReadEndElement();
                Reader.Read();
            }
            while (Reader.Name == "AvailableTools")
            {
                retValue.AvailableTools.Add(AvailableToolInfo.Deserialize(Reader));
                Reader.Read();
            }
            retValue.FullName = Reader.ReadElementString();
            Reader.ReadEndElement();
            return retValue;
        }

        /// <summary>
        /// Vrati informace o typu Type
        /// </summary>
        /// <param name="Type">Type hledaneho typu.</param>
        /// <returns>Informace o hledanem typu nebo null.</returns>
        public AvailableToolInfo GetToolByType(Type Type)
        {
            foreach (AvailableToolInfo t in AvailableTools)
            {
                if (t.ConnectorType == Type)
                {
                    return t;
                }
            }
            return null;
        }
        /// <summary>
        /// Rozhodne jestli je na pozice X,Y konstantni bod.
        /// </summary>
        /// <param name="X">X souradnice zkousene pozice.</param>
        /// <param name="Y">Y souradnice zkousene pozice.</param>
        /// <returns>TRUE pokud na dane pozici je konstantni bod.</returns>
        public bool IsPointConst(float X, float Y)
        {
            foreach (Point p in ConstPoints)
            {
                if (p.X == X && p.Y == Y)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns one piece of this type to the stock, the reverse of UseConnector; Reset restores
        /// OriginalCount instead.
        /// </summary>
        public void RemoveConnector(System.Type ConnectorType)
        {
            AvailableToolInfo tlinf = GetToolByType(ConnectorType);
            tlinf.Count++;
        }

        /// <summary>
        /// Takes one piece. When none are left it throws TooManyConnectorsUsed with the tool name
        /// before changing the count.
        /// </summary>
        public void UseConnector(System.Type ConnectorType)
        {
            AvailableToolInfo tlinf = GetToolByType(ConnectorType);
            if (tlinf.Count == 0)
            {
                throw new TooManyConnectorsUsed(tlinf.Attributes.Name);
            }
            tlinf.Count--;
        }
        /// <summary>
        /// Takes one piece per connector, in list order; if a type runs out, the pieces taken
        /// before the throw stay taken.
        /// </summary>
        public void UseConnectors(ArrayList Connectors)
        {
            foreach (Connector c in Connectors)
            {
                UseConnector(c.GetType());
            }
        }
        /// <summary>
        /// Counts connectors per exact type and throws if any count exceeds what that tool has
        /// left; the counts stay unchanged. Example: three Wood connectors against a Wood Count of
        /// 2 throw, and against 3 they pass.
        /// </summary>
        public void CheckConnectors(ArrayList Connectors)
        {
            Hashtable cnt = new Hashtable();
            foreach (Connector c in Connectors)
            {
                if (cnt.ContainsKey(c.GetType()))
                {
                    cnt[c.GetType()] = ((int)cnt[c.GetType()]) + 1;
                }
                else
                {
                    cnt[c.GetType()] = 1;
                }
            }
            foreach (DictionaryEntry d in cnt)
            {
                AvailableToolInfo i = GetToolByType((Type)d.Key);
                if (i.Count < (int)d.Value)
                {
                    throw new TooManyConnectorsUsed(i.Attributes.Name);
                }
            }
        }
        /// <summary>
        /// Sets every tool's Count back to the value it was created or loaded with.
        /// </summary>
        public void Reset(){
            foreach (AvailableToolInfo tlinf in AvailableTools)
            {
                tlinf.Count = tlinf.OriginalCount;
            }
        }
        #endregion

        /// <summary>
        /// Informace o dostupnych nastrojich.
        /// </summary>
        public class AvailableToolInfo
        {
            private string assemblyName;
            private string typeName;
            /// <summary>
            /// Pieces still available. OriginalCount is the value Reset returns to, and Serialize
            /// and Deserialize carry both.
            /// </summary>
            public int Count = 0;
            public int OriginalCount = 0;
            [XmlIgnore]
            public ConnectorDescriptionAttribute Attributes;
            [XmlIgnore]
            public Type ConnectorType;
            /// <summary>
            /// Setting either name calls SetType, so while only one is set ConnectorType stays
            /// null. Deserialize sets AssemblyName and then TypeName, and only the second call
            /// loads the type.
            /// </summary>
            public string AssemblyName
            {
                get { return assemblyName; }
                set { assemblyName = value; SetType(); }
            }
            public string TypeName
            {
                get { return typeName; }
                set { typeName = value; SetType(); }
            }
            public AvailableToolInfo() : this(null, null, 0){}
            public AvailableToolInfo(string AssemblyName, string TypeName, int Count)
            {
                assemblyName = AssemblyName;
                typeName = TypeName;
                this.Count = Count;
                OriginalCount = Count;
                ConnectorType = null;
                Attributes = null;
                SetType();
            }
            /// <summary>
            /// Resolves a relative AssemblyName against the running module's folder, loads it with
            /// LoadFrom, then takes the named type and its first ConnectorDescriptionAttribute.
            /// Building that attribute creates a connector through its parameterless constructor to
            /// read its properties.
            /// </summary>
            public void SetType()
            {
                if (AssemblyName != null && TypeName != null)
                {
                    Assembly asm = null;
                    string Folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                    // Tool types are loaded only from assemblies in the program's own folder.
                    if (!Path.GetFullPath(Path.Combine(Folder, AssemblyName)).StartsWith(Folder + Path.DirectorySeparatorChar))
                        throw new FileLoadException("A tool's assembly must be in the program's folder.", AssemblyName);
                    // A rooted name reaches this point only if it already lies inside Folder,
                    // because Path.Combine returns a rooted second argument unchanged.
                    if (!Path.IsPathRooted(AssemblyName))
                    {
                        asm = Assembly.LoadFrom(Path.Combine(Folder, AssemblyName));
                    }
                    else
                    {
                        asm = Assembly.LoadFrom(AssemblyName);
                    }
                    ConnectorType = asm.GetType(TypeName);
                    Attributes = (ConnectorDescriptionAttribute)ConnectorType.GetCustomAttributes(typeof(ConnectorDescriptionAttribute), false)[0];
                }
                else
                {
                    ConnectorType = null;
                }
            }
            /// <summary>
            /// Attributes and ConnectorType are not written; loading rebuilds them from the two
            /// names.
            /// </summary>
            public void Serialize(XmlTextWriter Writer)
            {
                Writer.WriteStartElement("AvailableTools");
                Writer.WriteElementString("Count", Count.ToString());
                Writer.WriteElementString("OriginalCount", OriginalCount.ToString());
                Writer.WriteElementString("AssemblyName", assemblyName);
                Writer.WriteElementString("TypeName", typeName);
                Writer.WriteEndElement();
            }
            public static AvailableToolInfo Deserialize(XmlTextReader Reader)
            {
                AvailableToolInfo retValue = new AvailableToolInfo();
                Reader.ReadStartElement();
                retValue.Count = Int32.Parse(Reader.ReadElementString());
                retValue.OriginalCount = Int32.Parse(Reader.ReadElementString());
                retValue.AssemblyName = Reader.ReadElementString();
                retValue.TypeName = Reader.ReadElementString();
                Reader.ReadEndElement();
                return retValue;
            }
        }
        /// <summary>
        /// Orders tool entries by attribute Name with string.CompareTo, for the context menu.
        /// </summary>
        public class ToolEntriesComparer : IComparer
        {
            #region IComparer Members

            public int Compare(object a, object b)
            {
                AvailableToolInfo t1 = (AvailableToolInfo)a;
                AvailableToolInfo t2 = (AvailableToolInfo)b;
                return t1.Attributes.Name.CompareTo(t2.Attributes.Name);
            }

            #endregion
        }

    }
}
