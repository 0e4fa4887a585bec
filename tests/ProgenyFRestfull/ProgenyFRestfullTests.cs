/*
 * Tests the ProgenyWrapper text parsers and landmark helpers, the gallery entry sorter, the XML
 * gallery loader, and the conversion of JSON replies into face data and match lists. DetectReply
 * builds a detectFace reply with a chosen number of landmark points. Numbered builds points whose
 * X equals their index, so the output of the helpers reads as a list of indexes.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using Alravik.FRInterfaces;
using Alravik.ProgenyFRestfull;
using GalnoBex.Json;
using Xunit;

namespace Alravik.Tests.ProgenyFRestfull
{
    public class ProgenyFRestfullTests
    {
        /// <summary>
        /// Point i gets x = 20 + i/2 and y = 30 + i/2 with integer division; the rectangle has
        /// fractional X and Y so rounding can be checked.
        /// </summary>
        static string DetectReply(int points) =>
            "{\"command\":\"detectFace\",\"code\":\"200\",\"result\":[{\"rectX\":10.4,\"rectY\":20.6,\"rectWidth\":40,\"rectHeight\":50,\"points\":["
            + string.Join(",", Enumerable.Range(0, points).Select(i => "{\"x\":" + (20 + i / 2) + ",\"y\":" + (30 + i / 2) + "}")) + "]}]}";

        /// <summary>
        /// Point i is (i, 2i), so the X of any returned point is its index in the array.
        /// </summary>
        static Point[] Numbered(int count) => Enumerable.Range(0, count).Select(i => new Point(i, 2 * i)).ToArray();

        [Fact]
        public void GetRect_GrowsAndClampsTheBox_AndFallsBack()
        {
            // The box (100,120)-(140,160) is 40x40; the result widens it by half the width on each
            // side (80..160) and extends it two heights up and one down (40..200).
            Assert.Equal(new Rectangle(80, 40, 80, 160), ProgenyWrapper.GetRect("BoundingBox:(100,120),(140,160)\n"));
            // Grown the same way, the 50x30 box would start at (-15,-40); it is clamped to 0 while
            // the right and bottom edges stay at 85 and 80, and the line before the tag is
            // skipped.
            Assert.Equal(new Rectangle(0, 0, 85, 80), ProgenyWrapper.GetRect("Face\nBoundingBox:(10,20),(60,50)\n"));
            // Without a BoundingBox line the result is 1x1 at the origin; unparsable numbers or a
            // missing trailing newline give 50x50 instead.
            Assert.Equal(new Rectangle(0, 0, 1, 1), ProgenyWrapper.GetRect("Landmark:0:(1,2)\n"));
            Assert.Equal(new Rectangle(0, 0, 50, 50), ProgenyWrapper.GetRect("BoundingBox:(a,b),(c,d)\n"));
            Assert.Equal(new Rectangle(0, 0, 50, 50), ProgenyWrapper.GetRect("BoundingBox:(100,120),(140,160)"));
        }

        [Fact]
        public void GetPoints_ReadsLandmarksAfterTheFirstTag()
        {
            // Only lines after the first tagged line are read, and <Completed> adds nothing;
            // (10.4,20.6) becomes (10,21) and (2.5,3.5) becomes (2,4), which matches rounding half
            // to even.
            Assert.Equal(new[] { new Point(10, 21), new Point(2, 4) },
                ProgenyWrapper.GetPoints("BoundingBox:(1,2),(3,4)\nLandmark:0:(10.4,20.6)\nLandmark:1:(2.5,3.5)\n<Completed>"));
            Assert.Empty(ProgenyWrapper.GetPoints("BoundingBox:(1,2),(3,4)\n"));
        }

        [Fact]
        public void LandmarkHelpers_FollowThe49PointLayout()
        {
            Point[] p = Numbered(49);
            // X 21 with Y 43 (not 42) shows the centre is a mean of indexes, 21.5, whose X is cut
            // to a whole number.
            Assert.Equal(new Point(21, 43), ProgenyWrapper.GetLeftEyeCenter(p));
            Assert.Equal(new Point(27, 55), ProgenyWrapper.GetRightEyeCenter(p));
            Assert.Equal(new[] { 37, 38, 39, 40, 41, 42, 31 }, ProgenyWrapper.GetMouthBottomPoints(p).Select(q => q.X));
            // The lower lip runs 48, 47, 46 and then the mouth bottom, so it needs all 49 points,
            // and 48 points overflow below.
            Assert.Equal(new[] { 48, 47, 46, 37, 38, 39, 40, 41, 42, 31 }, ProgenyWrapper.GetLowerLipPoints(p).Select(q => q.X));
            Assert.Equal(new[] { 31, 32, 33, 34, 35, 36, 37, 43, 44, 45 }, ProgenyWrapper.GetUpperLipPoints(p).Select(q => q.X));
            // The mean X is 38/3 = 12.67, cut to 12, and the mean Y is exactly 25; an empty array
            // gives the origin instead of dividing by zero.
            Assert.Equal(new Point(12, 25), ProgenyWrapper.GetMidPoint(new[] { new Point(10, 20), new Point(15, 30), new Point(13, 25) }));
            Assert.Equal(new Point(0, 0), ProgenyWrapper.GetMidPoint(new Point[0]));
            Assert.Throws<IndexOutOfRangeException>(() => ProgenyWrapper.GetLowerLipPoints(Numbered(48)));
        }

        [Fact]
        public void EntrySorter_OrdersByScoreThenNameThenId_NullsLast()
        {
            ProgenyFaceGalleryEntry E(float score, string name, int id) => new ProgenyFaceGalleryEntry { Score = score, Name = name, DatabaseID = id };
            var entries = new object[] { E(0, "zero", 1), null, E(0.9f, "b", 1), E(-1, "neg", 1), E(0.9f, "a", 2), E(0.9f, "a", 1) };
            // Expected order: the 0.9 entries by name and then id, then the -1 entry, then the 0
            // entry, with null last; so a score of 0 sorts after a negative one.
            Array.Sort(entries, new ProgenyFaceGalleryEntrySorter());
            Assert.Equal(new[] { "a1", "a2", "b1", "neg1", "zero1", null },
                entries.Select(e => e == null ? null : ((ProgenyFaceGalleryEntry)e).Name + ((ProgenyFaceGalleryEntry)e).DatabaseID));
        }

        [Fact]
        public void GalleryLoader_WritesDefaultsAndReadsEntriesBack()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "progeny-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                string settings = Path.Combine(dir, "faces.xml");
                // The first load on a missing settings file is expected to create it pointing at a
                // faces_IMG folder with faces_REF.xml; with no entries, the indexer gives null
                // rather than throwing.
                using (var gallery = new ProgenyFaceGalleryLoader(settings))
                {
                    Assert.Equal(0, gallery.EntryCount);
                    Assert.Null(gallery[0]);
                }
                Assert.Contains("faces_IMG", File.ReadAllText(settings));
                string reference = Path.Combine(dir, "faces_IMG", "faces_REF.xml");
                Assert.True(File.Exists(reference));
                // The reference file is overwritten with one entry so the second load has data;
                // the FaceData attributes map to the face rectangle and image file.
                File.WriteAllText(reference, "<Entries><Entry DatabaseID=\"7\" EntryID=\"7\" Name=\"Ann\"><FaceData FaceRectX=\"1\" FaceRectY=\"2\" "
                    + "FaceRectWidth=\"3\" FaceRectHeight=\"4\" ImageFile=\"a.jpg\" /></Entry></Entries>");

                using (var gallery = new ProgenyFaceGalleryLoader(settings))
                {
                    Assert.Equal(1, gallery.EntryCount);
                    // MaxEntryID follows the largest EntryID read, here 7.
                    Assert.Equal(7, gallery.MaxEntryID);
                    IFaceGalleryEntry entry = gallery[0];
                    Assert.Equal("Ann", entry.Name);
                    Assert.Equal(new Rectangle(1, 2, 3, 4), entry[0].FaceRect);
                    Assert.Equal("a.jpg", ((ProgenyFaceData)entry[0]).ImageFile);
                    gallery.RemoveAt(0);
                    Assert.Equal(0, gallery.EntryCount);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Replies_GiveFaceDataAndMatches()
        {
            using (var image = new Bitmap(100, 120))
            {
                // The rectangle (10.4,20.6,40,50) rounds to (10,21,40,50).
                var face = Json.ToObject<ProgenyResult>(DetectReply(49)).GetFaceData(image).Single();
                Assert.Equal(new Rectangle(10, 21, 40, 50), face.FaceRect);
                // The 49 points are grouped into seven named regions; a 42-point reply makes the
                // grouping index past the end and throw.
                Assert.Equal(new[] { "Left Eyebrow", "Left Eye", "Right Eyebrow", "Right Eye", "Nose Bridge", "Nose Bottom", "Mouth" },
                    face.Landmarks.Select(l => l.Description));
                Assert.Throws<IndexOutOfRangeException>(() => Json.ToObject<ProgenyResult>(DetectReply(42)).GetFaceData(image));
            }

            // The list in a compareSuspect reply becomes matches in reply order, keeping
            // DatabaseID and the fractional score.
            IFaceGalleryMatchList matches = Json.ToObject<ProgenyResult>("{\"command\":\"compareSuspect\",\"code\":\"200\",\"result\":{\"list\":["
                + "{\"EntryID\":1,\"DatabaseID\":202,\"TransactionID\":5,\"MatchScore\":97.5},{\"EntryID\":0,\"DatabaseID\":101,\"TransactionID\":6,\"MatchScore\":40}]}}").GetMatchList();
            Assert.Equal(2, matches.ResultCount);
            Assert.Equal(202, matches[0].DatabaseID);
            Assert.Equal(97.5f, matches[0].MatchScore);
            Assert.Equal(101, matches[1].DatabaseID);
        }

        [Fact]
        public void FaceDataExtensions_WorkOnProgenyFaceData()
        {
            // Not in a using block, because OverlayQuality takes it by ref and clears the
            // variable.
            Image image = new Bitmap(100, 120);
            IFaceData face = Json.ToObject<ProgenyResult>(DetectReply(49)).GetFaceData(image).Single();
            // The face image is the 40x50 face rectangle cut from the 100x120 source, with or
            // without marks.
            using (var crop = face.GetFaceImage())
                Assert.Equal(new Size(40, 50), crop.Size);
            using (var marked = face.GetFaceImage(true))
                Assert.Equal(new Size(40, 50), marked.Size);
            // With true, OverlayQuality sets the caller's image to null and returns a new image of
            // the full source size.
            using (var overlay = face.OverlayQuality(ref image, true))
            {
                Assert.Null(image);
                Assert.Equal(new Size(100, 120), overlay.Size);
            }
        }
    }
}
