namespace Babel
{
	/// <summary>
	/// Pruzny provazek.
	/// </summary>
	[ConnectorDescription(typeof(Bungee),"Bungee")]
	public class Bungee : Rope
	{
		#region Abstract Properites
        /// <summary>
        /// Rope uses only the magnitude of k, so the minus sign does not change the pull, and the
        /// tool menu shows k without its sign.
        /// </summary>
        override public float k
        { get { return -10; } }
        override public float M
		{ get { return 3;}  }
		/// <summary>
		/// A Rope breaks only when stretched, so a bungee breaks once LengthPercent exceeds 400,
		/// that is, beyond four times its original length.
		/// </summary>
		override public float MaxP
        { get { return 300; } }
		/// <summary>
		/// RealM is OriginalLength*3/500, so a 250 long bungee weighs 1.5.
		/// </summary>
		override public float MaxLength
		{ get { return 500; } }
		override public System.Drawing.Color Color
		{ get { return System.Drawing.Color.Beige; } }
		#endregion Abstract Properties

		#region Constructors

        /// <summary>
        /// Vytvoreni pruzneho provazku s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        /// <param name="OriginalLength">Realna delka.</param>
		public Bungee(ConnectionPoint A,ConnectionPoint B,float OriginalLength) : base(A,B,OriginalLength){}
        /// <summary>
        /// Vytoreni prazdneho. Pouze pro serializaci.
        /// </summary>
		public Bungee() : base(){ }
        /// <summary>
        /// Vytvoreni pruzneho provazku s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        public Bungee(ConnectionPoint A,ConnectionPoint B) : base(A,B){}

		#endregion

	}
}
