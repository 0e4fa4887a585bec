/*
 * Runs the reporting helpers against a small in-memory report. The HTML and Excel tests share the
 * Report class as their IHtmlList and IHtmlListTotals source and look for escaped cell text, the
 * hidden column and the totals in the output. The Excel test finds its workbook in the temp folder
 * by write time and reads it as a zip. The PDF test builds two files with PdfSharp, merges them
 * and reads page widths back to check page order.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using GalnoBex.HtmlList.Interfaces;
using GalnoBex.Pdf;
using GalnoBex.Reporting;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Alravik.Tests.GalnoBex
{
    public class ReportingTests
    {
        /// <summary>
        /// Rows of (name, amount, secret); the secret column is hidden.
        /// </summary>
        private class Report : IHtmlList, IHtmlListTotals
        {
            /// <summary>
            /// The values contain '&lt;', '&gt;' and '&amp;' so the tests can see that output is
            /// encoded; the third value of each row must never appear.
            /// </summary>
            private readonly string[][] rows = { new[] { "Alpha <b>", "10", "s1" }, new[] { "Beta & Co", "20", "s2" } };

            public List<HtmlColumn> GetColumns()
            {
                // The Secret column has width 0, and the HTML test expects its values to be left
                // out.
                return new List<HtmlColumn> { new HtmlColumn("Name", 200, 0, HorizontalAlignment.Left), new HtmlColumn("Amount", 80, 0, HorizontalAlignment.Right), new HtmlColumn("Secret", 0, 0, HorizontalAlignment.Left) };
            }

            public int GetRowCount() { return rows.Length; }
            public object GetRowObject(int rowIndex) { return rows[rowIndex]; }
            /// <summary>
            /// columnIndex indexes the row array directly, so the column order must match the array
            /// order.
            /// </summary>
            public string GetDisplay(object rowObject, int columnIndex) { return ((string[])rowObject)[columnIndex]; }
            public Dictionary<string, string> GetTotals() { return new Dictionary<string, string> { { "Total", "30" } }; }
        }

        [Fact]
        public void HtmlReportWritesTitlesEncodedRowsAndTotals()
        {
            StringWriter writer = new StringWriter();
            // The title contains angle brackets and is expected verbatim in the page, while cell
            // text is expected encoded.
            HtmlReportGenerator.GetHtml(writer, "Daily <Report>", "Sub", "", null, ImageFormat.Png, new Report(), "End of report", null);
            string html = writer.ToString();

            Assert.Contains("Daily <Report>", html);
            Assert.Contains(">Alpha &lt;b&gt;</td>", html);
            Assert.Contains(">Beta &amp; Co</td>", html);
            Assert.DoesNotContain("s1", html);
            Assert.Contains("Total", html);
            Assert.Contains("End of report", html);
            // No @TITLE or @CONTENT0 marker may remain, so the template placeholders are expected
            // to be replaced.
            Assert.DoesNotContain("@TITLE", html);
            Assert.DoesNotContain("@CONTENT0", html);
        }

        [Fact]
        public void ExcelReportWritesAWorkbook()
        {
            // The workbook is located by scanning the Alravik subfolder of the temp path for .xlsx
            // files written since start.
            string folder = Path.GetTempPath() + "Alravik\\";
            // Start is set one second back to allow for file timestamp resolution.
            DateTime start = DateTime.Now.AddSeconds(-1);
            try
            {
                // ToExcel is expected to return null.
                Assert.Null(new Report().ToExcel(false, "Title", "Sub", null, null));
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Written, then handed to the desktop to open: without a desktop handler the
                // opening fails (see README).
            }
            string xlsx = Directory.GetFiles(folder, "*.xlsx").Where(f => File.GetLastWriteTime(f) >= start).OrderBy(File.GetLastWriteTime).Last();
            using (ZipArchive zip = ZipFile.OpenRead(xlsx))
            {
                // An .xlsx file is a zip archive; the text of all entries under xl/ is joined so
                // values can be found whichever part stores them.
                string text = string.Concat(zip.Entries.Where(e => e.FullName.StartsWith("xl/")).Select(e => new StreamReader(e.Open()).ReadToEnd()));
                Assert.Contains("Alpha &lt;b&gt;", text);
                Assert.Contains("Beta &amp; Co", text);
                Assert.Contains("Title", text);
            }
            File.Delete(xlsx);
        }

        [Fact]
        public void PdfMergeAppendsPagesInOrder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pdf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var files = new List<string>();
                foreach (int pages in new[] { 1, 2 })
                {
                    using (PdfDocument doc = new PdfDocument())
                    {
                        for (int i = 0; i < pages; i++)
                            doc.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(100 * pages + i);
                        files.Add(Path.Combine(dir, pages + ".pdf"));
                        doc.Save(files.Last());
                    }
                }
                string merged = Path.Combine(dir, "merged.pdf");
                PdfSharpHelper.MergeFiles(merged, files);
                using (PdfDocument doc = PdfReader.Open(merged, PdfDocumentOpenMode.Import))
                {
                    Assert.Equal(3, doc.PageCount);
                    // Widths 100, 200, 201 mean the pages of 1.pdf come first, then those of
                    // 2.pdf, each file keeping its own page order.
                    Assert.Equal(new[] { 100.0, 200.0, 201.0 }, doc.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)));
                }
                // A missing input file must make MergeFiles throw.
                Assert.ThrowsAny<Exception>(() => PdfSharpHelper.MergeFiles(merged, new List<string> { Path.Combine(dir, "missing.pdf") }));
            }
            finally
            {
                // Removes the temp folder and its PDFs even when an assert fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
