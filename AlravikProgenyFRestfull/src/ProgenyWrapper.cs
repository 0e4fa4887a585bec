/*
 * Wraps a remote face-recognition HTTP service and parses the text and JSON it returns. Enrolment
 * and comparison pack images into a zip, upload it to a route built from BaseUrl, the route
 * segments and Token, and turn the JSON reply into a ProgenyResult. Detection uploads one file and
 * maps the result to face data. The static helpers read bounding boxes and landmark lists from
 * plain text, then slice a landmark array into facial features by fixed index ranges.
 */
using Alravik.FRInterfaces;
using GalnoBex.Json;
using System;
using System.Collections.Generic;
using System.IO;
using GalnoBex.Drawing;
using System.Drawing;

namespace Alravik.ProgenyFRestfull
{
    /// <summary>
    /// Holds no per-instance state; every request reads the static BaseUrl and Token, so changing
    /// them affects all instances at once.
    /// </summary>
    public class ProgenyWrapper
    {
        /// <summary>
        /// Routes are appended directly, as in "enroll/...", so this value must end with a slash.
        /// </summary>
        public static string BaseUrl = "http://frserver.example:9000/";
        /// <summary>
        /// Sent as the last path segment of every request URL.
        /// </summary>
        public static string Token = "YOUR_SECURITY_TOKEN";

        public ProgenyWrapper()
        {
        }

        /// <summary>
        /// Parses the first "BoundingBox:" line into a face rectangle enlarged for cropping. If the
        /// marker is missing it returns 1x1 at the origin; any parse failure, including no newline
        /// after the marker, lands in the catch and returns 50x50.
        /// </summary>
        public static Rectangle GetRect(string testGalleryData)
        {
            try
            {
                int boindx = testGalleryData.IndexOf("BoundingBox:");
                if (boindx < 0)
                {
                    return new Rectangle(0, 0, 1, 1);
                }
                int boendidx = testGalleryData.IndexOf("\n", boindx);

                // Splitting on the marker, brackets and commas leaves four numbers, x1, y1, x2,
                // y2; for "BoundingBox:(10,20),(30,50)" they are 10, 20, 30, 50.
                var lmpoints = testGalleryData.Substring(boindx, boendidx - boindx).Split(new string[] { "BoundingBox:", "(", ")", "," }, StringSplitOptions.RemoveEmptyEntries);

                var rect = new Rectangle();
                float x1 = float.Parse(lmpoints[0]);
                float y1 = float.Parse(lmpoints[1]);
                float x2 = float.Parse(lmpoints[2]);
                float y2 = float.Parse(lmpoints[3]);
                rect.X = (int)Math.Round(x1);
                rect.Y = (int)Math.Round(y1);
                rect.Width = (int)Math.Round(x2 - x1);
                rect.Height = (int)Math.Round(y2 - y1);

                // Doubles the width, centred on the box, and quadruples the height, with half of
                // it above the box. In the example, 20x30 at (10,20) becomes 40x120 at (0,-40).
                rect.X = rect.X - (rect.Width / 2);
                rect.Y = rect.Y - (rect.Height * 2);
                rect.Width = rect.Width * 2;
                rect.Height = rect.Height * 4;

                // Clips to the image's top-left edge by shrinking the size by the overshoot, so
                // the example ends as 40x80 at (0,0); right and bottom edges are not clipped.
                if (rect.X < 0)
                {
                    rect.Width += rect.X;
                    rect.X = 0;
                }
                if (rect.Y < 0)
                {
                    rect.Height += rect.Y;
                    rect.Y = 0;
                }

                return rect;
            }
            catch
            {
                return new Rectangle(0, 0, 50, 50);
            }
        }

        /// <summary>
        /// Reads landmark points from the text following the first "Landmark:0:" marker, or returns
        /// an empty array when the split yields a single piece.
        /// </summary>
        public static System.Drawing.Point[] GetPoints(string testGalleryData)
        {
            int lmindx = testGalleryData.IndexOf("Landmark:0:");
            var tmp = testGalleryData.Split(new string[] { "Landmark:0:", }, StringSplitOptions.RemoveEmptyEntries);
            if (tmp.Length == 1)
            {
                return new System.Drawing.Point[] { };
            }
            string ret = "Landmark:0:" + tmp[1];
            // Tokens come in triples of index, x and y:
            // "Landmark:0:(12.4,7.6)\nLandmark:1:(3,4)\n<Completed>" gives 0,12.4,7.6,1,3,4 and so
            // the points (12,8) and (3,4). A token count that is not a multiple of three makes the
            // indexing throw.
            var lmpoints = ret.Split(new string[] { "Landmark", ":", "(", ")", ",", "\n", "<Completed>" }, StringSplitOptions.RemoveEmptyEntries);
            List<System.Drawing.Point> points = new List<System.Drawing.Point>();
            for (int i = 0; i < lmpoints.Length; i += 3)
            {
                float x = float.Parse(lmpoints[i + 1]);
                float y = float.Parse(lmpoints[i + 2]);
                points.Add(new System.Drawing.Point((int)(Math.Round(x)), (int)(Math.Round(y))));
            }

            return points.ToArray();
        }

