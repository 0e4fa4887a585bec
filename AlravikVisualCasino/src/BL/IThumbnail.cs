/*
 * Declares one read-write System.Drawing.Image that serves as a thumbnail.
 */
using System.Drawing;

namespace Alravik.VisualCasino.BL
{
    public interface IThumbnail
    {
        Image ThumbnailImage            { get; set; }
    }
}
