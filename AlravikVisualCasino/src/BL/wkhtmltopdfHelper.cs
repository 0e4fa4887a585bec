/*
 * Converts an HTML file to PDF by running wkhtmltopdf as a hidden child process, extracting the
 * executable from a bundled zip when it is missing. Run builds the command line from
 * wkhtmltopdfOptions, EnsureInstalled prepares the folder, and RunWithReporter blocks the caller
 * until the process exits, turning output lines into progress reports. A static flag switches
 * every path between the common and local application-data folders; the first failure switches to
 * local and retries, and the flag then stays set.
 */
using System;
using System.Diagnostics;
using Alravik.VisualCasino.BL;
using System.IO;
using GalnoBex.IO;
using Ionic.Zip;
using System.Threading;
using GalnoBex.Logging;
using System.Management;
using System.Security.Principal;
using GalnoBex.Threading;
using Microsoft.Extensions.Logging;

namespace Alravik.VisualCasino.BL
{
    class wkhtmltopdfHelper
    {
        /// <summary>
        /// Read by exeLocation and destLocation; set true by Run's catch and not reset anywhere in
        /// this class.
        /// </summary>
        private static bool useLocalInsteadOfCommon = false;

        /// <summary>
        /// Bundled archive, resolved by PathHelper from a relative name; it is the same for both
        /// folder choices.
        /// </summary>
        private static string zipLocation
        {
            get { return PathHelper.GetFullPath(@"wkhtmltopdf\wkhtmltopdf.zip"); }
        }

