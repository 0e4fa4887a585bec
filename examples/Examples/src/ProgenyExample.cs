/*
 * Draws two simple face pictures into a temp folder, starts ProgenyServer.exe through StandIn, and
 * points ProgenyWrapper's static BaseUrl and Token at it before creating a wrapper. The wrapper
 * then detects faces in Ann's picture, enrolls both pictures under ids 101 and 202, and compares
 * Bob's picture against the enrolled gallery. The token is the same string passed to the server
 * process. The server is killed when the outer using block ends, after both image objects have
 * been disposed.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Alravik.FRInterfaces;
using Alravik.ProgenyFRestfull;

namespace Alravik.Examples
{
    /// <summary>ProgenyFRestfull's ProgenyWrapper against the ProgenyServer stand-in (HTTPS; run stubs/ProgenyServer/make-cert.sh once).</summary>
    public static class ProgenyExample
    {
        public static void Run(string[] args)
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "progeny-example")).FullName;
            // Ann's picture is a black oval on white and Bob's is a yellow oval on black, so the
            // two enrolled files differ in content.
            string ann = Picture(dir, "ann.png", Color.White, Color.Black), bob = Picture(dir, "bob.png", Color.Black, Color.Yellow);
            using (var server = new StandIn("ProgenyServer.exe", "example-token"))
            {
                ProgenyWrapper.BaseUrl = "http://127.0.0.1:" + server.Port + "/";
                ProgenyWrapper.Token = "example-token";
                var wrapper = new ProgenyWrapper();
                // DetectFaces receives both the file path and an opened Bitmap of the same file;
                // the bitmap is disposed after the loop.
                using (var image = new Bitmap(ann))
                    foreach (IFaceData face in wrapper.DetectFaces(ann, image))
                        Console.WriteLine("face in ann.png: " + face.FaceRect + ", left eye " + face.LeftEye + ", right eye " + face.RightEye + ", " + face.Landmarks.Length + " landmarks");
                Console.WriteLine("Enroll 101 (ann): " + wrapper.Enroll("101", new List<string> { ann }));
                Console.WriteLine("Enroll 202 (bob): " + wrapper.Enroll("202", new List<string> { bob }));
                using (var probe = Image.FromFile(bob))
                {
                    IFaceGalleryMatchList matches = wrapper.CompareImage(probe);
                    // ResultCount bounds the indexer, and matches are numbered from 1 when
                    // printed.
                    for (int i = 0; i < matches.ResultCount; i++)
                        Console.WriteLine("match " + (i + 1) + ": subject " + matches[i].DatabaseID + ", score " + matches[i].MatchScore);
                }
            }
        }

        /// <summary>
        /// Writes a 160×200 PNG and returns its full path; the ellipse starts at x 40 and is 80
        /// wide, so 40 + 80 + 40 = 160 centres it horizontally.
        /// </summary>
        static string Picture(string dir, string name, Color back, Color face)
        {
            string file = Path.Combine(dir, name);
            using (var bitmap = new Bitmap(160, 200))
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var brush = new SolidBrush(face))
                {
                    // The background is cleared first so that the filled ellipse stays on top of
                    // it.
                    g.Clear(back);
                    g.FillEllipse(brush, 40, 40, 80, 120);
                }
                bitmap.Save(file, ImageFormat.Png);
            }
            return file;
        }
    }
}
