using System;

namespace Babel
{
	/// <summary>
	/// Provazek
	/// </summary>
	public abstract class Rope:Connector
	{
        /// <summary>
        /// Vytvoreni provazku s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        /// <param name="OriginalLength">Realna delka.</param>
		public Rope(ConnectionPoint A,ConnectionPoint B,float OriginalLength) : base(A,B,OriginalLength){}
        /// <summary>
        /// Vytvoreni prazdneho provazku.
        /// </summary>
		public Rope() : base(){ }
        /// <summary>
        /// Vytvoreni provazku s realnou delkou.
        /// </summary>
        /// <param name="A">Bod A.</param>
        /// <param name="B">Bod B.</param>
        public Rope(ConnectionPoint A,ConnectionPoint B) : base(A,B){}

        /// <summary>
        /// Zkontroluje jestli se konektor roztrhnul 
        /// </summary>
        public override void CheckIfBroken()
        {
            float AConn = Length;
            float DLen = AConn - OriginalLength;
            // A slack rope carries no load and cannot break; its percent is shown as 100.
            if (DLen < 0) 
            {
                LengthPercent = 100;
                return; 
            }
            LengthPercent = (int)(100 * AConn / OriginalLength);
            // Only stretching counts toward breaking, not shortening.
            if (LengthPercent - 100 > MaxP)
            {
                Broken = true;
            }
        }
		/// <summary>
		/// Compute new changes.
		/// </summary>
		override public void CalculateForces(){
			if(!Broken)
			{
				float AConn=Length;
				float DLen=AConn-OriginalLength; 
                if (DLen < 0) 
                {
                    LengthPercent = 100;
                    return;
                }
                LengthPercent = (int)(100 * AConn / OriginalLength);
				// The absolute value lets subclasses with a negative k still pull their ends
				// together.
				float Force=DLen*Math.Abs(k); //abs!!
                // Past MaxP this step applies no force; CheckIfBroken is what sets Broken.
                if (Math.Abs(LengthPercent - 100) > MaxP)
                {
                    return;
                }

				float PX=B.State.X-A.State.X;
				float PY=B.State.Y-A.State.Y;
				// Each end gets half of DLen*|k|. Example: a Bungee stretched by 20 gets 20*10/2 =
				// 100 at each end.
				float SFX=Force*PX/AConn/2;
				float SFY=Force*PY/AConn/2;

				A.AddForce(SFX,SFY);
				B.AddForce(-SFX,-SFY);
			}
		}
	}
}
