/*
 * Groups a SinAlert with its SinChildren and an image list that starts empty and is filled by the
 * caller, not by the constructor.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Alravik.VisualCasino.BL
{
    public class SinAlertHolder
    {
        public SinAlert SinAlert;
        public SinChildren SinChildren;
        public List<Image> SinImages = new List<Image>();

        public SinAlertHolder(SinAlert SinAlert, SinChildren SinChildren)
        {
            this.SinAlert = SinAlert;
            this.SinChildren = SinChildren;
        }
    }
}
