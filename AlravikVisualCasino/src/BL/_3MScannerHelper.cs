/*
 * Locates, installs and runs a scanner console executable as a hidden child process, and turns its
 * output lines into progress reports and a queue of scanned file names. EnsureInstalled looks for
 * the executable under the common or local application-data folder, asking DownloadRequest
 * handlers for a zip and checking drivers when told to install. Run and RunThreaded then start
 * RunWithReporter, which blocks while writing commands to the process's standard input. Output
 * lines naming a file are queued by AddFile and announced through DocumentAvailable on a new STA
 * thread, and consumers drain the queue with ExtractFiles. All state is static and shared by every
 * caller.
 */
using System;
using System.Collections.Generic;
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
    class _3MScannerHelper
    {
        /// <summary>
        /// Shared switch for every path property below: false picks CommonApplicationData and true
        /// picks LocalApplicationData. EnsureInstalled and Run's catch flip it, and Run's catch
        /// leaves it true for later calls.
        /// </summary>
        private static bool useLocalInsteadOfCommon = false;

        public static bool IsRunning
        {
            get { return isRunning; }
        }
        /// <summary>
        /// Set and cleared by RunWithReporter and cleared by ForceQuit; while it is true a new
        /// RunWithReporter returns at once without starting a process.
        /// </summary>
        private static bool isRunning = false;

        /// <summary>
        /// Polled on each 100 ms pass of the RunWithReporter loop; when true it is reset and "quit"
        /// is written to the process's standard input.
        /// </summary>
        public static bool QuitRequest { get; set; }
        /// <summary>
        /// Same one-shot handshake as QuitRequest, but writes "status"; any reply arrives through
        /// the normal output handler.
        /// </summary>
        public static bool StatusRequested { get; set; }

        /// <summary>
        /// Queue of scanned file names, filled by AddFile and drained by ExtractFiles; both lock
        /// this list because output handlers run on a different thread from the consumers.
        /// </summary>
        private static List<string> files = new List<string>();
        /// <summary>
        /// Names already handed out by ExtractFiles.
        /// </summary>
        private static List<string> filesToClean = new List<string>();
        /// <summary>
        /// Processes started by RunWithReporter, removed in its finally block; ForceQuit kills and
        /// clears them.
        /// </summary>
        public static List<Process> runningProcesses = new List<Process>();

        /// <summary>
        /// Kills the tracked processes, then any running process whose name equals the scanner
        /// executable's file name without extension, so an instance missing from the list is
        /// stopped too. Failures in that second pass are logged and skipped. Resetting isRunning
        /// lets the next Run start a process.
        /// </summary>
        public static void ForceQuit()
        {
            foreach (Process p in runningProcesses)
            {
                p.Kill();
            }
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeLocation)))
            {
                ApplicationLogs.AddLog("3M ForceQuit", p.ProcessName, LogLevel.Debug);
                try
                {
                    p.Kill();
                }
                catch (Exception ex)
                {
                    ApplicationLogs.AddLog("3M ForceQuit", ex.Message + " : " + ex.StackTrace, LogLevel.Debug);
                }
            }
            runningProcesses.Clear();
            isRunning = false;
        }

        /// <summary>
        /// Result slot of the DownloadRequest handshake: EnsureInstalled sets it to "" before
        /// raising the event and expects a handler to set it to a local zip path; if it is still
        /// empty, the install returns false.
        /// </summary>
        public static string ZipLocation { get; set; }
        private static event EventHandler downloadRequest;
        public static event EventHandler DownloadRequest
        {
            add { downloadRequest += value; }
            remove { downloadRequest -= value; }
        }
        /// <summary>
        /// Raises DownloadRequest synchronously on the calling thread with a null sender, so a
        /// handler must set ZipLocation before it returns.
        /// </summary>
        private static void DoDownloadRequest()
        {
            if (downloadRequest != null)
            {
                downloadRequest(null, EventArgs.Empty);
            }
        }
        

        private static event EventHandler documentAvailable;
        public static event EventHandler DocumentAvailable
        {
            add { documentAvailable += value; }
            remove { documentAvailable -= value; }
        }
        /// <summary>
        /// Raises DocumentAvailable on a fresh STA thread for each call, so the output-reading
        /// thread is not held up by handlers. When several lines arrive close together, handlers
        /// can run on several threads at once.
        /// </summary>
        private static void DoDocumentAvailable()
        {
            Thread doDocumentAvailable = new Thread(DoDocumentAvailableThreaded);
            doDocumentAvailable.SetApartmentState(ApartmentState.STA);
            doDocumentAvailable.Start();
        }
        /// <summary>
        /// Queues the given names as if the scanner had reported them, then raises
        /// DocumentAvailable once for the whole batch.
        /// </summary>
        public static void SimulateDocumentAvailable(List<string> fileNames)
        {
            foreach (string f in fileNames)
            {
                AddFile(f);
            }
            DoDocumentAvailable();
        }
        private static void DoDocumentAvailableThreaded(object obj)
        {
            if (documentAvailable != null)
            {
                documentAvailable(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Deletes every .zip in the MMM\Bin folder beside the executable, then empties
        /// filesToClean.
        /// </summary>
        public static void CleanFiles()
        {
            CleanFiles(Directory.GetFiles(zipFolderLocation, "*.zip"));
            filesToClean.Clear();
        }
        /// <summary>
        /// Deletes each path that exists. A failed delete is logged and the loop moves on, so the
        /// remaining files are still tried.
        /// </summary>
        public static void CleanFiles(string[] files)
        {
            foreach (string f in files)
            {
                try
                {
                    if (File.Exists(f) == true)
                    {
                        File.Delete(f);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLogs.AddLog("3MScannerHelper.CleanFiles()", ex.Message + ": " + ex.StackTrace, LogLevel.Debug);
                }
            }
        }
        public static void CleanFiles(List<string> files)
        {
            CleanFiles(files.ToArray());
        }

        /// <summary>
        /// Replaces the executable's file name in exeLocation with MMM\Bin\, giving a folder inside
        /// the install directory; like the other paths, it follows useLocalInsteadOfCommon.
        /// </summary>
        private static string zipFolderLocation
        {
            get { return exeLocation.Replace(Path.GetFileName(exeLocation), @"MMM\Bin\"); }
        }

        /// <summary>
        /// Driver setup program from the extracted zip, started by DriversInstalled(true) when no
        /// matching device is found.
        /// </summary>
        private static string driverInstallLocation
        {
            get
            {
                if (useLocalInsteadOfCommon == false)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Alravik\VisualCasino8\3MScanner\MMM\Drivers\3MPageReaderDriversSetup.EXE";
                }
                else
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Alravik\VisualCasino8\3MScanner\MMM\Drivers\3MPageReaderDriversSetup.EXE";
                }
            }
        }

        private static string exeLocation
        {
            //This program shoud already have the binaries... but they can go in 2 locations.
            get
            {
                if (useLocalInsteadOfCommon == false)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Alravik\VisualCasino8\3MScanner\3MConsoleScanner32.exe";
                }
                else
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Alravik\VisualCasino8\3MScanner\3MConsoleScanner32.exe";
                }
            }
        }
        /// <summary>
        /// Folder the downloaded zip is extracted into; exeLocation sits at its root.
        /// </summary>
        private static string destLocation
        {
            //This program shoud already have the binaries... but they can go in 2 locations.
            get
            {
                if (useLocalInsteadOfCommon == false)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Alravik\VisualCasino8\3MScanner\";
                }
                else
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Alravik\VisualCasino8\3MScanner\";
                }
            }
        }

        public static string ZipLocationWeb
        {
            get
            {
                return "https://downloads.example/Downloads/3MFiles/3MScanner.zip";
            }
        }

        public static string DotNet4WebLocation
        {
            get { return "https://downloads.example/Downloads/3MFiles/dotNetFx40_Full_x86_x64.exe"; }
        }

        public static string DotNetLocationOverrideDownload
        {
            get
            {
                if (useLocalInsteadOfCommon == false)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Alravik\VisualCasino8\dotNetFx40_Full_x86_x64.exe";
                }
                else
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Alravik\VisualCasino8\dotNetFx40_Full_x86_x64.exe";
                }
            }
        }

        public static string ZipLocationOverrideDownload
        {
            get
            {
                if (useLocalInsteadOfCommon == false)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Alravik\VisualCasino8\3MScanner.zip";
                }
                else
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\\\Alravik\\VisualCasino8\\3MScanner.zip";
                }
            }
        }

        /// <summary>
        /// Locks the queue because it is called both from output handlers on the process-reading
        /// thread and from SimulateDocumentAvailable.
        /// </summary>
        private static void AddFile(string fileName)
        {
            lock (files)
            {
                files.Add(fileName);
            }
        }
        /// <summary>
        /// Copies and empties the queue under one lock and records the names in filesToClean, so
        /// each reported name is returned by only one call; an empty queue yields an empty list.
        /// The local list shadows the static field, hence the class-qualified name.
        /// </summary>
        public static List<string> ExtractFiles()
        {
            List<string> files = new List<string>();
            lock (_3MScannerHelper.files)
            {
                files.AddRange(_3MScannerHelper.files);
                filesToClean.AddRange(_3MScannerHelper.files);

                _3MScannerHelper.files.Clear();
            }

            return files;
        }

        /// <summary>
        /// Starts Run on a new STA thread and returns at once; the ThreadReporter is passed as the
        /// thread's start argument.
        /// </summary>
        public static void RunThreaded(ThreadReporter threadReporter)
        {
            Thread run3MScanner = new Thread(Run);
            run3MScanner.SetApartmentState(ApartmentState.STA);
            run3MScanner.Start(threadReporter);
        }
        /// <summary>
        /// Thread-start overload: the cast throws InvalidCastException for any argument that is
        /// neither a ThreadReporter nor null.
        /// </summary>
        public static void Run(object threadReporter)
        {
            Run(((ThreadReporter)threadReporter));
        }
        /// <summary>
        /// Checks for cancellation, requires the executable to be present without downloading it,
        /// then runs the process to completion inside the blocking RunWithReporter constructor. On
        /// an exception at the common folder it switches to the local folder and tries again; a
        /// failure there is rethrown, wrapped with both paths.
        /// </summary>
        public static void Run(ThreadReporter threadReporter)
        {
            try
            {
                if (ThreadReporter.GetIsCancelled(threadReporter))
                {
                    return;
                }
                // With false, EnsureInstalled never downloads, and it skips the driver check when
                // the executable is found; a missing executable ends the run silently.
                if (EnsureInstalled(false) == false)
                {
                    return;
                }
                // The constructor does all the work and the object is not kept; output redirection
                // and handlers are set up inside it.
                new RunWithReporter(new Process()
                {
                    EnableRaisingEvents = true,
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = exeLocation,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                }, threadReporter);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("3MScannerHelper", ex.Message + ": " + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                // Second failure: the paths in use are put into the message so the error shows
                // which location was tried.
                if (useLocalInsteadOfCommon == true)
                {
                    throw new Exception("Error Running 3M:  exeLocation = " + exeLocation + ", destLocation = " + destLocation
                        + ": original message:" + ex.Message, ex);
                }
                else
                {
                    ApplicationLogs.AddLog("3MScannerHelper", "Going to try local instead of common", Microsoft.Extensions.Logging.LogLevel.Debug);
                    // The flag stays true afterwards, so later runs and path lookups use the local
                    // folder.
                    useLocalInsteadOfCommon = true;
                    Run(threadReporter);
                }
            }
        }

        /// <summary>
        /// Queries all Plug and Play devices through WMI and returns true at the first whose
        /// DeviceID, PNPDeviceID or Description contains the marker substring. Otherwise, when
        /// install is true, it runs the driver setup, waits for it to exit and checks once more
        /// with install false, so setup runs at most once per call.
        /// </summary>
        public static bool DriversInstalled(bool install)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity"))
            {
                using (ManagementObjectCollection devices = searcher.Get())
                {
                    foreach (ManagementBaseObject device in devices)
                    {
                        string deviceId = (string)device.GetPropertyValue("DeviceID");
                        string pnpDeviceId = (string)device.GetPropertyValue("PNPDeviceID");
                        string description = (string)device.GetPropertyValue("Description");
                        // A null property makes Contains throw; the empty catch then skips that
                        // device's remaining checks and moves to the next device.
                        try
                        {
                            if (deviceId.Contains("3M") || pnpDeviceId.Contains("3M") || description.Contains("3M"))
                            {
                                return true;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            if (install == true)
            {
                Process driverSetup = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = driverInstallLocation
                    }
                };
                driverSetup.Start();
                driverSetup.WaitForExit();
                return DriversInstalled(false);
            }
            return false;
        }

        /// <summary>
        /// Tries the common folder and then the local one, leaving the flag on whichever holds the
        /// executable. If neither does, it resets to common and creates the destination folder.
        /// With install true it then asks DownloadRequest handlers for a zip, extracts it and
        /// deletes it. The final result needs both the executable and the drivers, running driver
        /// setup if needed.
        /// </summary>
        public static bool EnsureInstalled(bool install)
        {
            if (File.Exists(exeLocation) == true)
            {
                // With install false this is true without checking drivers; with install true it
                // can launch driver setup.
                return (install == false) || DriversInstalled(install);
            }
            useLocalInsteadOfCommon = true;
            if (File.Exists(exeLocation) == true)
            {
                return (install == false) || DriversInstalled(install);
            }
            // Neither folder has the executable, so installing starts from the common location.
            useLocalInsteadOfCommon = false;
            try
            {
                if (Directory.Exists(destLocation) == false)
                {
                    // First tries to create the folder with full control for everyone; the plain
                    // CreateDirectory is the fallback if that left no folder.
                    PathHelper.CreateDirectoryEveryoneFullControl(destLocation);
                    if (!Directory.Exists(destLocation))
                    {
                        Directory.CreateDirectory(destLocation);
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("3MScannerHelper.EnsureInstall: UseLocal=" + useLocalInsteadOfCommon.ToString(), ex.Message + ": " + ex.StackTrace, LogLevel.Debug);
                // A failure at the common folder switches to local and repeats the whole check
                // there. The recursive result is not used, and this call carries on with the local
                // paths.
                if (useLocalInsteadOfCommon == false)
                {
                    useLocalInsteadOfCommon = true;
                    EnsureInstalled(install);
                }
            }
            if (install == true)
            {
                // Cleared first, so a handler that sets nothing is caught by the empty check
                // below.
                ZipLocation = "";
                DoDownloadRequest();
                if (string.IsNullOrEmpty(ZipLocation))
                {
                    return false;
                }
                using (ZipFile zip = new ZipFile(ZipLocation))
                {
                    // Existing files are overwritten, so extracting again replaces files left by
                    // an earlier extraction.
                    zip.ExtractAll(destLocation, ExtractExistingFileAction.OverwriteSilently);
                }
                // The downloaded zip is removed once it has been extracted.
                if (File.Exists(ZipLocation) == true)
                {
                    File.Delete(ZipLocation);
                }
            }
            // If the executable is still missing, the && short-circuits and driver setup is not
            // run.
            return File.Exists(exeLocation) && DriversInstalled(true);
        }

        /// <summary>
        /// Runs one scanner process to completion in its constructor, on the calling thread. It
        /// redirects all three standard streams, routes output and error lines to ProcessMessage,
        /// and polls every 100 ms to send commands and report a cycling progress value until the
        /// process exits.
        /// </summary>
        private class RunWithReporter
        {
            private ThreadReporter threadReporter;
            bool hasInput = false;
            public RunWithReporter(Process pdfProcess, ThreadReporter threadReporter)
            {
                // Only one process runs at a time: a concurrent call returns here, before the try,
                // so its finally block does not clear the flag owned by the running call.
                if (_3MScannerHelper.isRunning == true)
                {
                    return;
                }
                _3MScannerHelper.isRunning = true;

                try
                {
                    this.threadReporter = threadReporter;
                    pdfProcess.StartInfo.RedirectStandardOutput = true;
                    pdfProcess.StartInfo.RedirectStandardError = true;
                    pdfProcess.StartInfo.RedirectStandardInput = true;
                    // Both streams go to the same handler, so progress and file lines are
                    // recognised whichever stream they arrive on.
                    pdfProcess.OutputDataReceived += this.pdfProcess_ErrorDataReceived;
                    pdfProcess.ErrorDataReceived += this.pdfProcess_ErrorDataReceived;

                    ThreadReporter.DoReport(threadReporter, 0, 100, "Starting 3M Scanner...");

                    // Cancelling here still passes through finally, which resets isRunning; the
                    // process has not been started.
                    if (ThreadReporter.GetIsCancelled(threadReporter))
                    {
                        return;
                    }
                    // Added to the list before Start so that ForceQuit can find it.
                    _3MScannerHelper.runningProcesses.Add(pdfProcess);
                    pdfProcess.Start();
                    pdfProcess.BeginOutputReadLine();
                    pdfProcess.BeginErrorReadLine();

                    // Worked cycle: at index 0 "enable" is sent once and at index 1 "heartbeat" is
                    // sent. The counter then climbs to 100, is reset to 1 and sends "heartbeat"
                    // again, so heartbeats go out every 99 passes, about 9.9 seconds apart at 100
                    // ms each. The reported progress runs 0 to 99 the first time and 1 to 99 after
                    // that.
                    int index = 0;
                    while (pdfProcess.HasExited == false)
                    {
                        Thread.Sleep(100);
                        if (hasInput == true)
                        {
                            break;
                        }
                        if (index >= 100)
                        {
                            index = 1;
                        }
                        if (index == 0)
                        {
                            pdfProcess.StandardInput.WriteLine("enable");
                        }
                        else if (index == 1)
                        {
                            pdfProcess.StandardInput.WriteLine("heartbeat");
                        }
                        // The request flags are reset before writing, so each request is sent
                        // once.
                        if (_3MScannerHelper.QuitRequest == true)
                        {
                            _3MScannerHelper.QuitRequest = false;
                            pdfProcess.StandardInput.WriteLine("quit");
                        }
                        if (_3MScannerHelper.StatusRequested == true)
                        {
                            _3MScannerHelper.StatusRequested = false;
                            pdfProcess.StandardInput.WriteLine("status");
                        }
                        
                        ThreadReporter.DoReport(threadReporter, index++, 100, "Starting 3M Scanner...");
                    }
                    // The parameterless wait also lets the asynchronous output handlers finish
                    // before the process is untracked.
                    pdfProcess.WaitForExit();
                }
                catch (Exception ex)
                {
                    ApplicationLogs.AddLog("3MScannerHelper", ex.Message + " : " + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                }
                finally
                {
                    // Always untracks the process and releases the single-run flag, even after an
                    // exception or a cancel.
                    _3MScannerHelper.runningProcesses.Remove(pdfProcess);
                    _3MScannerHelper.isRunning = false;
                }
            }
            /// <summary>
            /// Handles one output line. A line containing File: queues the text after it and raises
            /// DocumentAvailable, and a line containing Scanning Started also raises it. Next, a
            /// line containing / or containing both " of " and Page is parsed as counter and total
            /// into a progress report; any other line stops here.
            /// </summary>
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

                //DocumentAvailable should really send a list of files, but doc avail can be sent more than once for the same doc
                if (data.Contains(@"File:") == true)
                {
                    string[] split = data.Split(new string[] { "File:" }, StringSplitOptions.None);
                    // split[1] is the text between the first File: and the next one, or up to the
                    // end of the line; a line ending in File: yields an empty string, which is
                    // still queued.
                    if (split.Length > 1)
                    {
                        AddFile(split[1]);
                    }
                    //Take the hint from the driver, not sure if documentAvailable could be sent more than once per file
                    DoDocumentAvailable();
                }
                else if (data.Contains("Scanning Started") == true)
                {
                    DoDocumentAvailable();
                }

                string cur = "";
                string mes = "";
                int startOffset = 0;
                int endOffset = 0;

                // The slash test runs first, so a line that contains both forms is parsed as slash
                // progress.
                if (data.Contains("/") == true)
                {
                    cur = "/";
                    // startOffset is added to the parsed total and endOffset to the parsed
                    // counter.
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
                    // Worked example for "Page 3 of 10": the last " of " starts at 6. Walking left
                    // from 5 collects "3", and walking right from 10 collects "10" until the end
                    // of the line. With both offsets at 6 this reports 9 of 16, while "Loading
                    // 2/5" reports 2 of 11.
                    tempi = data.LastIndexOf(cur);
                    tempm = tempi - 1;
                    idx = "";
                    // A separator at position 0, digits running back to the start of the line, a
                    // separator at the very end, or an empty digit run all throw. The catch turns
                    // any of these into a report of 0 of 10 carrying the exception message.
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
                        // Stops at the end of the line, so a total in the last characters does not
                        // index past it.
                        if (tempm >= data.Length)
                        {
                            break;
                        }
                    }

                    int indexAfterOffset = int.Parse(idx) + endOffset;
                    int maxAfterOffset = int.Parse(max) + startOffset;
                    ThreadReporter.DoReport(threadReporter, indexAfterOffset, maxAfterOffset, mes);
                }
                catch (Exception ex)
                {
                    ThreadReporter.DoReport(threadReporter, 0, 10, ex.Message);
                }

            }
            /// <summary>
            /// Shared handler for both redirected streams; e.Data is null when a stream closes, and
            /// ProcessMessage ignores that.
            /// </summary>
            private void pdfProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
            {
                ProcessMessage(e.Data);
            }
        }
    }
}
