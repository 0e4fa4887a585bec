using System.Drawing;
using Alravik.VisualCasino.ManagedFR;
using Xunit;

namespace Alravik.Tests.FR
{
    public class FaceRecognitionTests
    {
        const string Messi = "/usr/share/doc/opencv-doc/examples/data/messi5.jpg";

        static Bitmap Flat(int size, int gray)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(gray, gray, gray));
            return bmp;
        }

        [Fact]
        public void QualityScorer_WeighsSizeBrightnessContrastAndSharpness()
        {
            var scorer = new FaceQualityScorer();
            var flat = Flat(200, 128);
            // Mid-grey scores full brightness but no contrast or sharpness; pose terms stay at 50.
            Assert.Equal(54, scorer.ScoreFaceImage(ref flat, new[] { new Rectangle(50, 50, 100, 100) }));
            Assert.Equal(31, scorer.ScoreFaceImage(ref flat, new[] { new Rectangle(50, 50, 50, 50) }));
            Assert.Equal(0, scorer.ScoreFaceImage(ref flat, null));
            // Without the RetinaFace model no face is found, so the score is 0.
            Assert.Equal(0, scorer.ScoreFaceImage(flat));
            var messi = (Bitmap)Image.FromFile(Messi);
            Assert.InRange(scorer.ScoreFaceImage(ref messi, new[] { new Rectangle(200, 60, 100, 110) }), 60, 100);
        }
    }
}
