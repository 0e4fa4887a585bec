/*
 * Sends the application's finished JSON log files to a log upload service on a timer. Each run
 * zips every matching .log file not written to in the last day and posts the archive with the
 * licensed customer ID and name. It then reads the XML reply and, on success, renames the sent
 * files to .loguploaded so later runs skip them. uploadLock keeps timer runs and direct calls from
 * overlapping, and requestCancel, set by StopUploadTimer, is checked between stages so a stop ends
 * the current run early.
 */
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.BL.Licensing;
using Alravik.VisualCasino.Setup;
using GalnoBex.Logging;
using Ionic.Zip;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace Alravik.VisualCasino.Uploader
{
    public class LogUploader
    {
        public static bool IsTesting = false;

        public static int FirstRun = 60000;
        public static int NextRun = 7200000;// 2 hours
        private static Timer timer;
        static bool requestCancel = false;

        public static object uploadLock = new Object();

        public static void StartUploadTimer()
        {
            // The first upload runs FirstRun ms (one minute) after start, then every NextRun ms.
            timer = new Timer(UploadJsonLogsThread, null, FirstRun, NextRun);
            requestCancel = false;
        }

        static void UploadJsonLogsThread(object stateInfo)
        {
            UploadJsonLogs();
        }

        private static void DoCancel()
        {
            ApplicationLogs.AddLog("LogUploader", "Cancelled", LogLevel.Debug);
            // Resetting the flag makes a stop request end only the run that sees it.
            requestCancel = false;
        }

        public static bool UploadJsonLogs()
        {
            lock (uploadLock)
            {
                ApplicationLogs.AddLog("LogUploader", "Start", LogLevel.Debug);
                try
                {
                    bool hasLogs = false;
                    var filesToUpdate = new List<string>();
                    string resultXml = "";

                    if (requestCancel)
                    {
                        DoCancel();
                        return false;
                    }

                    using (var zipFile = new ZipFile())
                    {

                        // On Windows, a three-letter extension in a search pattern also matches
                        // longer extensions, so this pattern picks up .loguploaded files too; the
                        // extension check below drops them.
                        var files = Directory.GetFiles(JsonLogger.logFolder, "*json*.log");
                        foreach (var file in files)
                        {
                            if (requestCancel)
                            {
                                DoCancel();
                                return false;
                            }
                            if (!string.Equals(Path.GetExtension(file), ".log", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            var fileInfo = new FileInfo(file);
                            // if the file has not been updated in the last day, or we are testing
                            if (fileInfo.LastWriteTime < DateTime.Now.AddDays(-1) || IsTesting)
                            {
                                // Entries are stored at the archive root, without their folder
                                // path.
                                zipFile.AddFile(file, "");
                                filesToUpdate.Add(file);
                                hasLogs = true;
                            }
                        }

                        if (!hasLogs)
                        {
                            ApplicationLogs.AddLog("LogUploader", "No files to send", LogLevel.Debug);
                            // A run with nothing to send still counts as success.
                            return true;
                        }

                        if (requestCancel)
                        {
                            DoCancel();
                            return false;
                        }

                        var customerId = VisualCasinoLicensing.VisualCasinoLicense.CustomerId;
                        var customerIdEscaped = System.Uri.EscapeDataString(customerId.ToString());

                        var customerNameEscaped = System.Uri.EscapeDataString(VisualCasinoLicensing.VisualCasinoLicense.CustomerName);

                        // Both query values are escaped so characters such as & or spaces in the
                        // customer name cannot break the URL.
                        string url = VC6Download.DefaultLogUploadUrl + "?CustomerID=" + customerIdEscaped +
                            "&CustomerName=" + customerNameEscaped;
                        ApplicationLogs.AddLog("LogUploader", "Sending Log to: " + url, LogLevel.Debug);

                        using (var memoryStream = new MemoryStream())
                        {
                            // The whole archive is built in memory and sent as the request body;
                            // WebRequestHelper rewinds the stream before reading it.
                            zipFile.Save(memoryStream);
                            resultXml = WebRequestHelper.Send(url, memoryStream);
                        }

                        if (requestCancel)
                        {
                            DoCancel();
                            return false;
                        }

                        var xmlDoc = new System.Xml.XmlDocument();
                        xmlDoc.LoadXml(resultXml);

                        XmlNode successMessage = xmlDoc.SelectSingleNode("//success");
                        // A reply without a success element is treated as failure. The error
                        // element and its details must exist, otherwise the resulting exception is
                        // logged by the outer catch; the stack trace is optional.
                        if (successMessage == null)
                        {
                            string errorDetails = "";
                            XmlNode errorNode = xmlDoc.SelectSingleNode("//error");
                            errorDetails = errorNode.SelectSingleNode("//details").InnerText + "\r\n" +
                                errorNode.SelectSingleNode("//stackTrace")?.InnerText;
                            ApplicationLogs.AddLog("LogUploader", errorDetails, LogLevel.Debug);

                            return false;
                        }

                        foreach (var file in filesToUpdate)
                        {
                            try
                            {
                                // Files keep their folder and base name and only the extension
                                // changes, so app-json-1.log becomes app-json-1.loguploaded.
                                File.Move(file, Path.GetDirectoryName(file) + "\\" + Path.GetFileNameWithoutExtension(file) + ".loguploaded");
                            }
                            catch (Exception )
                            {
                                // do nothing... we will try again in the next run.
                            }
                        }

                        int logsUploaded = int.Parse(successMessage.SelectSingleNode("//logsUploaded").InnerText);
                        ApplicationLogs.AddLog("LogUploader", "Uploaded " + filesToUpdate.Count + " files", LogLevel.Debug);
                        return true;
                    }
                }
                catch (Exception exc)
                {
                    // Any failure, including a network error or an unreadable reply, is logged at
                    // debug level and reported as false.
                    ApplicationLogs.AddLog("LogUploader", exc.Message + "\r\n" + exc.StackTrace, LogLevel.Debug);
                    return false;
                }
            }
        }

        public static void StopUploadTimer()
        {
            try
            {
                if (timer != null)
                {
                    requestCancel = true;
                    // Disabling both due time and period first stops new callbacks. A run already
                    // in progress continues until its next requestCancel check.
                    timer.Change(-1, -1);
                    timer.Dispose();
                }
            }
            catch (Exception exc)
            {
                ApplicationLogs.AddLog("LogUploader", exc.Message + "\r\n" + exc.StackTrace, LogLevel.Debug);
            }
        }
    }
}
