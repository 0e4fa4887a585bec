/*
 * Loads a PDF from a file path or a stream into a ChromePdfViewer PdfViewer and renders pages to
 * images through the viewer's first child control, cast to PdfRenderer. GetPageImage renders a
 * page with GetRawPageImage, then passes it to TrimBitmap, which crops away the fully transparent
 * margin. The helper creates the viewer in a field initializer and owns it, and Dispose releases
 * it.
 */
#region

using System;
using System.Drawing.Imaging;
using System.IO;
using ChromePdfViewer;
using Size = System.Drawing.Size;
using ComboBox = System.Windows.Forms.ComboBox;

#endregion

namespace Alravik.VisualCasino.BL
{
    internal class PdfHelper : IDisposable
    {
        public PdfHelper(string pdfFile)
        {
            this.viewer.Document = new PdfDocument(pdfFile);
            // The renderer is the viewer's first child control once the document is set; the cast
            // throws InvalidCastException if that control is not a PdfRenderer.
            this.render = (PdfRenderer) this.viewer.Controls[0];
        }

        public PdfHelper(Stream pdfStream)
        {
            this.viewer.Document = new PdfDocument(pdfStream);
            this.render = (PdfRenderer) this.viewer.Controls[0];
        }


        public System.Drawing.Image GetPageImage(int pageIndex)
        {
            // The raw render is disposed when the block exits; TrimBitmap copies it into a new
            // Bitmap first, so the returned image stays valid. The result is null when the page
            // has no non-transparent pixel, and callers must handle that.
            using (System.Drawing.Image image = GetRawPageImage(pageIndex))
            {
                return TrimBitmap(image);
            }
        }

        /// <summary>
        /// Renders the page as a raw image
        /// </summary>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        public System.Drawing.Image GetRawPageImage(int pageIndex)
        {
            // Pages render at PdfRenderer's default width and height, so the raw image size does
            // not follow the page size.
            return this.render.GetPageImage(pageIndex, new Size(PdfRenderer._defaultWidth, PdfRenderer._defaultHeight));
        }

        /// <summary>
        /// Trims one-colored border around bitmap
        /// </summary>
        /// <returns></returns>
        public static System.Drawing.Bitmap TrimBitmap(System.Drawing.Image sourceImage)
        {
            // The source image is copied so its pixels can be locked and read in a known format,
            // and the cropped area is drawn from this copy.
            using (System.Drawing.Bitmap source = new System.Drawing.Bitmap(sourceImage))
            {
                System.Drawing.Rectangle newRectangle;
                newRectangle = new System.Drawing.Rectangle();

                System.Drawing.Imaging.BitmapData data_ = null;
                try
                {
                    // Locking as Format32bppArgb gives four bytes per pixel with alpha as the
                    // fourth byte, which is why the scans read offset 4*x + 3.
                    data_ = source.LockBits(
                        new System.Drawing.Rectangle(0, 0, source.Width, source.Height),
                        System.Drawing.Imaging.ImageLockMode.ReadOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    // Stride can exceed Width*4 because of row padding, so the buffer is
                    // Height*Stride bytes. For example, x=10, y=2 and Stride 4000 give the pixel
                    // at byte 8040 and its alpha at 8043.
                    byte[] data = new byte[data_.Height * data_.Stride];
                    System.Runtime.InteropServices.Marshal.Copy(data_.Scan0, data, 0, data.Length);

                    int xMin = int.MaxValue,
                        xMax = int.MinValue,
                        yMin = int.MaxValue,
                        yMax = int.MinValue;

                    bool foundPixel = false;

                    // Find xMin
                    for (int x = 0; x < data_.Width; x++)
                    {
                        bool stop = false;
                        for (int y = 0; y < data_.Height; y++)
                        {
                            // Only fully transparent pixels count as background; any nonzero
                            // alpha, opaque white included, counts as content.
                            if (data[y * data_.Stride + 4 * x + 3] != 0)
                            {
                                xMin = x;
                                stop = true;
                                foundPixel = true;
                                break;
                            }
                        }
                        if (stop)
                            break;
                    }


                    if (!foundPixel)
                    {
                        // No column held content, so the whole image is transparent. The finally
                        // block still unlocks the bits before null is returned.
                        return null;
                    }

                    // Image is empty...

                    // Find yMin
                    for (int y = 0; y < data_.Height; y++)
                    {
                        bool stop = false;
                        // The scan starts at xMin because no column to its left holds content; the
                        // first row that has a hit becomes yMin.
                        for (int x = xMin; x < data_.Width; x++)
                        {
                            if (data[y * data_.Stride + 4 * x + 3] != 0)
                            {
                                yMin = y;
                                stop = true;
                                break;
                            }
                        }
                        if (stop)
                            break;
                    }

                    // Find xMax
                    for (int x = data_.Width - 1; x >= xMin; x--)
                    {
                        bool stop = false;
                        // The content pixel found in column xMin lies at or below yMin, so this
                        // right-to-left scan always sets xMax to at least xMin, and the yMax scan
                        // below likewise always finds a row.
                        for (int y = yMin; y < data_.Height; y++)
                        {
                            if (data[y * data_.Stride + 4 * x + 3] != 0)
                            {
                                xMax = x;
                                stop = true;
                                break;
                            }
                        }
                        if (stop)
                            break;
                    }

                    // Find yMax
                    for (int y = data_.Height - 1; y >= yMin; y--)
                    {
                        bool stop = false;
                        for (int x = xMin; x <= xMax; x++)
                        {
                            if (data[y * data_.Stride + 4 * x + 3] != 0)
                            {
                                yMax = y;
                                stop = true;
                                break;
                            }
                        }
                        if (stop)
                            break;
                    }

                    // FromLTRB treats right and bottom as exclusive, hence the +1. For example,
                    // content in columns 5 to 14 gives left 5, right 15 and width 10.
                    newRectangle = System.Drawing.Rectangle.FromLTRB(xMin, yMin, xMax + 1, yMax + 1);
                }
                finally
                {
                    // Unlocking in finally also covers the null return and any exception thrown
                    // while scanning.
                    if (data_ != null)
                        source.UnlockBits(data_);
                }

                System.Drawing.Bitmap dest = new System.Drawing.Bitmap(newRectangle.Width, newRectangle.Height);
                System.Drawing.Rectangle destRect = new System.Drawing.Rectangle(0, 0, newRectangle.Width, newRectangle.Height);
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(dest))
                {
                    // Copies the cropped region at 1:1 pixel scale to the top-left of dest; the
                    // caller owns the returned bitmap.
                    graphics.DrawImage(source, destRect, newRectangle, System.Drawing.GraphicsUnit.Pixel);
                }
                return dest;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
        }

        #endregion

        #region Private fields

        private ChromePdfViewer.PdfRenderer render;
        /// <summary>
        /// The render field points at a child control of this viewer, so disposing the viewer is
        /// the only cleanup done.
        /// </summary>
        private ChromePdfViewer.PdfViewer viewer = new ChromePdfViewer.PdfViewer();

        #endregion

        #region Protected methods

        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes calls after the first do nothing.
            if (!this._disposed)
            {
                if (disposing)
                {
                    this.viewer.Dispose();
                }
                this._disposed = true;
            }
        }

        #endregion

        #region Private fields

        private bool _disposed;

        #endregion
    }
}
