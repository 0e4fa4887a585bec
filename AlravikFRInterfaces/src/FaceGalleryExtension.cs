using System.Drawing;

namespace Alravik.FRInterfaces
{
    public static class FaceGalleryExtension
    {
        #region Detection
        /// <summary>
        /// Extract face data from an image file.
        /// The gallery must support IFaceGalleryFromFile.
        /// </summary>
        public static IFaceData[] ExtractFaceData(this IFaceGallery gallery, string imageFileName)
        {
            // Provided?
            if (gallery is IFaceGalleryFromFile)
            {
                // Extract directly from file
                return ((IFaceGalleryFromFile)gallery).ExtractFaceData(imageFileName);
            }

            // Indirect from image object
            using (Image image = Image.FromFile(imageFileName))
            {
                // The image is disposed as soon as this returns, so the gallery must not keep
                // references to it in the returned face data.
                return gallery.ExtractFaceData(image);
            }
        }

        /// <summary>
        /// Extract the first face data found from an image file
        /// </summary>
        public static IFaceData ExtractFirstFaceData(this IFaceGallery gallery, string imageFileName)
        {
            // Always decodes through System.Drawing, even when the gallery implements
            // IFaceGalleryFromFile.
            using (Image image = Image.FromFile(imageFileName))
            {
                return gallery.ExtractFirstFaceData(image);
            }
        }
        #endregion
    }
}
