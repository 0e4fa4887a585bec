/*
 * Holds a point with float coordinates as read from JSON and turns it, or an array of such points,
 * into integer System.Drawing points.
 */
using System.Drawing;

namespace Alravik.ProgenyFRestfull
{
	public class JsonPoint
    {
        public float x;
        public float y;

        /// <summary>
        /// Rounds each coordinate with Math.Round's default round-half-to-even rule, so 2.5 becomes
        /// 2 and 3.5 becomes 4.
        /// </summary>
        public Point ToPoint()
        {
            return new Point
            {
                X = (int)System.Math.Round(x),
                Y = (int)System.Math.Round(y)
            };
        }

        public static Point[] ToPoints(JsonPoint[] jsonPoints)
        {
            Point[] points = new Point[jsonPoints.Length];

            for (int i = 0; i < jsonPoints.Length; i++)
            {
                points[i] = jsonPoints[i].ToPoint();
            }

            return points;
        }

    }
}
