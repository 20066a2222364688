namespace Babel
{
	/// <summary>
	/// Ocelovy rpovazek.
	/// </summary>
	[ConnectorDescription(typeof(SteelRope),"Steel rope")]
	public class SteelRope : Rope
	{
		#region Abstract Properites
		/// <summary>
		/// Negative like Bungee, but Rope uses |k|, so a stretch of 1 gives each end a force of
		/// 400.
		/// </summary>
		override public float k
		{get{ return -800; } }
		override public float M
		{ get { return 7;}  }
		/// <summary>
		/// Breaks when stretched more than 4 percent past its original length; a slack rope never
		/// breaks.
		/// </summary>
		override public float MaxP
		{ get { return 4; } }
		override public float MaxLength
		{ get { return 400; } }
		override public System.Drawing.Color Color
		{ get { return System.Drawing.Color.LightGray; } }
		#endregion Abstract Properties

		#region Constructors

        /// <summary>
        /// Vytvoreni ocelove provazku s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        /// <param name="OriginalLength">Realna delka.</param>
		public SteelRope(ConnectionPoint A,ConnectionPoint B,float OriginalLength) : base(A,B,OriginalLength){}
        /// <summary>
        /// Vytoreni prazdneho. Pouze pro serializaci.
        /// </summary>
		public SteelRope() : base(){ }
        /// <summary>
        /// Vytvoreni ocelove provazku s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        public SteelRope(ConnectionPoint A,ConnectionPoint B) : base(A,B){}

		#endregion

	}
}
