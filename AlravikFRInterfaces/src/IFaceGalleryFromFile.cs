using System.Drawing;

namespace Alravik.FRInterfaces
{
    /// <summary>
    /// An optional interface for IFaceGallery to extract data
    /// from an image file.
    /// Implemented by the underlying face recognition API.
    /// </summary>
    public interface IFaceGalleryFromFile : IFaceGallery
    {
        /// <summary>
        /// Extract an image file directly, overriding the System.Drawing image file loader.
        /// This method should create its own image loader using:
        /// File.OpenRead(string) - For reading with a file stream
        /// Bitmap.Bitmap(string) - For reading based on a string
        /// </summary>
        IFaceData[] ExtractFaceData(string imageFileName);
    }
}
