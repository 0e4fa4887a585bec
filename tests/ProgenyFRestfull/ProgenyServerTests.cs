/*
 * Each test instance starts a ProgenyServer.Server with a known token and points the static
 * ProgenyWrapper settings at its port. It also makes a private temporary folder, and Dispose
 * removes both. Picture draws a simple face image, a filled ellipse on a plain background, as a
 * PNG file. The tests cover face detection, enrolment followed by comparison, and a gallery that
 * is saved and reopened. A wrong token must give an empty or false result rather than an
 * exception. xUnit builds a new instance for each test, so the constructor restores the right
 * token after any test that set a wrong one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Alravik.FRInterfaces;
using Alravik.ProgenyFRestfull;
using Xunit;

namespace Alravik.Tests.ProgenyFRestfull
{
    /// <summary>006's server jobs against the ProgenyServer stand-in (HTTPS on a free 127.0.0.1 port).</summary>
    public class ProgenyServerTests : IDisposable
    {
        const string Token = "test-token";
        /// <summary>
        /// Port 0 is passed, and the port actually used is read back from server.Port.
        /// </summary>
        readonly ProgenyServer.Server server = new ProgenyServer.Server(0, Token);
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "progeny-" + Guid.NewGuid().ToString("N"))).FullName;

        public ProgenyServerTests()
        {
            // BaseUrl and Token are static, so every wrapper created afterward talks to this
            // instance's server.
            ProgenyWrapper.BaseUrl = "http://127.0.0.1:" + server.Port + "/";
            ProgenyWrapper.Token = Token;
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// On a 160×200 image, the ellipse spans x 40 to 120 and y 40 to 160. The detected face
        /// must fall inside the image.
        /// </summary>
        string Picture(string name, Color back, Color face)
        {
            string file = Path.Combine(dir, name);
            using (var bitmap = new Bitmap(160, 200))
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var brush = new SolidBrush(face))
                {
                    g.Clear(back);
                    g.FillEllipse(brush, 40, 40, 80, 120);
                }
                bitmap.Save(file, ImageFormat.Png);
            }
            return file;
        }

        [Fact]
        public void DetectFaces_FindsAFaceInsideTheImage_AndAWrongTokenIsRefused()
        {
            string file = Picture("a.png", Color.White, Color.Black);
            using (var image = new Bitmap(file))
            {
                IFaceData face = new ProgenyWrapper().DetectFaces(file, image).Single();
                Assert.True(new Rectangle(0, 0, 160, 200).Contains(face.FaceRect));
                // Every landmark point must lie within the face rectangle.
                Assert.All(((ProgenyFaceData)face).points, p => Assert.True(face.FaceRect.Contains(p)));
                ProgenyWrapper.Token = "wrong";
                // After the token change, detection must come back empty and not throw.
                Assert.Empty(new ProgenyWrapper().DetectFaces(file, image));
            }
        }

        [Fact]
        public void EnrollFromFiles_ThenCompare_PutsTheMatchingSubjectFirst_AndAWrongTokenIsRefused()
        {
            var wrapper = new ProgenyWrapper();
            // The two pictures use different colours, so the server can tell the subjects apart.
            string ann = Picture("ann.png", Color.White, Color.Black), bob = Picture("bob.png", Color.Black, Color.Yellow);
            string person = Path.Combine(dir, "person.json");
            File.WriteAllText(person, "{\"name\":\"Bob\"}");
            Assert.True(wrapper.Enroll("101", new List<string> { ann }));
            // Subject 202 is enrolled from its picture and a JSON file of person details together.
            Assert.True(wrapper.Enroll("202", new List<string> { bob, person }));
            using (var probe = Image.FromFile(bob))
            {
                IFaceGalleryMatchList matches = wrapper.CompareImage(probe);
                Assert.Equal(2, matches.ResultCount);
                Assert.Equal(new[] { 202, 101 }, new[] { matches[0].DatabaseID, matches[1].DatabaseID });
                // Probing with Bob's own picture must rank subject 202 first, with a strictly
                // higher score than 101.
                Assert.True(matches[0].MatchScore > matches[1].MatchScore);
            }
            ProgenyWrapper.Token = "wrong";
            // With a wrong token, enrolment must report failure rather than throw.
            Assert.False(wrapper.Enroll("303", new List<string> { ann }));
        }

        [Fact]
        public void Gallery_EnrolsAndFinds_Through002Interfaces()
        {
            string settings = Path.Combine(dir, "faces.xml"), bob = Picture("bob.png", Color.Black, Color.Yellow);
            using (var loader = new ProgenyFaceGalleryLoader(settings))
            {
                IFaceGallery gallery = loader;
                foreach (var (name, file) in new[] { ("Ann", Picture("ann.png", Color.White, Color.Black)), ("Bob", bob) })
                {
                    // Each entry is built from face data taken from a file, given a name, then
                    // added to the gallery.
                    IFaceGalleryEntry entry = gallery.CreateEntry(gallery.ExtractFaceData(file));
                    entry.Name = name;
                    gallery.Add(entry);
                }
                IFaceGalleryMatchList matches = ((IFaceGalleryMultiFind)gallery).Find(gallery.ExtractFaceData(bob));
                // Bob was added second, and the match for his picture is expected to carry
                // database ID 1.
                Assert.Equal(1, matches[0].DatabaseID);
            }
            // A new loader opened on the same settings file must find both entries saved by the
            // first one.
            using (var reopened = new ProgenyFaceGalleryLoader(settings))
            {
                Assert.Equal(2, reopened.EntryCount);
                Assert.Equal("Bob", reopened[1].Name);
                Assert.Equal(1, reopened[1].DatabaseID);
                // The saved face data must still point at an image file that exists.
                Assert.True(File.Exists(((ProgenyFaceData)reopened[1][0]).ImageFile));
            }
        }
    }
}
