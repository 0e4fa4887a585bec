/*
 * Names one facial feature and keeps its outline points, plus a single representative point that
 * ProgenyWrapper.GetMidPoint computes once at construction.
 */
using Alravik.FRInterfaces;
using System.Drawing;

namespace Alravik.ProgenyFRestfull
{
    class ProgenyFaceLandmark : IFaceLandmark
    {
        /// <summary>
        /// Replacing Points later does not update Point.
        /// </summary>
        public Point[] Points { get; set; }

        public ProgenyFaceLandmark(string description, Point[] points)
        {
            Description = description;
            Points = points;
            Point = ProgenyWrapper.GetMidPoint(points);
        }

        public string Description { get; set; }

        public Point Point{ get; set; }
    }
}
