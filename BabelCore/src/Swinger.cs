namespace Babel
{
	/// <summary>
	/// Houpaci dratek.
	/// </summary>
	[ConnectorDescription(typeof(Swinger),"Swinger")]
	public class Swinger : Connector
	{
		#region Abstract Properites
        override public float k
        { get { return 100; } }
        override public float M
		{ get { return 1;}  }
        /// <summary>
        /// This type's own CheckIfBroken never reads MaxP.
        /// </summary>
        override public float MaxP
        { get { return 3000; } }
		override public float MaxLength
		{ get { return 60; } }
		override public System.Drawing.Color Color
		{ get { return System.Drawing.Color.Yellow; } }
		#endregion Abstract Properties

		#region Constructors

        /// <summary>
        /// Vytvoreni houpaciho dratku s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        /// <param name="OriginalLength">Realna delka.</param>
		public Swinger(ConnectionPoint A,ConnectionPoint B,float OriginalLength) : base(A,B,OriginalLength){}
        /// <summary>
        /// Vytoreni prazdneho. Pouze pro serializaci.
        /// </summary>
		public Swinger() : base(){ }
        /// <summary>
        /// Vytvoreni pruzneho provazku s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        public Swinger(ConnectionPoint A,ConnectionPoint B) : base(A,B){}

		#endregion

        /// <summary>
        /// Breaking no longer depends on length. Each check lowers OriginalLength by 1 and breaks
        /// once the old value was already 0 or below. Example: OriginalLength 3 breaks on the
        /// fourth check. As the rest length shrinks, the pull from CalculateForces grows.
        /// </summary>
        public override void CheckIfBroken()
        {
            if ((OriginalLength--) <= 0)
            {
                Broken = true;
            }
        }
	}
}
