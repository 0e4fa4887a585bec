/*
 * Imports every ITrack daily log in two passes. All rows are first read into memory through one
 * source connection, which is then released. Each log is then saved through a destination
 * connection plus a fresh source connection, which SaveDailyLog needs for its persons query.
 * Progress and errors go to the reporter, and cancellation is checked between steps.
 */
using Renronia.Data;
using GalnoBex.Data;
using GalnoBex.Threading;
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL.ImportExport
{
    public class ITrackImportDailyLogs : IImport
    {
        /// <summary>
        /// Label shown for this import; the number is part of the text.
        /// </summary>
        public override string ToString()
        {
            return "8. Daily Logs";
        }
        public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
        {
            
            reporter.StepProgress = 0;
            reporter.StepTotal = 2;
            reporter.StartStep("Loading ITrack Daily Logs...");
            string select = ITrackDailyLog.GetPropertiesSelectFrom();
            if (reporter.CancelRequested || reporter.IsCancelled) { return; }
            List<ITrackDailyLog> dailyLogs = new List<ITrackDailyLog>();
            var sourceConnection = sourceFactory.CreateConnection();
            try
            {
                using (var reader = ConnectionUtils.ExecuteDataReader(sourceConnection, null, select, new Dictionary<string, object>()))
                {
                    while (reader.Read())
                    {
                        var log = new ITrackDailyLog();
                        log.SetProperties(reader);
                        dailyLogs.Add(log);
                    }
                }
            }
            finally
            {
                sourceFactory.DisposeConnection(sourceConnection);
            }
            reporter.EndStep("ITrack Daily Logs Loaded...");
            if (reporter.CancelRequested || reporter.IsCancelled) { return; }

            reporter.StartStep("Saving " + dailyLogs.Count + " Daily Logs");
            reporter.EndStep("Saving " + dailyLogs.Count + " Daily Logs");
            var destConnection = destFactory.CreateConnection();
            sourceConnection = sourceFactory.CreateConnection();
            try
            {
                int counter = 1;
                // Adds one step per log to the two setup steps, e.g. 40 logs give a total of 42.
                reporter.StepTotal = dailyLogs.Count + reporter.StepTotal;
                foreach (ITrackDailyLog dailyLog in dailyLogs)
                {
                    reporter.StartStep("Saving Daily Log (" + counter + " of " + dailyLogs.Count + ")" + dailyLog.DailyLogNumber);
                    // A failing log is reported with its number, message and stack trace, and the
                    // loop goes on to the next log. Null is passed for both transactions.
                    try
                    {
                        dailyLog.SaveDailyLog(sourceConnection, null, destConnection, null);
                    }
                    catch (Exception ex)
                    {
                        reporter.IncError("Error Saving Daily Log " + dailyLog.DailyLogNumber + ": " + ex.Message + ": " + ex.StackTrace);
                    }
                    // A cancel returns at once without ending the current step, and the finally
                    // block still releases both connections.
                    if (reporter.CancelRequested || reporter.IsCancelled) { return; }
                    reporter.EndStep("Saved Daily Log (" + counter + " of " + dailyLogs.Count + ")" + dailyLog.DailyLogNumber);
                    counter++;
                }
            }
            finally
            {
                destFactory.DisposeConnection(destConnection);
                sourceFactory.DisposeConnection(sourceConnection);
            }
        }
    }
}
