using System;

namespace Babel
{
	/// <summary>
	/// Description of a connector.
	/// </summary>
	public class ConnectorDescriptionAttribute:Attribute
	{
        /// <summary>
        /// Jmeno konektoru.
        /// </summary>
		public string Name;
        /// <summary>
        /// Maximalni delka.
        /// </summary>
		public float MaxLength;
        /// <summary>
        /// Konstanta k.
        /// </summary>
        public float k;
        /// <summary>
        /// Maximalni lze unest hmotnost.
        /// </summary>
		public float M;
        /// <summary>
        /// Maximalni procentualni odchylka.
        /// </summary>
		public float MaxP;
        /// <summary>
        /// Konsturktor.
        /// </summary>
        /// <param name="ConnectorType">Typ konektoru.</param>
        /// <param name="Name">Jm,eno konektoru.</param>
		public ConnectorDescriptionAttribute(Type ConnectorType,string Name)
		{
			this.Name=Name;
			// A temporary instance is made only to read the values its overrides return; the type
			// needs a public parameterless constructor.
			Connector c=(Connector)ConnectorType.GetConstructor(new Type[] { }).Invoke(null);
			MaxLength=c.MaxLength;
            k = c.k;
			M=c.M;
			MaxP=c.MaxP;
		}
	}
}
