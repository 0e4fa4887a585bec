/*
 * Writes each ApplicationLogs entry to a JSON log file under the common application data folder.
 * Construction stores the shared file prefix, opens the file and subscribes to LogAdded. Each
 * event then takes writerLock, reopens the file if the local date has changed, writes a
 * LogStartInfo header into an empty file, and replaces the file's last two bytes with a comma, the
 * serialized entry and a closing ]}. The file name is cached in a static field shared by all
 * instances, while the stream and the lock belong to each instance.
 */
using GalnoBex.Data;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;

namespace GalnoBex.Logging
{
    public class JsonLogger
    {
        public static string logFolder
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Alravik\VisualCasino8\logs\";
            }
        }
        public static string logPrefix { get; set; }
        /// <summary>
        /// Static, so every instance shares one file name; it is fixed on first use and cleared
        /// only when CreateWriter replaces an open stream.
        /// </summary>
        private static string firstLogFile = "";
        private static string logFile
        {
            get
            {
                // The name is folder + prefix + local time as MMddyyyyhhmmss + .log, where hh is
                // the 12-hour hour.
                if (String.IsNullOrEmpty(firstLogFile))
                    firstLogFile = logFolder + logPrefix + DateTime.Now.ToString("MMddyyyyhhmmss") + ".log";
                return firstLogFile;

            }
        }
        private static string tempLogFile
        {
            get
            {
                return logFolder + @"Templogs.txt";
            }
        }
        private object writerLock = new object();
        private DateTime writerCreationDate = DateTime.Now.Date;
        private FileStream writer;

        public JsonLogger()
        {
            InitJsonLogger("VC8JsonLog");
        }

        public JsonLogger(string logPrefix)
        {
            InitJsonLogger(logPrefix);
        }

        private void InitJsonLogger(string logPrefix)
        {
            // Sets the static prefix, which only affects names built after the cached name is
            // cleared.
            JsonLogger.logPrefix = logPrefix;
            writerCreationDate = DateTime.Now.Date;
            CreateWriter();
            ApplicationLogs.LogAdded += ApplicationLogs_LogAdded;
        }

        private void CreateWriter()
        {
            lock (writerLock)
            {
                writerCreationDate = DateTime.Now.Date;
                if (writer != null)
                {
                    // Clearing the cached name before reopening makes logFile build a new
                    // timestamped name, so each date change starts a new file.
                    firstLogFile = "";
                    writer.Dispose();
                    writer = null;
                }

                if (writer == null)
                {
                    try
                    {
                        if (!Directory.Exists(logFolder))
                        {
                            GalnoBex.IO.PathHelper.CreateDirectoryEveryoneFullControl(logFolder);
                        }

                        // An empty file has Length 0, which makes the first event write the
                        // LogStartInfo header.
                        if (!File.Exists(logFile))
                        {
                            File.WriteAllText(logFile, "");
                        }

                        // This Templogs.txt is resolved against the current working directory, and
                        // it is copied into the log folder only if no copy exists there yet.
                        if (File.Exists("Templogs.txt"))
                        {
                            if (!File.Exists(tempLogFile))
                                File.Copy("Templogs.txt", tempLogFile, true);
                        }

                        DeleteOldFiles();
                        writer = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    }
                    catch
                    {
                        writer = null;
                    }
                }
            }
        }

        private void CheckForDateChange()
        {
            DateTime now = DateTime.Now;
            now = now.Date;
            TimeSpan span = now.Subtract(writerCreationDate);
            // Both dates are midnight values, so this is true once the local date moves forward;
            // setting the clock back does not reopen the file.
            if (span.TotalDays >= 1)
                CreateWriter();
        }



        private void DeleteOldFiles()
        {
            foreach (string file in Directory.GetFiles(logFolder))
            {
                FileInfo info = new FileInfo(file);
                // Applies to every file in the folder, whatever its name, whose last access is
                // more than a month old.
                if (info.LastAccessTime < DateTime.Now.AddMonths(-1))
                    info.Delete();
            }
        }

        private void ApplicationLogs_LogAdded(object sender, EventArgs e)
        {
            lock (writerLock)
            {
                CheckForDateChange();
                if (writer != null)
                {
                    GalnoBex.Logging.ILog log = sender as GalnoBex.Logging.ILog;
                    if (writer.Length <= 0)
                        WriteInitialLog();

                    if (writer.Position < writer.Length - 1)
                        writer.Seek(writer.Length, SeekOrigin.Begin);

                    // Seeking back two bytes and reading them leaves the position at the end,
                    // where AppendLog starts.
                    writer.Seek(-2, SeekOrigin.Current);
                    byte[] buffer = new byte[2];
                    writer.Read(buffer, 0, 2);
                    AppendLog(log);
                    writer.Flush();
                }
            }
        }

        private void WriteInitialLog()
        {
            LogStartInfo startInfo = new LogStartInfo();
            string json = JsonConvert.SerializeObject(startInfo);
            writer.Write(Encoding.UTF8.GetBytes(json), 0, Encoding.UTF8.GetByteCount(json));
            writer.Flush();
        }
        private void AppendLog(GalnoBex.Logging.ILog log)
        {
            // Writing starts two bytes before the end, so a file ending in ]} becomes the old
            // content, then ,\r\n, then the entry, then ]}, which moves the closing brackets to
            // the new end.
            string json = ",\r\n" + JsonConvert.SerializeObject(log) + "]}";
            writer.Seek(-2, SeekOrigin.Current);
            writer.Write(Encoding.UTF8.GetBytes(json), 0, Encoding.UTF8.GetByteCount(json));
            writer.Flush();
        }
    }
}
