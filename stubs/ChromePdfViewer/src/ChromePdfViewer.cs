// Plain stand-in for ChromePdfViewer (a WinForms control that renders PDF pages through a bundled
// PDF engine). It keeps only the members the suite calls: a viewer that hosts one renderer child
// once a document is set, and a renderer whose page images are blank white pages of the asked size.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ChromePdfViewer
{
    public class PdfDocument
    {
        public PdfDocument(string fileName) { }

        public PdfDocument(Stream stream) { }
    }

    public class PdfViewer : UserControl
    {
        private PdfDocument document;

        public PdfDocument Document
        {
            get { return document; }
            set
            {
                document = value;
                Controls.Clear();
                Controls.Add(new PdfRenderer { Dock = DockStyle.Fill });
            }
        }
    }

    public class PdfRenderer : Control
    {
        public static int _defaultWidth = 816;
        public static int _defaultHeight = 1056;

        public Image GetPageImage(int page, Size size)
        {
            var image = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(image))
                g.Clear(Color.White);
            return image;
        }
    }
}
