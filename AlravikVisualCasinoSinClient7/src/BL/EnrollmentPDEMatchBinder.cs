/*
 * A server record that pairs a match's description, source and collection strings with a list of
 * photos. The constructor sets id to an empty string instead of leaving it null.
 */
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class EnrollmentPDEMatchBinder : IdObject
    {
        public string matchDescription { get; set; }
        public string matchSource { get; set; }
        public string matchCollection { get; set; }
        public List<Photo> photos { get; set; }

        public EnrollmentPDEMatchBinder() : base()
        {
            id = "";
        }
    }
}
