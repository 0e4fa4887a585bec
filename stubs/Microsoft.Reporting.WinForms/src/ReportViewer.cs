// Stand-in for the ReportViewer WinForms control (Microsoft.Reporting.WinForms), which has no
// package usable here. Only the members Renronia calls: it keeps the report definition and data
// sources it is given, "renders" at once without drawing anything, and Render returns no bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    public enum DisplayMode { Normal, PrintLayout }

    public enum ZoomMode { FullPage, PageWidth, Percent }

    public class ReportDataSource
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class Warning
    {
        public string Message { get; set; }
    }

    public class RenderingCompleteEventArgs : EventArgs
    {
    }

    public delegate void RenderingCompleteEventHandler(object sender, RenderingCompleteEventArgs e);

    public class LocalReport
    {
        public string ReportEmbeddedResource { get; set; }
        public IList<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();
        public byte[] ReportDefinition { get; private set; }

        public void LoadReportDefinition(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            ReportDefinition = copy.ToArray();
        }

        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            // Any format but PDF is reported as Excel and deviceInfo is ignored, whereas the real
            // LocalReport gives Word, image and its other formats their own MIME type and
            // extension.
            mimeType = format == "PDF" ? "application/pdf" : "application/vnd.ms-excel";
            encoding = null;
            fileNameExtension = format == "PDF" ? "pdf" : "xls";
            streams = new string[0];
            warnings = new Warning[0];
            return new byte[0];
        }
    }

    public class ReportViewer : Control
    {
        public LocalReport LocalReport { get; private set; } = new LocalReport();
        public ZoomMode ZoomMode { get; set; }
        public DisplayMode DisplayMode { get; private set; }

        public event RenderingCompleteEventHandler RenderingComplete;

        public void RefreshReport()
        {
            RenderingComplete?.Invoke(this, new RenderingCompleteEventArgs());
        }

        public void Reset()
        {
            LocalReport = new LocalReport();
        }

        public void SetDisplayMode(DisplayMode mode)
        {
            DisplayMode = mode;
        }

        public void CancelRendering(int millisecondsTimeout)
        {
        }
    }
}
