/*
 * Keeps a bounded in-memory list of recent logs shared by the whole process, numbering each added
 * log and raising events as entries enter and leave. All additions go through AddLog under one
 * lock, which also trims the oldest entry once the list grows past MaxLogs.
 */
using System;
using System.Collections.Generic;

namespace Renronia.Logging
{
    public class ApplicationLogs
    {
        static private object threadSafe = new object();
        public static int MaxLogs = 100;
        private static int logCount = 0;

        /// <summary>
        /// The 1000 is only the initial capacity; the length limit is MaxLogs.
        /// </summary>
        public static readonly List<ILog> Logs = new List<ILog>(1000);

        public static int LogCount
        {
            get { return logCount; }
        }

        public static event EventHandler LogAdded;
        public static event EventHandler LogRemoved;

        private static void DoLogAdded(ILog log)
        {
            if (LogAdded != null)
            {
                LogAdded(log, EventArgs.Empty);
            }
        }

        private static void DoLogRemoved(ILog log)
        {
            if (LogRemoved != null)
            {
                LogRemoved(log, EventArgs.Empty);
            }
        }

        public static void AddFakeLogs(int count)
        {
            for (int i = 0; i < count; i++)
            {
                AddLog("ApplicationLogs:FakeLog", "Adding a fake log " + i);
            }
        }

        public static void AddLog(ILog log)
        {
            lock (threadSafe)
            {
                ApplicationLogs.logCount++;
                // Overwrites any LogId the caller set, so ids run 1, 2, 3 in order of arrival.
                log.LogId = ApplicationLogs.logCount;
                Logs.Add(log);
                DoLogAdded(log);

                // Removes one entry per call, so lowering MaxLogs shrinks the list by one per
                // later add. For example, with MaxLogs 100 the 101st add drops the oldest entry.
                if (Logs.Count > MaxLogs)
                {
                    ILog cull = Logs[0];
                    Logs.Remove(cull);
                    DoLogRemoved(cull);
                }
            }
        }

        public static void AddLog(string category, string message)
        {
            lock (threadSafe)
            {
                SimpleLog log = new SimpleLog(category, message);
                // The lock is already held here; C# lock is reentrant, so the nested AddLog does
                // not block.
                AddLog(log);
            }
        }
    }
}
