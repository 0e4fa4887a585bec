/*
 * Checks the image helpers on one 200x100 red bitmap whose top-left 100x50 quarter is blue. It
 * covers area-based resizing, fitting into a box, grayscale, cropping, a half turn and a PNG byte
 * round trip, each read back through sizes or single pixel colours.
 */
using System.Drawing;
using System.Drawing.Imaging;
using GalnoBex.Drawing;
using Xunit;

namespace Alravik.Tests.GalnoBex
{
    public class DrawingTests
    {
        [Fact]
        public void ImageHelpersResizeGrayCropAndRotate()
        {
            Bitmap bitmap = new Bitmap(200, 100);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.Red);
                g.FillRectangle(Brushes.Blue, 0, 0, 100, 50);
            }

            // The budget is by area: 100x50 allows 5150 pixels, so 200x100 halves.
            Assert.True(ImageHelper.NeedsResize(100, 50, bitmap));
            // ResizeImage takes the image by ref, so it works on a clone and bitmap stays
            // unchanged for the later checks.
            Image resized = (Image)bitmap.Clone();
            ImageHelper.ResizeImage(100, 50, ref resized);
            // 101x50 is 5050 pixels, inside the 5150 budget, and keeps roughly the 2:1 shape.
            Assert.Equal(new Size(101, 50), resized.Size);
            Image small = new Bitmap(400, 10);
            // 400x10 is only 4000 pixels, already within the budget, so the size is left alone
            // even though it is wider than 100.
            ImageHelper.ResizeImage(100, 50, ref small);
            Assert.Equal(new Size(400, 10), small.Size);
            // Fitting 200x100 into a 100x100 box keeps the 2:1 aspect, giving 100x50.
            Assert.Equal(new Size(100, 50), ImageManipulation.ResizeBitmap(bitmap, new Size(100, 100)).Size);

            // (150,80) lies outside the blue quarter, so the source pixel is pure red.
            Color gray = ImageHelper.MakeGrayscale(bitmap).GetPixel(150, 80);
            Assert.Equal(gray.R, gray.G);
            Assert.Equal(gray.G, gray.B);
            Assert.InRange(gray.R, 74, 78); // 0.3 * 255

            // The 20x20 crop straddles the blue corner at (100,50): crop (5,5) comes from (95,45),
            // inside blue, and crop (15,15) comes from (105,55), in red.
            Bitmap crop = ImageManipulation.CropBitmap(bitmap, new Rectangle(90, 40, 20, 20));
            Assert.Equal(Color.Blue.ToArgb(), crop.GetPixel(5, 5).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), crop.GetPixel(15, 15).ToArgb());

            // Half a turn about the centre moves the blue top-left quarter to the bottom right.
            Bitmap rotated = ImageManipulation.RotateBitmap(bitmap, 180);
            // Pixel (180,90) comes from (19,9) before the turn, which is blue; (20,10) comes from
            // (179,89), which is red.
            Assert.Equal(Color.Blue.ToArgb(), rotated.GetPixel(180, 90).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), rotated.GetPixel(20, 10).ToArgb());

            // Only the size is compared after encoding to PNG bytes and decoding again.
            Image back = ImageHelper.FromByteArray(bitmap.ToByteArray(ImageFormat.Png));
            Assert.Equal(bitmap.Size, back.Size);
        }
    }
}
