/*
 * Shows HTML in a print preview by passing it, as markup or as a file name, to HtmlPrint while
 * useIE is true; with useIE false both print methods throw. The class also holds state for cutting
 * a rendered bitmap into pages. ResetProperties clears reportImage, pageLocation and pageCount,
 * and AdjustHeight reads the bitmap and pageLocation to find a row where a page can break cleanly.
 * PrintTestHtml previews the sample markup from HtmlReportGenerator in landscape.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Logging;
using GalnoBex.Reporting;
using Microsoft.Extensions.Logging;

namespace Alravik.VisualCasino.BL.Reporting
{
    public class HtmlReporter
    {
        /// <summary>
        /// When true, PrintHtml and PrintHtmlUrl delegate to HtmlPrint; when false, both throw.
        /// </summary>
        bool useIE = true; //Default
        int pageCount = 0;
        Panel panelHtml = new Panel();
        int pageTotal;
        /// <summary>
        /// Pixel offset of the current page top within reportImage. AdjustHeight adds it to the
        /// candidate height, and ResetProperties sets it back to 0.
        /// </summary>
        int pageLocation;
        bool calcPageTotal = true;

        /// <summary>
        /// Rendered report being paged. AdjustHeight reads its pixels and needs it to be non-null
        /// whenever the height passed in is positive.
        /// </summary>
        Bitmap reportImage;

        public HtmlReporter()
        {
        }

        private void doc_PrintPage(System.Object sender, PrintPageEventArgs e)
        {
        }

        /// <summary>
        /// The bitmap is disposed before the reference is dropped, so its GDI memory is freed at
        /// once. pageTotal and calcPageTotal are left as they are.
        /// </summary>
        private void ResetProperties()
        {
            if (reportImage != null)
            {
                reportImage.Dispose();
                reportImage = null;
            }
            pageCount = 0;
            pageLocation = 0;
        }

        /// <summary>
        /// Starting with the middle going up adjust the height till all pixels on the same row are the same
        /// </summary>
        private int AdjustHeight(int currentHeight)
        {
            // A height of zero or less means no clean row was found above the start, so 0 is
            // returned and the recursion stops.
            if (currentHeight <= 0)
                return 0;

            int testHeight = currentHeight + pageLocation;
            // A break at or below the bottom of the image needs no pixel check, so the height is
            // kept.
            if (testHeight >= reportImage.Height)
            {
                return currentHeight;
            }

            // The leftmost pixel of the row sets the reference color, and the row is a clean break
            // only if every pixel to its right matches it.
            Color colorTest = reportImage.GetPixel(0, testHeight);
            for (int testWidth = 1; testWidth < reportImage.Width; testWidth++)
            {
                if (reportImage.GetPixel(testWidth, testHeight) != colorTest)
                {
                    // Moves up one row per call, so the recursion depth equals the number of rows
                    // tried. Example: with pageLocation 1000 and height 500, if rows 1500 to 1498
                    // cross text and row 1497 is uniform, the result is 497.
                    return AdjustHeight(currentHeight - 1);
                }
            }
            return currentHeight;
        }

        /// <summary>
        /// Opens a preview of the given markup, passing the orientation on to HtmlPrint unchanged.
        /// </summary>
        public void PrintHtml(Control parent, string html, bool isLandscape)
        {
            if (useIE)
            {
                HtmlPrint.PrintPreview(parent, html, isLandscape);
            }
            else
            {
                throw new Exception("HtmlReporter no longer uses HtmlRenderer");
            }

        }

        /// <summary>
        /// Same as PrintHtml, but HtmlPrint loads the markup from the named file.
        /// </summary>
        public void PrintHtmlUrl(Control parent, string htmlFileName, bool isLandscape)
        {
            if (useIE)
            {
                HtmlPrint.PrintPreviewUrl(parent, htmlFileName, isLandscape);
            }
            else
            {
                throw new Exception("HtmlReporter no longer uses HtmlRenderer");
            }

        }

        public void PrintTestHtml(Control parent)
        {
            string html = @"<p><h1>1 Hello World</h1>1 This is html rendered text 2 This is html rendered text 3 This is html rendered text 4 This is html rendered text 5 This is html rendered text 6 This is html rendered text 7 This is html rendered text 8 This is html rendered text 9 This is html rendered text 10 This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text This is html rendered text </p>
<p><h1>2 Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>3Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>4Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>5Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>6Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>7Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>8Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>9Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>0Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>1Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>2Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>3Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>4Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>5Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>6Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>7Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>8Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
<p><h1>9Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p><p><h1>Hello World</h1>This is html rendered text</p>
";
            // The markup shown is the one returned by HtmlReportGenerator.GetTestHtml, previewed
            // in landscape.
            html = HtmlReportGenerator.GetTestHtml();
            PrintHtml(parent, html, true);
        }
    }
}
