using System.Drawing;

namespace Alravik.FRInterfaces
{
    /// <summary>
    /// Optional interface for IFaceData
    /// </summary>
    public interface IFaceDataOverlay
    {
        /// <summary>
        /// Get an image object from the source image overlayed with the IFaceData's extracted location
        /// </summary>
        Image OverlayQuality(ref Image original, bool disposeOriginal);
    }
}