        /// <summary>
        /// Enrols a subject from image files on disk and reports success only for an HTTP 200
        /// reply. Each zip entry is named by the path as given.
        /// </summary>
        public bool Enroll(string id, List<string> fileNames)
        {
            List<System.IO.Stream> outputStreams = new List<System.IO.Stream>();
            bool enrolled;

            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
            {
                foreach (var fileName in fileNames)
                {
                    // The source streams stay open until after zip.Save, which reads the entry
                    // contents from them, and are disposed only afterwards.
                    var fs = new FileStream(fileName, FileMode.Open);
                    zip.AddEntry(fileName, fs);
                    outputStreams.Add(fs);
                }

                // The zip is written to a temporary file, which the finally block deletes whether
                // or not the upload succeeds.
                string tmpFile = GalnoBex.IO.PathHelper.GetTempFileName("ProgenyWrapper", ".zip", false);
                try
                {
                    using (var fs = new System.IO.FileStream(tmpFile, FileMode.OpenOrCreate))
                    {
                        zip.Save(fs);
                        // Rewinds after saving so the upload sends the archive from its first
                        // byte.
                        fs.Position = 0;

                        //URI: enroll/{subjectid}/{zipfilename}/{security}
                        string url = ProgenyWrapper.BaseUrl + "enroll/" + id + "/ProgenyWrapper.zip/" + ProgenyWrapper.Token;
                        var aa = GalnoBex.Web.WebRequestHelper.UploadFile(new GalnoBex.Web.ProxySetup(), url, fs, "", out System.Net.HttpStatusCode statusCode, out string statusDescription, null);
                        enrolled = statusCode == System.Net.HttpStatusCode.OK;
                        var resp = GalnoBex.Json.Json.ToObject<ProgenyResult>(aa);
                    }
                }
                finally
                {
                    System.IO.File.Delete(tmpFile);
                }

                foreach (var stream in outputStreams)
                {
                    stream.Dispose();
                }
            }

            return enrolled;
        }

