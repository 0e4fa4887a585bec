/*
 * Names an industry with a description and a list of corporations that starts empty.
 */
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Industry
    {
        public string name;
        public string description;
        public List<Corporation> corporations = new List<Corporation>();
    }
}
