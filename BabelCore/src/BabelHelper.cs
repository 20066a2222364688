/*
 * Measures tower geometry in screen coordinates, where Y grows downward, so the lowest point has
 * the largest Y.
 */
using System.Drawing;

namespace Babel
{
    public class BabelHelper
    {
        /// <summary>
        /// Finds the lowest point at an envornment
        /// </summary>
        public static float FindLowestEnvPoint(EditEnvironment EditEnvironment)
        {
            // Starting at 0 means an empty point set, or one with only negative Y, returns 0.
            float LowPoint = 0;
            foreach (Point P in EditEnvironment.ConstPoints)
            {
                if (P.Y > LowPoint)
                    LowPoint = P.Y;
            }
            return LowPoint;
        }

        /// <summary>
        /// Calculate highest point for material draw
        /// </summary>
        public static float CalculateMaxHeight(BabelTower Tower, float LowPoint)
        {
            if (Tower.ConnectionPoints.Count == 0)
                return 0;

            float HighPoint = LowPoint;
            foreach (ConnectionPoint CP in Tower.ConnectionPoints)
            {
                if (CP.State.Y < HighPoint)
                {
                    HighPoint = CP.State.Y;
                }
            }
            // For example, LowPoint 400 and joints at Y 300 and 350 give 400 - 300 = 100; joints
            // that all sit below LowPoint give 0.
            HighPoint = LowPoint - HighPoint;
            return HighPoint;
        } 

    }
}