        public int GalleryCount()
        {
            string galleryContent = "";
            var tmp = galleryContent.Split(new string[] { "Count:", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            return int.Parse(tmp[1]);

        }

        public void SaveGallery()
        {
        }

        public void RemoveSubject(int index)
        {
        }

        public IFaceGalleryMatchList CompareImage(Image faceImage)
        {
            var faceImages = new Image[] { faceImage };
            return CompareImages(faceImages);
        }

        /// <summary>
        /// Builds an in-memory zip with one GUID-named entry per image and sends it to the compare
        /// route with "unknown" as the suspect segment. The JSON reply's match list is returned as
        /// is.
        /// </summary>
        public IFaceGalleryMatchList CompareImages(Image[] faceImages)
        {
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
            {
                for (int i = 0; i < faceImages.Length; i++)
                    zip.AddEntry(Guid.NewGuid().ToString(), faceImages[i].ToByteArray());

                using (var fs = new System.IO.MemoryStream())
                {
                    zip.Save(fs);
                    fs.Position = 0;

                    //URI: CompareSuspect/{suspectID}/{zipfilename}/{security}
                    string url = ProgenyWrapper.BaseUrl + "compareSuspect/unknown/ProgenyWrapper.zip/" + ProgenyWrapper.Token;
                    var aa = GalnoBex.Web.WebRequestHelper.UploadFile(new GalnoBex.Web.ProxySetup(), url, fs, "");
                    var resp = GalnoBex.Json.Json.ToObject<ProgenyResult>(aa);
                    return resp.GetMatchList();

                }
            }
        }

        /// <summary>
        /// Splits a text report on "Rank:" and skips the piece at index 0. The finally block still
        /// advances the counter after that continue, so later pieces get default entry ids 0, 1, 2
        /// and so on in order.
        /// </summary>
        private IFaceGalleryMatchList ParseCompareResults(string results)
        {
            ProgenyFaceGalleryMatchList faceGalleryMatchList = new ProgenyFaceGalleryMatchList();
            var arr = results.Split(new string[] { "Rank:" }, StringSplitOptions.RemoveEmptyEntries);
            int i = 0;

            foreach (var s in arr)
            {
                try
                {
                    if (i == 0) continue;

                    var tmp = ParseMatch(s, i - 1);

                    faceGalleryMatchList.Add(tmp);
                }
                finally
                {
                    i++;
                }
            }

            return faceGalleryMatchList;
        }

        /// <summary>
        /// Expects the lines after the rank to be key:value pairs in a fixed order: entry id,
        /// database id, score. The keys are ignored. For "1\nx:7\ny:42\nz:0.93" it yields EntryID
        /// 7, DatabaseID 42 and MatchScore 0.93.
        /// </summary>
        private ProgenyFaceGalleryMatch ParseMatch(string result, int defaultEntryID)
        {
            ProgenyFaceGalleryMatch faceGalleryMatch = new ProgenyFaceGalleryMatch();

            string[] lines = result.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

            var luids = lines[1].Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

            try
            {
                // A missing or non-numeric entry id falls back to the caller's default, while a
                // bad database id or score throws out of the method.
                faceGalleryMatch.EntryID = int.Parse(luids[1]);
            }
            catch
            {
                faceGalleryMatch.EntryID = defaultEntryID;
            }

            var duids = lines[2].Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            faceGalleryMatch.DatabaseID = int.Parse(duids[1]);

            var scores = lines[3].Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            faceGalleryMatch.MatchScore = float.Parse(scores[1]);

            return faceGalleryMatch;
        }

        /// <summary>
        /// Uploads the image file by path and converts detected faces relative to the given
        /// original image. Any exception yields an empty array, the same result as finding no
        /// faces.
        /// </summary>
        public IFaceData[] DetectFaces(string fileName, Image original)
        {

            try
            {
                GalnoBex.Web.ProxySetup proxy = new GalnoBex.Web.ProxySetup();
                //URI: detectFace/{security}
                string url = ProgenyWrapper.BaseUrl + "detectFace/" + ProgenyWrapper.Token;

                var results = GalnoBex.Web.WebRequestHelper.UploadFile(proxy, url, fileName, "");

                var faceResult = GalnoBex.Json.Json.ToObject<ProgenyResult>(results);
                return faceResult.GetFaceData(original).ToArray();
            }
            catch
            {
                return new IFaceData[] { };
            }
        }

        /// <summary>
        /// The feature helpers index a fixed landmark layout: brows 0–9, nose bridge 10–13, nose
        /// bottom 14–18, eyes 19–30, outer mouth 31–42, inner lips 43–48. At least 49 points are
        /// needed.
        /// </summary>
        public static Point[] GetLeftEyeBrowPoints(Point[] points)
        {
            return GetPoints(points, 0, 5);
        }

        public static Point[] GetRightEyeBrowPoints(Point[] points)
        {
            return GetPoints(points, 5, 5);
        }

        public static Point[] GetNoseBridgePoints(Point[] points)
        {
            return GetPoints(points, 10, 4);
        }

        public static Point[] GetNoseBottomPoints(Point[] points)
        {
            return GetPoints(points, 14, 5);
        }

        public static Point[] GetLeftEyePoints(Point[] points)
        {
            return GetPoints(points, 19, 6);
        }
        public static Point GetLeftEyeCenter(Point[] points)
        {
            return GetMidPoint(GetLeftEyePoints(points));
        }

        public static Point[] GetRightEyePoints(Point[] points)
        {
            return GetPoints(points, 25, 6);
        }
        public static Point GetRightEyeCenter(Point[] points)
        {
            return GetMidPoint(GetRightEyePoints(points));
        }
        public static Point[] GetOuterMouthPoints(Point[] points)
        {
            return GetPoints(points, 31, 12);
        }
        public static Point GetMouthCenter(Point[] points)
        {
            return GetMidPoint(GetOuterMouthPoints(points));
        }
        public static Point[] GetMouthTopPoints(Point[] points)
        {
            return GetPoints(points, 31, 7);
        }
        /// <summary>
        /// Takes the lower outer mouth points 37–42 and then appends point 31, so the outline
        /// returns to the mouth corner.
        /// </summary>
        public static Point[] GetMouthBottomPoints(Point[] points)
        {
            Point[] p1 = GetPoints(points, 37, 6);
            Point[] p2 = GetPoints(points, 31, 1);
            Point[] retVal = new Point[p2.Length + p1.Length];
            p1.CopyTo(retVal, 0);
            p2.CopyTo(retVal, p1.Length);
            return retVal;
        }
        /// <summary>
        /// Joins the outer upper points 31–37 with the inner points 43–45. Index 37 is shared with
        /// the mouth bottom outline.
        /// </summary>
        public static Point[] GetUpperLipPoints(Point[] points)
        {
            Point[] p1 = GetUpperLipTopPoints(points);
            Point[] p2 = GetUpperLipBottomPoints(points);
            Point[] retVal = new Point[p1.Length + p2.Length];
            p1.CopyTo(retVal, 0);
            p2.CopyTo(retVal, p1.Length);
            return retVal;
        }
        public static Point[] GetUpperLipTopPoints(Point[] points)
        {
            return GetMouthTopPoints(points);
        }
        public static Point[] GetUpperLipBottomPoints(Point[] points)
        {
            return GetPoints(points, 43, 3);
        }

        /// <summary>
        /// Reverses the inner points 46–48 to 48, 47, 46 before appending the mouth bottom, so the
        /// outline runs in a single direction around the lip.
        /// </summary>
        public static Point[] GetLowerLipPoints(Point[] points)
        {
            Point[] p1 = GetLowerLipTopPoints(points);
            Point[] p2 = GetLowerLipBottomPoints(points);
            Point[] retVal = new Point[p1.Length + p2.Length];
            Array.Reverse(p1);
            p1.CopyTo(retVal, 0);
            p2.CopyTo(retVal, p1.Length);
            return retVal;
        }

        public static Point[] GetLowerLipTopPoints(Point[] points)
        {
            return GetPoints(points, 46, 3);
        }

        public static Point[] GetLowerLipBottomPoints(Point[] points)
        {
            return GetMouthBottomPoints(points);
        }

        /// <summary>
        /// Get a point subset.
        /// </summary>
        /// <param name="points">Point array.</param>
        /// <param name="start">Start.</param>
        /// <param name="length">Length.</param>
        /// <returns>Point array.</returns>
        public static Point[] GetPoints(Point[] points, int start, int length)
        {
            Point[] retVal = new Point[length];
            int j = 0;
            for (int i = start; i < start + length; i++)
            {
                retVal[j] = points[i];
                j++;
            }
            return retVal;
        }

        /// <summary>
        /// Get the midpoint of the rectangle that these points make.
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static Point GetMidPoint(Point[] points)
        {
            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;

            foreach (Point point in points)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }
            return new Point((minX + maxX) / 2, (minY + maxY) / 2);
        }

        /// <summary>
        /// Enrolls one FaceGalleryEntry in the gallery.
        /// </summary>
        /// <param name="entry">FaceGalleryEntry to be enrolled.</param>
        internal void Enroll(Alravik.FRInterfaces.IFaceGalleryEntry entry)
        {
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
            {
                for (int i = 0; i < entry.FaceDataCount; i++)
                {
                    // The cast throws for face data of any other type, while null entries pass the
                    // cast and are skipped.
                    ProgenyFaceData faceData = (ProgenyFaceData)entry[i];
                    if (faceData != null)
                    {
                        // Uses the file name without its directory as the zip entry name, or a
                        // fresh GUID when ImageFile is null or empty.
                        string fn = Path.GetFileName(faceData.ImageFile);
                        if (string.IsNullOrEmpty(faceData.ImageFile))
                            fn = Guid.NewGuid().ToString();

                        zip.AddEntry(fn, faceData.FaceImage);
                    }
                }

                // Unlike the file-based overload, the zip is built in memory, and the status code
                // is neither checked nor returned.
                using (var fs = new System.IO.MemoryStream())
                {
                    zip.Save(fs);
                    fs.Position = 0;

                    //URI: enroll/{subjectid}/{zipfilename}/{security}
                    string url = ProgenyWrapper.BaseUrl + "enroll/" + entry.Name + "/ProgenyWrapper.zip/" + ProgenyWrapper.Token;
                    var aa = GalnoBex.Web.WebRequestHelper.UploadFile(new GalnoBex.Web.ProxySetup(), url, fs, "");
                    var resp = GalnoBex.Json.Json.ToObject<ProgenyResult>(aa);
                }
            }

        }

    }
}
