/*
 * Covers report helpers: MhtHelper's split of MHT text into sections, header lookup, content and
 * XML reading and image extraction; the list view text formatter; and the PDF converter's choice
 * of a free file name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Alravik.VisualCasino.BL;
using GalnoBex.Threading;
using Xunit;

namespace Alravik.Tests.BL
{
    public class ReportTests
    {
        [Fact]
        public void MhtHelperReadsHeadersXmlAndOnlyListedImageTypes()
        {
            string image;
            using (Bitmap bitmap = new Bitmap(2, 3))
            using (MemoryStream stream = new MemoryStream())
            {
                // The image part holds a real BMP in base64 so GetImageList can decode it.
                bitmap.Save(stream, ImageFormat.Bmp);
                image = Convert.ToBase64String(stream.ToArray());
            }
            StringBuilder mht = new StringBuilder(
                "MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"BOUND\"\r\n\r\n" +
                "--BOUND\r\nContent-Type: text/xml\r\n\r\n<Root><SIN Alert #>42</SIN Alert #></Root>\r\n" +
                "--BOUND\r\nContent-Type: image/bmp\r\nImageNumber: 1\r\nImageTitle: Front: left\r\n\r\n" + image + "\r\n" +
                "--BOUND\r\nContent-Type: image/png\r\nImageTitle: Skipped\r\n\r\n" + image + "\r\n--BOUND--\r\n");

            List<StringBuilder> sections = mht.ToSections();
            Assert.Equal(5, sections.Count);
            // Section 2 is the bmp part; the header value keeps the colon inside it.
            Assert.Equal("Front: left", MhtHelper.GetPropertyValue(sections[2], "ImageTitle"));
            // Header names match case-sensitively; a missing one gives an empty string.
            Assert.Equal("", MhtHelper.GetPropertyValue(sections[2], "imagetitle"));
            Assert.Equal(image, MhtHelper.GetContentSB(sections[2]).ToString());
            // The element name "SIN Alert #" is read as SINAlertNumber.
            Assert.Equal("42", MhtHelper.ToXml(sections).SelectSingleNode("//SINAlertNumber").InnerText);

            List<string> titles;
            // Only listed image types come back: the png part is skipped, and each image's Tag
            // holds its ImageNumber header.
            List<Image> images = sections.GetImageList(out titles);
            Assert.Equal(new[] { "Front: left" }, titles);
            Assert.Equal(new Size(2, 3), images[0].Size);
            Assert.Equal("1", images[0].Tag);
            // Text without a boundary gives no sections.
            Assert.Empty(new StringBuilder("no boundary here").ToSections());
        }

        [Fact]
        public void ListViewTextKeepsItsEndWhenNewlinesWiden()
        {
            // Each newline becomes two spaces.
            Assert.Equal("ab  cd", VisualCasinoToolkit.FormatListViewText("ab\ncd"));
        }

        [Fact]
        public void PdfNameBesideAnExistingFileStaysInItsFolder()
        {
            // The folder name has a dot and the file already exists; a cancelled run stops
            // before the conversion and returns the chosen name.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "reports." + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                File.WriteAllText(Path.Combine(folder, "daily.pdf"), "");
                ThreadReporter cancelled = new ThreadReporter(1) { CancelRequested = true };
                // The existing daily.pdf makes the converter choose daily (1).pdf in the same
                // folder.
                Assert.Equal(Path.Combine(folder, "daily (1).pdf"),
                    HtmlReporterEx.HtmlToPdfDepricated(Path.Combine(folder, "daily.pdf"), "<html></html>", false, false, cancelled));
            }
            finally
            {
                // The temporary folder is removed even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