        private static string exeLocation
        {
            //This program shoud already have the binaries... but they can go in 2 locations.
            get
            {
                if (useLocalInsteadOfCommon == false)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Alravik\VisualCasino8\wkhtmltopdf\wkhtmltopdf.exe";
                }
                else
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Alravik\VisualCasino8\wkhtmltopdf\wkhtmltopdf.exe";
                }
            }
        }
        private static string destLocation
        {
            //This program shoud already have the binaries... but they can go in 2 locations.
            get
            {
                if (useLocalInsteadOfCommon == false)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Alravik\VisualCasino8\wkhtmltopdf\";
                }
                else
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Alravik\VisualCasino8\wkhtmltopdf\";
                }
            }
        }

        /// <summary>
        /// Convenience overload that keeps the option defaults: page numbers on, date and time off.
        /// </summary>
        public static void Run(string htmlLocation, string pdfLocation, bool isLandscape, ThreadReporter threadReporter)
        {
            Run(new wkhtmltopdfOptions(htmlLocation, pdfLocation, isLandscape), threadReporter);
        }
        /// <summary>
        /// Blocks until the conversion finishes. Any exception at the common folder, from
        /// installing or from the process, switches to the local folder and runs once more; a
        /// second failure is rethrown with the three paths in its message.
        /// </summary>
        public static void Run(wkhtmltopdfOptions options, ThreadReporter threadReporter)
        {
            try
            {
                if (ThreadReporter.GetIsCancelled(threadReporter))
                {
                    return;
                }
                EnsureInstalled();
                new RunWithReporter(new Process()
                {
                    EnableRaisingEvents = true,
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = exeLocation,
                        Arguments = options.GetArguments(),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                }, threadReporter);
            }
            catch (Exception ex)
            {
                if (useLocalInsteadOfCommon == true)
                {
                    throw new Exception("Error Generating wkhtmltopdf:  zipLocation = " + zipLocation + ", exeLocation = " + exeLocation + ", destLocation = " + destLocation
                        + ": original message:" + ex.Message, ex);
                }
                else
                {
                    useLocalInsteadOfCommon = true;
                    Run(options, threadReporter);
                }
            }
        }
        /// <summary>
        /// Acts only when the executable is missing: it creates the folder, with a plain
        /// CreateDirectory as fallback, and extracts the whole bundled zip over it. A missing or
        /// unreadable zip throws, which Run treats as a reason to try the local folder.
        /// </summary>
        public static void EnsureInstalled()
        {
            if (File.Exists(exeLocation) == false)
            {
                if (Directory.Exists(destLocation) == false)
                {
                    PathHelper.CreateDirectoryEveryoneFullControl(destLocation);
                    if (!Directory.Exists(destLocation))
                    {
                        Directory.CreateDirectory(destLocation);
                    }
                }
                using (ZipFile zip = new ZipFile(zipLocation))
                {
                    zip.ExtractAll(destLocation, ExtractExistingFileAction.OverwriteSilently);
                }
            }
        }
        /// <summary>
        /// Runs the converter in its constructor on the calling thread; unlike the scanner version,
        /// it keeps no single-run flag and writes nothing to standard input.
        /// </summary>
        private class RunWithReporter
        {
            private ThreadReporter threadReporter;
            bool hasInput = false;
            public RunWithReporter(Process pdfProcess, ThreadReporter threadReporter)
            {
                this.threadReporter = threadReporter;
                pdfProcess.StartInfo.RedirectStandardOutput = true;
                pdfProcess.StartInfo.RedirectStandardError = true;
                pdfProcess.OutputDataReceived += this.pdfProcess_ErrorDataReceived;
                pdfProcess.ErrorDataReceived += this.pdfProcess_ErrorDataReceived;

                ThreadReporter.DoReport(threadReporter, 0, 100, "Starting PDF Generation...");

                // Cancelling here returns before the process is started.
                if (ThreadReporter.GetIsCancelled(threadReporter))
                {
                    return;
                }
                pdfProcess.Start();
                pdfProcess.BeginOutputReadLine();
                pdfProcess.BeginErrorReadLine();

                // Until the first output line arrives, a placeholder progress value cycles from 0
                // to 99, once every 100 ms. After that, progress comes only from ProcessMessage
                // while WaitForExit blocks.
                int index = 0;
                while (pdfProcess.HasExited == false)
                {
                    if (hasInput == true)
                    {
                        break;
                    }
                    if (index >= 100)
                    {
                        index = 0;
                    }
                    ThreadReporter.DoReport(threadReporter, index++, 100, "Starting PDF Generation...");
                    Thread.Sleep(100);
                }
                // The parameterless wait also waits for asynchronous output handling to finish.
                pdfProcess.WaitForExit();
            }
            private void ProcessMessage(string data)
            {
                if (threadReporter == null)
                {
                    return;
                }
                if (data == null)
                {
                    return;
                }

                // Set for any non-null line, recognised or not, which ends the placeholder loop;
                // with a null reporter it is never set and the loop runs until the process exits.
                hasInput = true;
                string cur = "";
                string mes = "";
                int startOffset = 0;
                int endOffset = 0;

                // Same parsing as in the scanner helper: "Page 3 of 10" reports 9 of 16, "Loading
                // 2/5" reports 2 of 11, and parse failures report 0 of 10 with the exception
                // message.
                if (data.Contains("/") == true)
                {
                    cur = "/";
                    startOffset = 6;
                    endOffset = 0;
                    mes = "Preparing Document";
                }
                else if ((data.Contains(" of ") == true) && data.Contains("Page"))
                {
                    cur = " of ";
                    startOffset = 6;
                    endOffset = 6;
                    mes = "Preparing Pages";
                }
                else
                {
                    return;
                }
                string idx = "";
                string max = "";
                int tempi = 0;
                int tempm = 0;
                try
                {
                    tempi = data.LastIndexOf(cur);
                    tempm = tempi - 1;
                    idx = "";
                    while (char.IsNumber(data[tempm]))
                    {
                        idx = data[tempm] + idx;
                        tempm--;
                    }

                    max = "";
                    tempm = tempi + cur.Length;
                    while (char.IsNumber(data[tempm]))
                    {
                        max = max + data[tempm];
                        tempm++;
                        if (tempm >= data.Length)
                        {
                            break;
                        }
                    }

                    // startOffset is added to the total and endOffset to the counter.
                    int indexAfterOffset = int.Parse(idx) + endOffset;
                    int maxAfterOffset = int.Parse(max) + startOffset;
                    ThreadReporter.DoReport(threadReporter, indexAfterOffset, maxAfterOffset, mes);
                }
                catch (Exception ex)
                {
                    ThreadReporter.DoReport(threadReporter, 0, 10, ex.Message);
                }

            }
            private void pdfProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
            {
                ProcessMessage(e.Data);
            }
        }
    }
}
