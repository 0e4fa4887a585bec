/*
 * Draws a scaled icon onto one quadrant of a copy of an image, and measures how many bytes an
 * image takes once encoded in a given format.
 */
using System.Drawing.Imaging;

namespace GalnoBex.Drawing
{
    public static class ImageExtension
    {
        public static Image AddCornerIcon(this Image image, Image cornerIcon, Corner corner)
        {
            // The icon is scaled to half the image's width and height, for example 100x50 for a
            // 200x100 image, so it fills exactly one quadrant.
            var quarterHeight = image.Height / 2;
            var quarterWidth = image.Width / 2;

            var cornerX = 0;
            var cornerY = 0;
            // Any value other than the three listed keeps the icon at (0,0); BottomRight on a
            // 200x100 image places it at (100,50).
            switch (corner)
            {
                case Corner.TopRight:
                    cornerX = (image.Width / 2);
                    break;
                case Corner.BottomLeft:
                    cornerY = (image.Height / 2);
                    break;
                case Corner.BottomRight:
                    cornerY = (image.Height / 2);
                    cornerX = (image.Width / 2);
                    break;
            }
            Image originalCopy = image;
            Image iconCopy = new Bitmap(cornerIcon, quarterWidth, quarterHeight);
            // The result is a new bitmap; the passed image is left as it is and is not disposed.
            Image final = new Bitmap(originalCopy.Width, originalCopy.Height);
            using (Graphics graphics = Graphics.FromImage(final))
            {
                graphics.DrawImage(originalCopy, new Point(0, 0));
                graphics.DrawImage(iconCopy, new Point(cornerX, cornerY));
            }

            return final;
        }
        public static long SizeOfImage(this Image source, ImageFormat format)
        {
            using (var ms = new MemoryStream())
            {
                // The count is the length of the image encoded in the given format, not the size
                // of its in-memory bitmap.
                source.Save(ms, format);
                return ms.Length;
            }
        }
    }
}
