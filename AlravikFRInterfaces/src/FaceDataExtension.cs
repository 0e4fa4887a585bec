using System.Drawing;
using System.IO;

namespace Alravik.FRInterfaces
{
    public static class FaceDataExtension
    {
        #region Image
        /// <summary>
        /// Get an image object from the extracted FaceImage
        /// </summary>
        public static Image GetFaceImage(this IFaceData faceData)
        {
            return FaceDataExtension.GetFaceImage(faceData, false);
        }

        /// <summary>
        /// Get an image object from the extracted FaceImage
        /// Overlay the facial landmarks were they were found in the source image (slow)?
        /// </summary>
        public static Image GetFaceImage(this IFaceData faceData, bool overlayLandmarks)
        {
            // Sanity check
            if (faceData == null)
            {
                // Null face data yields no image rather than an exception, so callers must check
                // the result for null.
                return null;
            }
            // An empty FaceImage also returns null instead of reaching Image.FromStream, which
            // cannot decode zero bytes.
            if (faceData.FaceImage.Length == 0)
            {
                return null;
            }

            // Load the face image
            Image image = Image.FromStream(new MemoryStream(faceData.FaceImage));
            // Should we add the facial landmarks over the face?
            if (overlayLandmarks)
            {
                // Changes to image are lost when its source stream is closed
                //  Therefore, we make a copy
                Image image2 = new Bitmap(image.Width, image.Height);

                // Setup graphics output
                using (Pen redPen = new Pen(Brushes.Red, (float)3))
                using (Graphics graphics = Graphics.FromImage(image2))
                {
                    // Copy original image
                    graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
                    // Show landmarks
                    graphics.DrawPolygon(redPen, faceData.GetOffsetPoints());
                }

                // Output image
                image.Dispose();
                // From here the returned bitmap no longer depends on the memory stream, and the
                // decoded original is already disposed.
                image = image2;
            }

            // The caller owns the returned image and must dispose it.
            return image;
        }

        /// <summary>
        /// Get the faceData's facial landmarks offset to the top-left corner of the face image
        /// </summary>
        private static Point[] GetOffsetPoints(this IFaceData faceData)
        {
            Rectangle face = faceData.FaceRect;

            // Landmarks are in source image coordinates, and subtracting the FaceRect origin moves
            // them into the face image. Example: mouth (150,220) with FaceRect at (100,120)
            // becomes (50,100).
            return new Point[] {
                    new Point(faceData.Mouth.X - face.X, faceData.Mouth.Y - face.Y),
                    new Point(faceData.LeftEye.X - face.X, faceData.LeftEye.Y - face.Y),
                    new Point(faceData.RightEye.X - face.X, faceData.RightEye.Y - face.Y)
                };
        }

        /// <summary>
        /// Get an image object from the source image overlayed with the faceData's extracted location
        /// Dispose the original image?
        /// </summary>
        public static Image OverlayQuality(this IFaceData faceData, ref Image original, bool disposeOriginal)
        {
            // An overlay implementation takes over completely, including disposing and clearing
            // original.
            if (faceData is IFaceDataOverlay)
            {
                return ((IFaceDataOverlay)faceData).OverlayQuality(ref original, disposeOriginal);
            }

            Rectangle originalRect = new Rectangle(0, 0, original.Width, original.Height);
            Image image = new Bitmap(original.Width, original.Height);

            // Setup graphics output
            using (Pen redPen = new Pen(Brushes.Red, (float)3))
            using (Graphics graphics = Graphics.FromImage(image))
            {
                // Copy original image
                graphics.DrawImage(original, originalRect);
                // Show face rectangle
                graphics.DrawRectangle(redPen, faceData.FaceRect);
                // Show landmarks
                graphics.DrawPolygon(redPen, new Point[] {
                            faceData.Mouth, faceData.LeftEye, faceData.RightEye
                        });
            }

            // Output image
            if (disposeOriginal)
            {
                original.Dispose();
                // Cleared so the caller's reference cannot reach the disposed image.
                original = null;
            }

            return image;
        }
        #endregion
    }
}
