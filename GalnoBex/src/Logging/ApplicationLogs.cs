/*
 * Keeps a process-wide, size-capped list of log entries and tells subscribers when entries arrive
 * and when they are evicted. AddLog(ILog) appends under one static lock, drops the oldest entries
 * until the list fits MaxLogs (raising LogRemoved for each), then raises LogAdded, so every
 * handler runs while the lock is held. The string overload builds a Log, sends it through that
 * same path, then raises LogForwardToOtlp after the lock is released.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace GalnoBex.Logging
{
    public class ApplicationLogs
    {
        private static object lockObj = new object();
        public static readonly List<ILog> Logs = new List<ILog>();
        public static int MaxLogs = 1000;
        /// <summary>
        /// Counts every entry ever added, not the current list size: after 1500 adds with MaxLogs
        /// at 1000, LogCount is 1500 while Logs.Count is 1000.
        /// </summary>
        private static int logCount = 0;
        public static int LogCount
        {
            get
            {
                return logCount;
            }
        }

        public class LogAddedEventArgs : EventArgs
        {
            public ILog Log { get; }
            public LogLevel Level { get; }

            public LogAddedEventArgs(ILog log, LogLevel level)
            {
                this.Log = log;
                this.Level = level;
            }
        }

        /// <summary>
        /// The sender passed is the log entry itself, which JsonLogger relies on when it casts
        /// sender to ILog.
        /// </summary>
        public static event System.EventHandler<LogAddedEventArgs> LogAdded;

        public static event EventHandler LogRemoved;

        public static event System.EventHandler<LogAddedEventArgs> LogForwardToOtlp;

        private static void DoLogAdded(ILog log, LogLevel level = LogLevel.Debug)
        {
            if (LogAdded != null)
                LogAdded(log, new LogAddedEventArgs(log, level));
        }

        private static void DoLogRemoved(ILog log)
        {
            if (LogRemoved != null)
                LogRemoved(log, EventArgs.Empty);
        }

        public static void AddLog(ILog log, LogLevel level = LogLevel.Debug)
        {
            lock (lockObj)
            {
                Logs.Add(log);
                logCount++;

                if (Logs.Count > MaxLogs)
                    while (Logs.Count > MaxLogs)
                    {
                        // Index 0 is the oldest entry; after MaxLogs is lowered, the next add
                        // evicts several entries in one call.
                        ILog oldLog = Logs[0];
                        Logs.RemoveAt(0);
                        DoLogRemoved(oldLog);
                    }
                DoLogAdded(log, level);
            }
        }

        public static void AddLog(string category, string message, LogLevel level = LogLevel.Debug)
        {
            // Exceptions from building the entry, from AddLog or from any subscriber all end here,
            // and LogForwardToOtlp is then not raised.
            try
            {
                Log log = new Log(category, message);
                AddLog(log, level);

                // Only fire event if log was created successfully
                if (LogForwardToOtlp != null && log != null)
                {
                    LogForwardToOtlp(log, new LogAddedEventArgs(log, level));
                }
            }
            catch (Exception)
            {
                // Silently handle errors to avoid logging loops
            }
        }

    }
}
