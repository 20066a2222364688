namespace Babel
{
	/// <summary>
	/// Ocelova tyc.
	/// </summary>
	[ConnectorDescription(typeof(Steel),"Steel")]
	public class Steel : Connector
	{
		#region Abstract Properites
		/// <summary>
		/// The stiffest tool here: a stretch of 1 gives each end a force of 500.
		/// </summary>
		override public float k
		{get{ return 1000; } }
		override public float M
		{ get { return 24;}  }
		/// <summary>
		/// Breaks when LengthPercent is more than 9 away from 100. Truncation matters here: 109.9
		/// percent reads as 109 and holds.
		/// </summary>
		override public float MaxP
		{ get { return 9; } }
		override public System.Drawing.Color Color
		{ get { return System.Drawing.Color.SteelBlue; } }
		/// <summary>
		/// A bar 80 long carries its full RealM of 24.
		/// </summary>
		override public float MaxLength
		{ get { return 80; } }
		#endregion Abstract Properties

		#region Constructors

        /// <summary>
        /// Vytvoreni ocelove tyce s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        /// <param name="OriginalLength">Realna delka.</param>
		public Steel(ConnectionPoint A,ConnectionPoint B,float OriginalLength) : base(A,B,OriginalLength){}
        /// <summary>
        /// Vytoreni prazdneho. Pouze pro serializaci.
        /// </summary>
		public Steel() : base(){ }
        /// <summary>
        /// Vytvoreni ocelove tyce s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        public Steel(ConnectionPoint A,ConnectionPoint B) : base(A,B){}

		#endregion

	}
}
