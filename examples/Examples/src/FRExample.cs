/*
 * Enrols two cropped face images in a ManagedFR Gallery, identifies a second crop of the first
 * photo against them and prints the ranked results with their scores. It then runs IsolatedFace on
 * the full photo twice: once finding the eyes itself and once with eye points given, printing the
 * face box ExtractFace derives each time. The photos are read from the folder in Data, so they
 * must be installed there.
 */
using System.Drawing;
using Alravik.VisualCasino.SourceFoundationSDK8_4;
using Gallery = Alravik.VisualCasino.ManagedFR.Gallery;

namespace Alravik.Examples
{
    /// <summary>AlravikVisualCasino's ManagedFR.Gallery enrolling two photos and identifying a probe; IsolatedFace on a photo with a face.</summary>
    public static class FRExample
    {
        // Debian opencv-doc photos.
        const string Data = "/usr/share/doc/opencv-doc/examples/data/";

        static Bitmap Crop(string file, Rectangle box)
        {
            // Clone copies the pixels inside the box into a new Bitmap, so the source photo can be
            // disposed right away; a box reaching outside the photo makes Clone throw
            // OutOfMemoryException.
            using (var photo = new Bitmap(Data + file))
                return photo.Clone(box, photo.PixelFormat);
        }

        public static void Run(string[] args)
        {
            var gallery = new Gallery(1);
            Console.WriteLine("enrol person 1 (messi5.jpg face): " + gallery.AddOrUpdateImage(0, 1, 101, Crop("messi5.jpg", new Rectangle(200, 60, 100, 110)), out _));
            Console.WriteLine("enrol person 2 (baboon.jpg face): " + gallery.AddOrUpdateImage(0, 2, 201, Crop("baboon.jpg", new Rectangle(60, 40, 400, 440)), out _));
            // The probe box differs from the enrolled one by a few pixels: (196, 58, 104, 112)
            // against (200, 60, 100, 110).
            ResultList results = gallery.Identify(Crop("messi5.jpg", new Rectangle(196, 58, 104, 112)), 10, 0.01f, null);
            Console.WriteLine("probe (messi5.jpg face, cropped again) ranked:");
            for (int i = 0; i < results.Count; i++)
            {
                // Only the id, the transaction id and the score are kept; the discards drop the
                // other out values.
                results.GetScore(i, out ulong id, out ulong transactionId, out _, out float score, out _);
                // The cast keeps the low 32 bits of the 64-bit id for printing.
                Console.WriteLine("  " + (i + 1) + ". person " + (uint)id + ", transaction " + transactionId + ", score " + score.ToString("0.0"));
            }

            // With no detector model beside the program, IsolatedFace finds no face by itself; the eyes are then marked by hand.
            using (var found = new IsolatedFace())
            using (var marked = new IsolatedFace())
            {
                Console.WriteLine("IsolatedFace on messi5.jpg: " + found.InitTemplate(Image.FromFile(Data + "messi5.jpg"), true) + ", valid " + found.IsValid + ", quality " + found.Quality
                    + ", box " + IsolatedFace.ExtractFace(found.RightEyeCenterOriginal, found.LeftEyeCenterOriginal));
                // The two eye points are pixel positions in the full photo, given in place of the
                // ones the first run would have to find.
                marked.InitTemplate(Image.FromFile(Data + "messi5.jpg"), true, new PointF(251, 105), new PointF(236, 106));
                // ExtractFace takes the right eye first, the reverse of the order in which the two
                // points are printed here.
                Console.WriteLine("IsolatedFace with eyes marked at " + marked.LeftEyeCenterOriginal + " " + marked.RightEyeCenterOriginal
                    + ": box " + IsolatedFace.ExtractFace(marked.RightEyeCenterOriginal, marked.LeftEyeCenterOriginal));
            }
        }
    }
}
