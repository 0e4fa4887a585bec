/*
 * Produces report output as HTML text, HTML files, printed pages or PDF files. Each GetHtml
 * overload opens a control database connection, loads a PNG logo through ReportImage, and closes
 * the connection. It then hands the image bytes, titles, footer and report body to
 * HtmlReportGenerator. SaveHtml and PrintHtml first write that HTML to a file. The HtmlToPdf
 * overloads pick unused HTML and PDF paths with CreateFile and save the HTML. HtmlToPdfFiles then
 * converts it, optionally opens the PDF, deletes the HTML and purges day-old files from the shared
 * TempReports folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using GalnoBex.Reporting;
using GalnoBex.Utils;
using GalnoBex.Win32;
using IO = GalnoBex.IO.PathHelper;
using Alravik.VisualCasino.BL.Reporting;
using Renronia.Data;
using GalnoBex.Threading;

namespace Alravik.VisualCasino.BL;

public class HtmlReporterEx
{
    /// <summary>
    /// Shared by all callers. OpenPdf reads it right after raising PdfActionEvent, so a handler
    /// chooses Save, Print or Cancel by setting it. Until it is set it holds the enum's zero value,
    /// Save, and a value set earlier carries over into later calls.
    /// </summary>
    public static PdfAction pdfAction;
    private static string TempPath
    {
        get
        {
            // Folder under the machine-wide application data directory, used whenever CreateFile
            // gets a bare file name. The trailing backslash lets callers append a file name with
            // plain concatenation.
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Alravik\VisualCasino8\TempReports\";
        }
    }

    /// <summary>
    /// Loads the logo as PNG bytes, then renders one titled list report. The connection is disposed
    /// in the finally block before rendering starts. If the image lookup throws, the exception
    /// propagates after disposal and nothing is written to writer.
    /// </summary>
    public static void GetHtml(TextWriter writer, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtmlList htmlReport, ThreadReporter threadReporter)
    {
        byte[] imageData = new byte[] { };

        //Load static/database image
        var conn = Database2.ControlDbFactory.CreateConnection();
        try
        {
            imageData = ReportImage.GetImageBytes(conn, 120, ImageFormat.Png);
        }
        finally
        {
            Database2.ControlDbFactory.DisposeConnection(conn);
        }

        // The same PNG format given to GetImageBytes is passed alongside the bytes, so the
        // generator gets bytes and format that match.
        HtmlReportGenerator.GetHtml(writer, title0, title1, title2, imageData, ImageFormat.Png, htmlReport, footer, threadReporter);
    }

    /// <summary>
    /// Multi-section variant in which all sections share one logo image. The five lists go to
    /// HtmlReportGenerator unchanged, and their lengths are not compared here.
    /// </summary>
    public static void GetHtml(TextWriter writer, List<string> titles0, List<string> titles1, List<string> titles2, List<string> footers, List<GalnoBex.HtmlList.Interfaces.IHtmlList> htmlReports,
        ThreadReporter threadReporter)
    {
        byte[] imageData = new byte[] { };

        //Load static/database image
        var conn = Database2.ControlDbFactory.CreateConnection();
        try
        {
            imageData = ReportImage.GetImageBytes(conn, 120, ImageFormat.Png);
        }
        finally
        {
            Database2.ControlDbFactory.DisposeConnection(conn);
        }

        HtmlReportGenerator.GetHtml(writer, titles0, titles1, titles2, imageData, ImageFormat.Png, htmlReports, footers, threadReporter);
    }

    public static void GetHtml(TextWriter writer, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtml htmlReport, ThreadReporter threadReporter)
    {
        // Supplies null as defaultImage, so only the database image lookup is used.
        GetHtml(writer, title0, title1, title2, footer, htmlReport, null, threadReporter);
    }

    public static void GetHtml(TextWriter writer, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtml htmlReport, System.Drawing.Image defaultImage, ThreadReporter threadReporter)
    {
        byte[] imageData = new byte[] { };

        //Load static/database image
        var conn = Database2.ControlDbFactory.CreateConnection();
        try
        {
            // This is the only GetHtml path that hands a fallback image to GetImageBytes.
            imageData = ReportImage.GetImageBytes(conn, 120, ImageFormat.Png, defaultImage);
        }
        finally
        {
            Database2.ControlDbFactory.DisposeConnection(conn);
        }

        HtmlReportGenerator.GetHtml(writer, title0, title1, title2, imageData, ImageFormat.Png, htmlReport, footer, threadReporter);
    }

    public static void PrintHtml(Control parent, bool isLandscape, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtmlList htmlReport, ThreadReporter threadReporter)
    {
        // The HTML is written to a fresh temporary .html file first, because
        // HtmlReporter.PrintHtmlUrl prints from a file location rather than from a writer.
        string fileName = IO.GetTempFileName(".html", true);
        SaveHtml(fileName, title0, title1, title2, footer, htmlReport, threadReporter);

        var htmlReporter = new HtmlReporter();
        htmlReporter.PrintHtmlUrl(parent, fileName, isLandscape);
    }

    /// <summary>
    /// Same flow as the IHtmlList overload, for an IHtml report body.
    /// </summary>
    public static void PrintHtml(Control parent, bool isLandscape, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtml htmlReport, ThreadReporter threadReporter)
    {
        string fileName = IO.GetTempFileName(".html", true);
        SaveHtml(fileName, title0, title1, title2, footer, htmlReport, threadReporter);

        var htmlReporter = new HtmlReporter();
        htmlReporter.PrintHtmlUrl(parent, fileName, isLandscape);
    }

    public static void SaveHtml(string fileName, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtmlList htmlReport, ThreadReporter threadReporter)
    {
        // File.CreateText creates or overwrites fileName. Disposing the writer at the end of the
        // using block flushes and closes it, so the file is complete only once this method
        // returns.
        using (TextWriter writer = File.CreateText(fileName))
        {
            GetHtml(writer, title0, title1, title2, footer, htmlReport, threadReporter);
        }
    }

    /// <summary>
    /// Multi-section counterpart; every section ends up in the one HTML file.
    /// </summary>
    public static void SaveHtml(string fileName, List<string> titles0, List<string> titles1, List<string> titles2, List<string> footers, List<GalnoBex.HtmlList.Interfaces.IHtmlList> listReports, ThreadReporter threadReporter)
    {
        using (TextWriter writer = File.CreateText(fileName))
        {
            GetHtml(writer, titles0, titles1, titles2, footers, listReports, threadReporter);
        }
    }

    /// <summary>
    /// The only SaveHtml overload that forwards a fallback image to GetHtml.
    /// </summary>
    public static void SaveHtml(string fileName, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtml report, System.Drawing.Image defaultImage, ThreadReporter threadReporter)
    {
        using (TextWriter writer = File.CreateText(fileName))
        {
            GetHtml(writer, title0, title1, title2, footer, report, defaultImage, threadReporter);
        }
    }

    public static void SaveHtml(string fileName, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtml htmlReport, ThreadReporter threadReporter)
    {
        using (TextWriter writer = File.CreateText(fileName))
        {
            GetHtml(writer, title0, title1, title2, footer, htmlReport, threadReporter);
        }
    }

    /// <summary>
    /// Returns the PDF path actually used, which can differ from fileName. A bare name is placed in
    /// TempPath, and a " (n)" suffix is added when a file of that name already exists.
    /// </summary>
    public static string HtmlToPdf(string fileName, bool isLandscape, List<string> titles0, List<string> titles1, List<string> titles2, List<string> footers, List<GalnoBex.HtmlList.Interfaces.IHtmlList> listReports, bool openPDF, ThreadReporter threadReporter)
    {
        // Get the file names and path for the Html and Pdf file.
        string htmlFileName = "";
        string pdfFileName = "";
        // The out parameters come in HTML-first order, and pdfFileName lands in the parameter
        // CreateFile calls fullFileName.
        CreateFile(fileName, out htmlFileName, out pdfFileName);

        //Generate the html and save it to a file
        using (TextWriter writer = File.CreateText(htmlFileName))
        {
            // The writer must be closed by the using block before conversion, so the converter
            // reads a fully flushed file.
            GetHtml(writer, titles0, titles1, titles2, footers, listReports, threadReporter);
        }

        // Turn the html file into a pdf file.
        HtmlToPdfFiles(htmlFileName, pdfFileName, isLandscape, openPDF, threadReporter);

        return pdfFileName;
    }

    /// <summary>
    /// Chooses paths that do not exist yet. A bare name such as "report.pdf" maps to
    /// TempPath\report.pdf and TempPath\report.html. A name with a folder is made absolute via
    /// IO.GetFullPath, and the HTML goes beside it. If report.pdf exists the PDF becomes "report
    /// (1).pdf", then "report (2).pdf", each attempt built from the original name. The two paths
    /// are made unique separately, so their suffixes can differ.
    /// </summary>
    private static void CreateFile(string fileName, out string htmlFileName, out string fullFileName)
    {
        fullFileName = "";
        htmlFileName = "";

        // Get the correct path
        if (Path.GetFileName(fileName).Equals(fileName))
        {
            // No path give use our TempReports and create it if not there yet
            if (!Directory.Exists(TempPath))
            {
                IO.CreateDirectoryEveryoneFullControl(TempPath);
            }

            fullFileName = TempPath + fileName;
            htmlFileName = TempPath + Path.GetFileNameWithoutExtension(fileName) + ".html";
        }
        else
        {
            // Fully qualified path entered, use it.
            fullFileName = IO.GetFullPath(fileName);
            htmlFileName = Path.Combine(Path.GetDirectoryName(fullFileName), Path.GetFileNameWithoutExtension(fullFileName) + ".html");
        }

        // Check if the file exists and keep adding " (n)." untill we get a file name that does not already exists.
        int i = 1;
        string value = fullFileName;
        // Existence is checked only at selection time; nothing reserves the chosen name before the
        // file is written.
        while (File.Exists(value))
        {
            value = Path.Combine(Path.GetDirectoryName(fullFileName), Path.GetFileNameWithoutExtension(fullFileName) + " (" + i + ")" + Path.GetExtension(fullFileName));
            ++i;
        }

        fullFileName = value;

        i = 1;
        string value2 = htmlFileName;
        while (File.Exists(value2))
        {
            value2 = Path.Combine(Path.GetDirectoryName(htmlFileName), Path.GetFileNameWithoutExtension(htmlFileName) + " (" + i + ")" + Path.GetExtension(htmlFileName));
            ++i;
        }

        htmlFileName = value2;
    }

    /// <summary>
    /// Converts with wkhtmltopdfHelper.Run and opens the result when openPDF is set. The finally
    /// block deletes the HTML file and sweeps TempReports whether conversion succeeds or throws, so
    /// callers cannot use htmlFileName afterwards.
    /// </summary>
    public static void HtmlToPdfFiles(string htmlFileName, string fullFileName, bool isLandscape, bool openPDF, ThreadReporter threadReporter)
    {
        try
        {
            //Convert html to PDF
            wkhtmltopdfHelper.Run(htmlFileName, fullFileName, isLandscape, threadReporter);

            if (openPDF)
            {
                OpenPdf(fullFileName);
            }
        }
        finally
        {
            //Delete the the html file
            if (File.Exists(htmlFileName))
            {
                File.Delete(htmlFileName);
            }

            // The PDF just made survives this sweep, because only files last written more than a
            // day ago are removed.
            DeleteTempReports();
        }
    }

    /// <summary>
    /// Takes ready-made HTML text instead of a report object. The write happens inside the try, so
    /// a partly written HTML file is still deleted if writing or conversion fails.
    /// </summary>
    public static string HtmlToPdfDepricated(string fileName, string htmlToPrint, bool isLandscape, bool openPDF, ThreadReporter threadReporter)
    {
        // Get the file names and path for the Html and Pdf file.
        string fullFileName = "";
        string htmlFileName = "";
        CreateFile(fileName, out htmlFileName, out fullFileName);

        try
        {
            //Write the html code to the file
            File.WriteAllText(htmlFileName, htmlToPrint);

            //Convert html to PDF
            wkhtmltopdfHelper.Run(htmlFileName, fullFileName, isLandscape, threadReporter);

            if (openPDF)
            {
                OpenPdf(fullFileName);
            }
        }
        finally
        {
            //Delete the the html file
            if (File.Exists(htmlFileName))
            {
                File.Delete(htmlFileName);
            }

            DeleteTempReports();
        }

        return fullFileName;
    }

    /// <summary>
    /// Values a PdfActionEvent handler can store in pdfAction. OpenPdf takes no action for Cancel.
    /// </summary>
    public enum PdfAction
    {
        Save,
        Print,
        Cancel
    }

    private static event EventHandler pdfActionEvent;
    /// <summary>
    /// Public add and remove accessors wrap the private backing event, so only this class can raise
    /// it.
    /// </summary>
    public static event EventHandler PdfActionEvent
    {
        add
        {
            pdfActionEvent += value;
        }
        remove
        {
            pdfActionEvent -= value;
        }
    }

    /// <summary>
    /// Raised with a null sender and empty args. Handlers run synchronously before this returns, so
    /// any pdfAction they set is in place when OpenPdf checks it.
    /// </summary>
    static void DoPDFActionEvent()
    {
        if (pdfActionEvent != null)
        {
            pdfActionEvent(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Looks up the executable registered for .pdf. An empty result, or one containing "OpenWith",
    /// counts as no viewer. In that case the event is raised and pdfAction decides: save a copy
    /// through SaveFileDialog, send the file raw to a printer picked in PrintDialog, or do nothing.
    /// Otherwise the PDF is started through the shell.
    /// </summary>
    public static void OpenPdf(string fullFileName)
    {
        // Find the application that handles pdf
        string app = FileAssociation.FileExtentionInfo(FileAssociation.AssocStr.Executable, ".pdf");
        if (string.IsNullOrEmpty(app) || app.Contains("OpenWith"))
        {
            DoPDFActionEvent();

            if (pdfAction == PdfAction.Save)
            {
                using (var saveFileDialog = new SaveFileDialog())
                {
                    saveFileDialog.Filter = "PDF Files (*.pdf)|*.pdf";
                    saveFileDialog.DefaultExt = "pdf";

                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        // The true argument overwrites an existing target, and the source PDF
                        // stays where it was.
                        File.Copy(fullFileName, saveFileDialog.FileName, true);
                    }
                }
            }
            else if (pdfAction == PdfAction.Print)
            {
                var dialog = new PrintDialog();
                dialog.PrinterSettings = new System.Drawing.Printing.PrinterSettings();
                if (DialogResult.OK == dialog.ShowDialog())
                {
                    RawPrinterHelper.SendFileToPrinter(dialog.PrinterSettings.PrinterName, fullFileName);
                }
            }
        }
        else
        {
            //Open pdf in default program
            using (var process = new System.Diagnostics.Process())
            {
                process.StartInfo.FileName = fullFileName;
                // UseShellExecute lets Windows open the .pdf path with its associated program.
                // Disposing the Process object afterwards only releases the handle and leaves the
                // viewer running.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(fullFileName);

                process.Start();
            }
        }
    }

    /// <summary>
    /// Removes top-level files in TempPath that were last written more than 24 hours before now. A
    /// file that cannot be deleted is logged at Debug level and skipped, so the remaining files are
    /// still processed.
    /// </summary>
    private static void DeleteTempReports()
    {
        if (!Directory.Exists(TempPath))
        {
            return;
        }

        //Delete out temp index files greater than 1 day old.
        foreach (string fileName in Directory.GetFiles(TempPath))
        {
            FileInfo fileInfo = new FileInfo(fileName);
            if (fileInfo.LastWriteTime < DateTime.Now.AddDays(-1))
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    GalnoBex.Logging.ApplicationLogs.AddLog("HtmlReporterEx", "DeleteTempReports: failed to delete " + fileName + ": " + ex.Message + ": " + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                }
            }
        }
    }

    /// <summary>
    /// Progress helper that tolerates null. It sets progress, total and message on threadReporter
    /// before calling ReportProgress, so listeners see all three together. It does nothing when
    /// there is no reporter.
    /// </summary>
    static void DoReport(ThreadReporter threadReporter, int progress, int total, string display)
    {
        if (threadReporter != null)
        {
            threadReporter.CurrentProgress = progress;
            threadReporter.CurrentTotal = total;
            threadReporter.CurrentMessage = display;
            threadReporter.ReportProgress();
        }
    }

    /// <summary>
    /// Returns false when no reporter is given, so work started without one is never treated as
    /// cancelled.
    /// </summary>
    static bool IsCancelled(ThreadReporter threadReporter)
    {
        if (threadReporter != null)
        {
            return threadReporter.CancelRequested;
        }

        return false;
    }
    /// <summary>
    /// Single-list PDF flow: unique names from CreateFile, HTML written via SaveHtml, then
    /// conversion and cleanup in HtmlToPdfFiles. Returns the PDF path used.
    /// </summary>
    public static string HtmlToPdf(string fileName, bool isLandscape, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtmlList htmlReport, bool openPDF, ThreadReporter threadReporter)
    {
        string htmlFileName = "";
        string pdfFileName = "";
        CreateFile(fileName, out htmlFileName, out pdfFileName);

        // Save Html Report to local html file:
        SaveHtml(htmlFileName, title0, title1, title2, footer, htmlReport, threadReporter);

        //Convert html data into pdf
        HtmlToPdfFiles(htmlFileName, pdfFileName, isLandscape, openPDF, threadReporter);

        return pdfFileName;
    }

    public static string HtmlToPdf(string fileName, bool isLandscape, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtml htmlReport, bool openPDF, ThreadReporter threadReporter)
    {
        // Passes null as the fallback image.
        return HtmlToPdf(fileName, isLandscape, title0, title1, title2, footer, htmlReport, openPDF, null, threadReporter);
    }

    /// <summary>
    /// Same flow, with defaultImage reaching GetImageBytes through SaveHtml and GetHtml.
    /// </summary>
    public static string HtmlToPdf(string fileName, bool isLandscape, string title0, string title1, string title2, string footer, GalnoBex.HtmlList.Interfaces.IHtml htmlReport, bool openPDF, System.Drawing.Image defaultImage, ThreadReporter threadReporter)
    {
        string htmlFileName = "";
        string pdfFileName = "";
        CreateFile(fileName, out htmlFileName, out pdfFileName);

        // Save Html Report to local html file:
        SaveHtml(htmlFileName, title0, title1, title2, footer, htmlReport, defaultImage, threadReporter);

        HtmlToPdfFiles(htmlFileName, pdfFileName, isLandscape, openPDF, threadReporter);

        return pdfFileName;
    }
}
