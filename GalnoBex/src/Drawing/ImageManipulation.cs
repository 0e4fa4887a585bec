/*
 * Geometric and tonal helpers for GDI+: rotating points and bitmaps, measuring the angle between
 * two points, cropping, resizing with the aspect ratio kept, and drawing with brightness, contrast
 * and gamma. Angles are in degrees throughout. RotatePoints changes the elements of the passed
 * array in place, and RotatePoint reuses it for a single point. The methods that return a bitmap
 * build a new one and do not dispose their input.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace GalnoBex.Drawing
{
    public class ImageManipulation
    {
        public static void RotatePoints(ref PointF[] points,
            PointF centerPoint,
            float angle)
        {
            // convert degrees to radians
            double theta = angle * Math.PI / 180;
            double cosTheta = Math.Cos(theta);
            double sinTheta = Math.Sin(theta);

            // This is the standard 2D rotation about centerPoint; because GDI+'s y axis points
            // down, a positive angle turns clockwise on screen. For example (10,0) rotated about
            // (0,0) by 90 gives about (0,10).
            for (int i = 0; i < points.Length; i++)
            {
                float deltaX = points[i].X - centerPoint.X;
                float deltaY = points[i].Y - centerPoint.Y;

                points[i].X =
                    (float)(cosTheta * (deltaX) -
                        sinTheta * (deltaY) + centerPoint.X);

                points[i].Y =
                    (float)(sinTheta * (deltaX) +
                        cosTheta * (deltaY) + centerPoint.Y);
            }
        }
        public static PointF RotatePoint(PointF point,
            PointF centerPoint,
            float angle)
        {
            // The point is wrapped in a one-element array so that RotatePoints does the work.
            var arrPoints = (new PointF[] { point });
            RotatePoints(ref arrPoints, centerPoint, angle);
            return arrPoints[0];
        }

        public static Bitmap RotateBitmap(Bitmap bitmap, float angle)
        {
            // The canvas keeps the original size, so rotated corners that leave it are clipped and
            // uncovered areas stay transparent.
            Bitmap rotatedBitmap = new Bitmap(bitmap.Width,bitmap.Height);
            using (Graphics graphics = Graphics.FromImage(rotatedBitmap))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Translating to the center, rotating, then translating back makes the rotation
                // pivot on the image center rather than on its top-left corner.
                graphics.TranslateTransform(bitmap.Width/2f,bitmap.Height/2f);
                graphics.RotateTransform(angle);
                graphics.TranslateTransform(-bitmap.Width/2f,-bitmap.Height/2f);
                graphics.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                graphics.Dispose();
            }
            return rotatedBitmap;
        }

        public static float CalculateAngle(PointF point1, PointF point2)
        {
            PointF delta = new PointF(point1.X - point2.X, point1.Y - point2.Y);
            // Returns the direction from point2 to point1 in degrees, between -180 and 180; point1
            // (0,10) and point2 (0,0) give 90.
            return (float)(Math.Atan2(delta.Y,delta.X) * 180 / Math.PI);
        }

        public static Bitmap CropBitmap(Bitmap bitmap, Rectangle rectangle)
        {
            // The clone keeps the source pixel format, and the rectangle must lie within the
            // bitmap.
            return bitmap.Clone(rectangle, bitmap.PixelFormat);
        }

        public static Bitmap ResizeBitmap(Bitmap bitmap, Size size)
        {
            // Get the source bitmap dimensions.
            int srcWidth = bitmap.Width;
            int srcHeight = bitmap.Height;

            // Figure out the ratio between the old size and the new size.
            float scale = 0;
            float scaleX = 0;
            float scaleY = 0;
            scaleX = size.Width / (float)srcWidth;
            scaleY = size.Height / (float)srcHeight;
            // The smaller ratio is used so the whole image fits inside size with its aspect ratio
            // kept; 400x200 into 100x100 gives ratios 0.25 and 0.5, scale 0.25 and a 100x50
            // result. Ratios above 1 enlarge the image.
            if (scaleY < scaleX)
            {
                scale = scaleY;
            }
            else
            {
                scale = scaleX;
            }

            // Make the new bitmap.
            int destWidth = (int)(srcWidth * scale);
            int destHeight = (int)(srcHeight * scale);
            Bitmap bitmap2 = new Bitmap(destWidth, destHeight);

            // Copy the old image to the new one.
            Graphics graphics = Graphics.FromImage(bitmap2);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(bitmap, 0, 0, destWidth, destHeight);

            // Clean up.
            graphics.Dispose();
            return bitmap2;
        }

        public static void DrawImage(Graphics graphics, Rectangle destRect, Image image, float brightness, float contrast, float gamma)
        {
            // With brightness 1 and contrast 1 the offset is 0 and the matrix is the identity.
            // Contrast c scales channels about 0.5, because the offset (1-c)/2 keeps 0.5 fixed;
            // contrast 2 gives offset -0.5, and 0.5*2-0.5 = 0.5. Brightness then shifts every
            // channel by brightness-1.
            float adjustedBrightness = brightness - 1.0f;
            // create matrix that will brighten and contrast the image
            adjustedBrightness = (1.0f - contrast) / 2.0f + adjustedBrightness;
            float[][] ptsArray =
            [
                [contrast, 0, 0, 0, 0], // scale red
                [0, contrast, 0, 0, 0], // scale green
                [0, 0, contrast, 0, 0], // scale blue
                [0, 0, 0, 1.0f, 0], // don't scale alpha
                [adjustedBrightness, adjustedBrightness, adjustedBrightness, 0, 1]
            ];
            
            using (ImageAttributes imageAttributes = new ImageAttributes())
            {
                // Gamma is applied on top of the matrix, and the image is scaled into destRect on
                // the caller's Graphics.
                imageAttributes.ClearColorMatrix();
                imageAttributes.SetColorMatrix(new ColorMatrix(ptsArray), ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                imageAttributes.SetGamma(gamma, ColorAdjustType.Bitmap);
                graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
            }
        }
    }
}
