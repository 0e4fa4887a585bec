using System;
using System.Drawing;
using System.Linq;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.ManagedFR;
using Alravik.VisualCasino.SourceFoundationSDK8_4;
using Xunit;
using Gallery = Alravik.VisualCasino.ManagedFR.Gallery;

namespace Alravik.Tests.FR
{
    public class FaceRecognitionTests
    {
        // Debian opencv-doc: a photo with a face.
        const string Messi = "/usr/share/doc/opencv-doc/examples/data/messi5.jpg";

        static Bitmap Flat(int size, int gray)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(gray, gray, gray));
            return bmp;
        }

        // A drawn face: person A has a long face with high eyes, person B a round face with low, wide-set eyes.
        static Bitmap Face(bool personB, int shift, int tone)
        {
            var bmp = Flat(120, 40 + tone);
            using (var g = Graphics.FromImage(bmp))
            using (var skin = new SolidBrush(Color.FromArgb(190 + tone, 150 + tone, 120 + tone)))
            using (var dark = new SolidBrush(Color.FromArgb(20 + tone, 20 + tone, 20 + tone)))
            {
                if (personB)
                {
                    g.FillEllipse(skin, 10 + shift, 15, 100, 95);
                    g.FillEllipse(dark, 25 + shift, 55, 16, 10);
                    g.FillEllipse(dark, 79 + shift, 55, 16, 10);
                    g.FillRectangle(dark, 45 + shift, 80, 30, 5);
                }
                else
                {
                    g.FillEllipse(skin, 30 + shift, 5, 60, 110);
                    g.FillEllipse(dark, 42 + shift, 35, 12, 8);
                    g.FillEllipse(dark, 66 + shift, 35, 12, 8);
                    g.FillRectangle(dark, 50 + shift, 90, 20, 4);
                }
            }
            return bmp;
        }

        static ulong Id(uint low) => FbsIdRecordManaged.CombineUInt32(0, low);

        static uint[] LowIds(ResultList list) => list.GetFullIds().Select(id => (uint)id).ToArray();

        [Fact]
        public void Gallery_EnrolsTwoPersons_AndIdentifiesTheProbeFirst()
        {
            // As FRMigrationProcessor builds it; with no ONNX model file present it takes the basic model.
            var gallery = new Gallery(1, 0.9f);
            Assert.True(gallery.AddOrUpdateImage(0, 1, 11, Face(false, 0, 0), out _));
            Assert.True(gallery.AddOrUpdateImage(0, 1, 12, Face(false, -2, 20), out _));
            Assert.True(gallery.AddOrUpdateImage(0, 2, 21, Face(true, 0, 0), out _));
            Assert.True(gallery.AddOrUpdateImage(0, 2, 0, Face(true, 2, 10), out _));
            Assert.Equal(2, gallery.IdRecordCount);

            ResultList found = gallery.Identify(Face(false, 3, 15), 10, 0, null);
            Assert.Equal(1u, found.GetFirstLowId());
            Assert.Equal(12ul, found.GetFirstTransactionId());
            Assert.InRange(found.GetFirstScore(), 90f, 100f);
            Assert.Equal(2u, LowIds(gallery.Identify(Face(true, 1, 5), 10, 0, null))[0]);

            // A limited list searches only the persons named in it; a threshold of 1 lets no drawn probe through.
            var onlyB = new ResultList();
            onlyB.AddScore(Id(2), 0, 0, 0);
            Assert.DoesNotContain(1u, LowIds(gallery.Identify(Face(false, 3, 15), 10, 0, onlyB)));
            Assert.Equal(0, gallery.Identify(Face(false, 3, 15), 10, 1f, null).Count);

            Assert.True(gallery.DeleteIdRecord(0, 1, out ulong transactionId));
            Assert.Equal(12ul, transactionId);
            Assert.DoesNotContain(1u, LowIds(gallery.Identify(Face(false, 3, 15), 10, 0, null)));
        }

        [Fact]
        public void ComputeEmbedding_GivesUnitVectorsOfTheModelLength()
        {
            var gallery = new Gallery(1);
            float[] embedding = gallery.ComputeEmbedding(Face(false, 0, 0));
            Assert.Equal(EmbeddingVectorUtils.TargetDimension, embedding.Length);
            Assert.Equal(1.0, Math.Sqrt(embedding.Sum(v => (double)v * v)), 3);
            // A uniform image has no pattern: its vector is all zeros and matches nobody.
            Assert.All(gallery.ComputeEmbedding(Flat(50, 90)), v => Assert.Equal(0f, v));
            Assert.Null(gallery.ComputeEmbedding(null));
        }

        [Fact]
        public void ResultList_SortsByScoreAndDropsThoseUnderTheMinimum()
        {
            var list = new ResultList();
            float[] scores = { 27, 99, 69, 38, 43, 67 };
            for (uint i = 0; i < scores.Length; i++)
                list.AddScore(Id(i + 1), 100 + i, scores[i], (int)(10 - i));
            list.MergeScore(Id(3), 0, 60, 1);   // keeps the higher score, takes the lower sort score
            list.MergeScore("a", 3, 1);         // a new other id with a score of exactly 3 is added once
            Assert.Equal(7, list.Count);
            list.Sort(40);
            Assert.Equal(new uint[] { 2, 3, 6, 5 }, LowIds(list));
            Assert.Equal(101ul, list.GetFirstTransactionId());
            Assert.Equal(69f, list.GetScoreByPerson(3));
            Assert.Equal(-1f, list.GetScoreByPerson(1));
            list.SortByOrignalOrders(60);
            Assert.Equal(new uint[] { 3, 6, 2 }, LowIds(list));
        }

        [Fact]
        public void LocateFaceFast_KeepsTheWholeImage_WhenNoDetectorModelIsPresent()
        {
            var messi = (Bitmap)Image.FromFile(Messi);
            // Without the RetinaFace model no face is located in either image: the scorer's OpenCV checks run
            // and score 0 (an OpenCV failure would score 100), and the whole image stays the one for recognition.
            Assert.True(ImageAcquisitionData.LocateFaceFast(messi, out IsolatedFace face));
            using (face)
            using (Image kept = face.ImageForFr.GetImage())
            {
                Assert.Equal(0, face.Quality);
                Assert.False(face.IsValid);
                Assert.Equal(messi.Size, kept.Size);
            }
            // Images under 40000 pixels are kept enlarged.
            Assert.True(ImageAcquisitionData.LocateFaceFast(Flat(100, 128), out IsolatedFace blank));
            using (blank)
            using (Image kept = blank.ImageForFr.GetImage())
            {
                Assert.Equal(0, blank.Quality);
                Assert.Equal(new Size(400, 400), kept.Size);
            }
        }

        [Fact]
        public void ManagedFaceDetector_FindsTheFaceWithTheDebianHaarCascade_AndAlignsIt()
        {
            var detector = ManagedFaceDetector.Instance;
            Assert.True(detector.IsAvailable);
            var messi = (Bitmap)Image.FromFile(Messi);
            Assert.True(detector.TryDetectFaceHaar(messi, out var face));
            Assert.True(face.Bounds.Contains(245, 113));
            Assert.Equal(face.Bounds.Size, face.FaceImage.Size);
            Assert.False(detector.TryDetectFaceHaar(Flat(200, 128), out _));
            // TryDetectFace runs YuNet only, and no YuNet model ships.
            Assert.False(detector.TryDetectFace(messi, out _));
            // The eyes are moved onto the 112 x 112 template by an affine warp, not by the fallback's plain resize.
            using (Bitmap aligned = ManagedFaceDetector.AlignFace5Landmarks(face.FaceImage, face.LeftEye, face.RightEye, face.Nose, face.MouthLeft, face.MouthRight))
            using (var resized = new Bitmap(face.FaceImage, 112, 112))
            {
                Assert.Equal(resized.Size, aligned.Size);
                Assert.NotEqual(resized.GetPixel(56, 56), aligned.GetPixel(56, 56));
            }
        }

        [Fact]
        public void Gallery_RefusesAnImageItCannotEmbed()
        {
            var gallery = new Gallery(1, 0.9f);
            var gone = Face(false, 0, 0);
            gone.Dispose();
            Assert.False(gallery.AddOrUpdateImage(0, 3, 31, gone, out string error));
            Assert.NotEqual("", error);
            Assert.Equal(0, gallery.PersonCount);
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
            var messi = (Bitmap)Image.FromFile(Messi);
            Assert.InRange(scorer.ScoreFaceImage(ref messi, new[] { new Rectangle(200, 60, 100, 110) }), 60, 90);
        }

        [Fact]
        public void QualityScorer_GivesZeroForAnImageItCannotRead()
        {
            var scorer = new FaceQualityScorer();
            Assert.Equal(0, scorer.ScoreFaceImage("/nonexistent/face.jpg", new[] { new Rectangle(0, 0, 10, 10) }));
            var gone = Flat(200, 128);
            gone.Dispose();
            Assert.Equal(0, scorer.ScoreFaceImage(ref gone, new[] { new Rectangle(50, 50, 100, 100) }));
        }
    }
}
