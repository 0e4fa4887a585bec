/*
 * Resizes, fades, labels, squares and desaturates GDI+ images, and converts images to and from
 * byte arrays. The ResizeImage overloads and the width and height variants take the image by ref,
 * dispose the original and swap in a new bitmap, so any other reference to the old image becomes
 * unusable. They leave the image untouched when no change is needed. NeedsResize applies the same
 * pixel-budget test as ResizeImage without changing anything. The other drawing methods return a
 * new image and do not dispose the input.
 */
namespace GalnoBex.Drawing
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;

    public static class ImageHelper
    {

        public static void ResizeImage(int maxWidth, int maxHeight, ref Image source)
        {
            // The width and height become a single pixel budget of w*h + w + h, for example
            // 481,400 for 800x600. Only total area is limited, so a 2000x200 image (400,000
            // pixels) passes unchanged despite its width.
            int maxPixels = maxHeight * maxWidth + maxHeight + maxWidth;
            ResizeImage(maxPixels, ref source);
            return;
        }
        public static void ResizeImage(int maxPixels, ref Image source)
        {
            int sourcePixels = source.Width * source.Height;
            // Images within the budget are returned unchanged and are not disposed.
            if (sourcePixels <= maxPixels)
            {
                return;
            }
            // Scaling both sides by the square root of the area ratio keeps the aspect ratio and
            // brings the area to about maxPixels; 2000x1500 (3,000,000 pixels) with a budget of
            // 750,000 gives factor 0.5 and a 1000x750 result.
            double factor = Math.Sqrt((double)maxPixels / (double)sourcePixels);

            // The casts truncate, so each side can come out a pixel short, which keeps the result
            // within the budget.
            int targetWidth = (int)(source.Width * factor);
            int targetHeight = (int)(source.Height * factor);

            Bitmap resizedBitmap = new Bitmap(targetWidth, targetHeight);
            using (Graphics graphics = Graphics.FromImage(resizedBitmap))
            {
                graphics.DrawImage(source, 0, 0, targetWidth, targetHeight);
                graphics.Flush();
            }
            // The old image is disposed before the caller's reference is swapped, so no other
            // reference to it may be used afterwards.
            source.Dispose();
            source = resizedBitmap;
        }
        public static bool NeedsResize(int maxWidth, int maxHeight, Image source)
        {
            int maxPixels = maxHeight * maxWidth + maxHeight + maxWidth;
            return NeedsResize(maxPixels, source);
        }
        public static bool NeedsResize(int maxPixels, Image source)
        {
            // This is the same comparison ResizeImage uses, so true here means ResizeImage would
            // replace the image.
            int sourcePixels = source.Width * source.Height;
            if (sourcePixels <= maxPixels)
            {
                return false;
            }
            return true;
        }
        public static void ResizeImageToWidth(int newWidth, ref Image source)
        {
            // Only an exact width match skips the work; any other width, larger or smaller, is
            // resampled.
            if (newWidth == source.Width)
            {
                return;
            }
            // The height follows the aspect ratio with integer division, multiplying first to keep
            // precision; 400x300 resized to width 200 gives a height of 150.
            int newHeight = (newWidth * source.Height) / source.Width;
            Bitmap resizedBitmap = new Bitmap(newWidth, newHeight);
            using (Graphics graphics = Graphics.FromImage(resizedBitmap))
            {
                graphics.DrawImage(source, 0, 0, newWidth, newHeight);
                graphics.Flush();
            }
            source.Dispose();
            source = resizedBitmap;
        }

        public static void ResizeImageToHeight(int newHeight, ref Image source)
        {
            if (newHeight == source.Height)
            {
                return;
            }
            // This mirrors the width case; 400x300 resized to height 150 gives a width of 200.
            int newWidth = (newHeight * source.Width) / source.Height;
            Bitmap resizedBitmap = new Bitmap(newWidth, newHeight);
            using (Graphics graphics = Graphics.FromImage(resizedBitmap))
            {
                graphics.DrawImage(source, 0, 0, newWidth, newHeight);
                graphics.Flush();
            }
            source.Dispose();
            source = resizedBitmap;
        } 

        public static Image FadeImage(Image original, float fadeFactor)
        {
            // Only the alpha entry is scaled, so colors are kept and opacity is multiplied by
            // fadeFactor; 0.5 halves it and 0 makes the image fully transparent.
            ColorMatrix matrix = new ColorMatrix(new float[][]{ new float[]{1.0F, 0, 0, 0, 0},
                new float[]{0, 1.0F, 0, 0, 0},
                new float[]{0,0, 1.0F, 0, 0},
                new float[]{0, 0, 0, fadeFactor, 0},
                new float[]{0, 0, 0, 0, 1.0F}});
            // create some image attributes
            using (var attributes = new ImageAttributes())
            {
                // set the color matrix attribute
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
            
                // draw the original image on the new image
                // using the image attributes
                var targetWidth = original.Width;
                var targetHeight = original.Height;
                // The new bitmap starts fully transparent, so the faded pixels are not blended
                // over any background.
                Image fadedImage = new Bitmap(targetWidth, targetHeight);

                using (Graphics gfx = Graphics.FromImage(fadedImage))
                {
                    gfx.DrawImage(original,
                        new Rectangle(0, 0, targetWidth, targetHeight),
                        0, 0, targetWidth, targetHeight,
                        GraphicsUnit.Pixel, attributes);
                }
            
                // return the image
                return fadedImage;
            }
        }
        public static Image OverlayText(Image original, string text, Font font,
            Point point,
            Color textColor, Color backColor)
        {
            // The method draws on a clone so the original is never changed; with null or empty
            // text the clone comes back unmodified.
            Image overlayedImage = (Image)original.Clone();
            if (!string.IsNullOrEmpty(text))
            {
                using (Graphics gfx = Graphics.FromImage(overlayedImage))
                {
                    var targetMaxWidth = original.Width - point.X;
                    // Text wraps to the space right of the point. When the point is at or past the
                    // right edge, a width of 22 is used so the measurement still gets a positive
                    // width.
                    if (targetMaxWidth <= 0) targetMaxWidth = 22;
                    var measuredSize = gfx.MeasureString(text, font, targetMaxWidth);
                    // The background box matches the measured text rather than the full width, and
                    // drawing the string into that same rectangle wraps it the way it was
                    // measured.
                    var rectSize = new RectangleF(point.X,point.Y,
                        measuredSize.Width, measuredSize.Height);
                    // add a background rectangle
                    using (Brush brushBack = new SolidBrush(backColor))
                    {
                        gfx.FillRectangle(brushBack, rectSize);
                    }

                    // draw the text on top the background color
                    using (Brush brushText = new SolidBrush(textColor))
                    {
                        gfx.DrawString(text, font, brushText, rectSize);
                    }

                    gfx.Save();
                }
            }
            return overlayedImage;
        }
        public static Image OverlayText(Image original, string text, Font font)
        {
            // By default the text goes at the top-left in black on a white box with alpha 150, so
            // the image shows through the box.
            return OverlayText(original, text, font, new Point(0,0),
                Color.Black, Color.FromArgb(150, Color.White));
        }

        //makes the image square and then puts a boarder around in. make sure its not zero width and height
        public static Image MakeSquareWithBoarder(Image image, Brush border)
        {
        
            int width = image.Width;
            int height = image.Height;
            int xOffset = 0;
            int yOffset = 0;
            // The shorter side is padded to match the longer, with the image centered; 300x200
            // gives a 300x300 canvas with yOffset 50. An odd difference leaves the extra pixel at
            // the bottom or right, and a square input takes the else branch with zero offset.
            if (width > height)
            {
                yOffset = (width - height) / 2;
                height = width;
            }
            else
            {
                xOffset = (height - width) / 2;
                width = height;
            }
            Bitmap theImage = new Bitmap(width,height);
            using (Graphics g = Graphics.FromImage(theImage))
            {
                // The brush fills the whole canvas first, so after the image is drawn over it the
                // brush shows only in the padding.
                g.FillRectangle(border, 0,0,width, height);
                g.DrawImage(image, xOffset, yOffset);
                g.Flush();
            }
            return theImage;
        }

        public static Bitmap MakeGrayscale(Image img)
        {
            // Bitmaps go straight to the matrix overload; other images are first rendered onto a
            // temporary bitmap.
            if (img is Bitmap)
            {
                return MakeGrayscale((Bitmap)img);
            }
            using (Bitmap bm = new Bitmap(img.Width, img.Height))
            {
                using (Graphics g = Graphics.FromImage(bm))
                {
                    g.DrawImage(img, new Point(0, 0));
                    g.Flush();
                }
                // The temporary is disposed when the using block ends; the returned grayscale
                // bitmap is a separate object, so this does not affect the result.
                return MakeGrayscale(bm);
            }
        }


        /// <summary>
        /// This method performs image desaturation.
        /// </summary>
        /// <returns>
        /// The new image.
        /// </returns>
        public static Bitmap MakeGrayscale(Bitmap original)
        {
            //create a blank bitmap the same size as original
            Bitmap newImage = new Bitmap(original.Width, original.Height);

            //get a graphics object from the new image
            using (Graphics g = Graphics.FromImage(newImage))
            {
                //create the gray scale ColorMatrix
                ColorMatrix colorMatrix = new ColorMatrix(
                   [
                      [ .3f,  .3f,  .3f, 0, 0],
                      [.59f, .59f, .59f, 0, 0],
                      [.11f, .11f, .11f, 0, 0],
                      [0, 0, 0, 1, 0],
                      [0, 0, 0, 0, 1]
                   ]);

                //create some image attributes
                ImageAttributes attributes = new ImageAttributes();

                //set the color matrix attribute
                attributes.SetColorMatrix(colorMatrix);

                //draw the original image on the new image
                //using the gray scale colormatrix
                g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height),
                            0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);
            }
            // Each output color channel holds 0.3R + 0.59G + 0.11B of the source pixel with alpha
            // kept, so pure red (255,0,0) becomes about (76,76,76).
            return newImage;
        }
        public static byte[] ToByteArray(this Image image)
        {
            // PNG is the format used by the one-argument overload.
            return ToByteArray(image, ImageFormat.Png);
        }
        public static byte[] ToByteArray(this Image image, ImageFormat format)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, format);
                // ToArray copies only the bytes written, not the stream's whole internal buffer.
                return ms.ToArray();
            }
        }
        public static Image FromByteArray(byte[] imageBytes)
        {
            // The stream is not disposed here, because an image loaded with Image.FromStream needs
            // its stream open for the image's lifetime. Position is reset to 0 so decoding starts
            // at the first byte.
            var ms = new MemoryStream();
            ms.Write(imageBytes, 0, imageBytes.Length);
            ms.Position = 0;
            return Image.FromStream(ms);
        }
        public static string ToString(byte[] byteArray)
        {

            // Each byte is appended as space-separated decimal text. The loop stops at the first
            // jpegDataOffset byte directly followed by a jpegDataEnd byte and adds END when bytes
            // remain after that pair. For example {1, 255, 217, 5} gives " 1 255 217END", and an
            // empty array gives an empty string.
            int jpegDataOffset = 0xFF;
            int jpegDataEnd = 0xD9;
            bool ff = false;
            string outp = "";
            int i = 0;
            foreach (byte b in byteArray)
            {
                outp = outp + " " + b.ToString();
                i = i + 1;
                // A jpegDataOffset byte sets the flag and skips the reset below, so the flag lasts
                // only until the very next byte; repeated offset bytes keep it set.
                if (b == jpegDataOffset) { ff = true; continue; }
                if (ff && b == jpegDataEnd)
                {
                    // i counts the bytes already appended, so it equals Length only when the pair
                    // ends the array.
                    if (i != byteArray.Length)
                    {
                        return outp + "END";
                    }
                    return outp;
                }
                ff = false;
            }
            return outp;
        }
    }
}
