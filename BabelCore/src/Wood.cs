namespace Babel
{
	/// <summary>
	/// Drevena tyc.
	/// </summary>
	[ConnectorDescription(typeof(Wood),"Wood")]
	public class Wood : Connector
	{
		#region Abstract Properites
		/// <summary>
		/// A stretch of 1 gives each end a force of 100.
		/// </summary>
		override public float k
		{get{ return 200; } }
		override public float M
		{ get { return 7;}  }
		/// <summary>
		/// Breaks when its length differs from the original by more than 6 percent in either
		/// direction.
		/// </summary>
		override public float MaxP
		{ get { return 6; } }
		/// <summary>
		/// A bar 100 long carries its full RealM of 7.
		/// </summary>
		override public float MaxLength
		{ get { return 100; } }
		override public System.Drawing.Color Color
		{ get { return System.Drawing.Color.Brown; } }
		#endregion Abstract Properties

		#region Constructors

        /// <summary>
        /// Vytvoreni drevene tyce s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        /// <param name="OriginalLength">Realna delka.</param>
		public Wood(ConnectionPoint A,ConnectionPoint B,float OriginalLength) : base(A,B,OriginalLength){}
        /// <summary>
        /// Vytoreni prazdneho. Pouze pro serializaci.
        /// </summary>
		public Wood() : base(){ }
        /// <summary>
        /// Vytvoreni drevene tyce s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A</param>
        /// <param name="B">Bod B</param>
        public Wood(ConnectionPoint A,ConnectionPoint B) : base(A,B){}

		#endregion

	}
}
