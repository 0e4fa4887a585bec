/*
 * Runs one CID update cycle on a BackgroundWorker and reports it through the Progress, Completed
 * and Cancelled events. Start reads CidWebSetting on the calling thread, then starts a worker. The
 * worker checks the licence, prepares CIDs, downloads them and applies them, and the
 * CidForceUpdate mode and download preference decide where it stops. Each run carries a GUID, so
 * the completion handler can tell a run that Stop or a later Start replaced from one that still
 * counts. A static flag shared by all instances broadcasts an error message only once until a run
 * succeeds again.
 */
using Renronia;
using Renronia.Data;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Text;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Every instance has its own worker, GUID and counters, except lastRetrieveSuccess and the
    /// instance cached by GetThread, which are static.
    /// </summary>
    public class CidWebUpdateBackgroundThread
    {
        /// <summary>
        /// Raised for each worker progress report, with the percentage out of a fixed total of 100.
        /// </summary>
        public event UpdateEventEventHandler Progress;
        private void DoProgress(object sender, UpdateEventArgs e)
        {
            // With no subscribers the notification is dropped, and the same holds for Completed
            // and Cancelled.
            if (Progress != null)
                Progress(sender, e);
        }

        /// <summary>
        /// Event Handler occurs when the update has completed
        /// </summary>
        public event UpdateEventEventHandler Completed;
        private void DoCompleted(object sender, UpdateEventArgs e)
        {
            if (Completed != null)
                Completed(sender, e);
        }

        /// <summary>
        /// Event Handler ocurs when cancelled
        /// </summary>
        public event UpdateEventEventHandler Cancelled;
        private void DoCancelled(object sender, UpdateEventArgs e)
        {
            if (Cancelled != null)
                Cancelled(sender, e);
        }

        /// <summary>
        /// Filled only by GetThread; instances made with the public constructors are not cached
        /// here.
        /// </summary>
        private static CidWebUpdateBackgroundThread cidWebUpdateThread;
        private BackgroundWorker backgroundWorker;
        /// <summary>
        /// Identifies the current run: Start assigns a new value, Stop clears it to Guid.Empty, and
        /// the completion handler compares it with the GUID the run was started with.
        /// </summary>
        private Guid threadGuid;
        IDbConnectionFactory factory = null;
        /// <summary>
        /// Incremented in Start just before the worker launches and decremented in the completion
        /// handler, so it counts runs that have not yet completed.
        /// </summary>
        private int threadCount = 0;
        bool entireCatalog = false;
        /// <summary>
        /// Written by DoWork on the worker thread and read by the completion handler once the run
        /// has finished.
        /// </summary>
        private bool isLicenced = true;
        CidForceUpdate cidForceUpdate = CidForceUpdate.None;

        /// <summary>
        /// Returns the cached instance after the first call, so the factory and customerCode of
        /// later calls are ignored; the cached instance always uses CidForceUpdate.None.
        /// </summary>
        public static CidWebUpdateBackgroundThread GetThread(IDbConnectionFactory factory, string customerCode)
        {
            if (cidWebUpdateThread != null)
                return cidWebUpdateThread;
            else
            {
                cidWebUpdateThread = new CidWebUpdateBackgroundThread(factory, customerCode);
                return cidWebUpdateThread;
            }
        }

        /// <summary>
        /// The customer code is assigned through the CidWebUpdater type, so each construction
        /// replaces the value earlier instances set.
        /// </summary>
        public CidWebUpdateBackgroundThread(IDbConnectionFactory factory, CidForceUpdate cidForceUpdate, string customerCode)
        {
            this.cidForceUpdate = cidForceUpdate;
            this.factory = factory;
            
            CidWebUpdater.CustomerCode = customerCode;
        }

        public CidWebUpdateBackgroundThread(IDbConnectionFactory factory, string customerCode)
        {
            this.cidForceUpdate = CidForceUpdate.None;
            this.factory = factory;
            
            CidWebUpdater.CustomerCode = customerCode;
        }

        public bool EntireCatalog { get => entireCatalog; set => entireCatalog = value; }

        /// <summary>
        /// Stop only requests cancellation, so an earlier worker may still be running; when it ends
        /// its GUID no longer matches and it reports Cancelled.
        /// </summary>
        public void Start()
        {
            Stop();

            // For example, with 11 runs not yet completed, the attempt is only logged at debug
            // level and nothing starts.
            if (threadCount > 10)
            {
                ApplicationLogs.AddLog("CidWebUpdateBackgroundThread", "CidWebUpdateBackgroundThread: Started too many threads", LogLevel.Debug);
                return;
            }

            backgroundWorker = new BackgroundWorker();

            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;

            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);

            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);

            // A new GUID for this run, copied into the worker argument below.
            threadGuid = Guid.NewGuid();

            CidWebSetting cidWebSetting = new CidWebSetting();

            // If Fetch throws, the finally still releases the connection and the exception
            // propagates to the caller before threadCount changes or a worker starts.
            DbConnection connection = factory.CreateConnection();

            try
            {
                cidWebSetting.Fetch(connection, null, CidWebSetting.GetPropertiesSelectFrom());
            }
            finally
            {
                factory.DisposeConnection(connection);
            }

            ++threadCount;

            // The argument fixes the settings, GUID and EntireCatalog value for this run, so later
            // changes to EntireCatalog do not reach a running worker.
            backgroundWorker.RunWorkerAsync(new CidWebUpdateBackgroundThreadArgument(factory,cidWebSetting, threadGuid, entireCatalog));


            GalnoBex.Threading.DisposalQueue.AddBackgroundWorkerToDispose(backgroundWorker);
        }

        /// <summary>
        /// Cancellation is cooperative: DoWork checks CancellationPending only between its phases,
        /// and clearing the GUID makes the completion handler report Cancelled even if the worker
        /// runs to its end.
        /// </summary>
        public void Stop()
        {
            if (backgroundWorker == null)
                return;

            if (backgroundWorker.IsBusy && !backgroundWorker.CancellationPending)
            {
                threadGuid = Guid.Empty;

                backgroundWorker.CancelAsync();
            }
        }

        public  bool IsLicenced
        {
            get
            {
                return isLicenced;
            }
        }
        private static bool lastRetrieveSuccess = true;

        /// <summary>
        /// Checks an error first, because reading e.Result throws when the worker ended with an
        /// exception, then the licence, then the GUID; only a run passing all three raises
        /// Completed. The finally decrements the count and disposes the worker on every path.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;

            try
            {
                if (e.Error != null)
                {
                    DoCancelled(this, new UpdateEventArgs(0, 0, e.Error.Message, UpdateStatus.Error));
                    return;
                }

                var arg = (CidWebUpdateBackgroundThreadArgument)e.Result;

                if (!isLicenced)
                {
                    DoCancelled(this, new UpdateEventArgs(0, 0, "CID Updates are not licenced", UpdateStatus.Error));
                    return;
                }

                // A mismatch means Stop cleared the GUID or Start issued a newer one after this
                // run began.
                if (!threadGuid.Equals(arg.threadGuid))
                {
                    DoCancelled(this, new UpdateEventArgs(0, 0, "Cancelled", UpdateStatus.Error));
                    return;
                }

                DoCompleted(this, new UpdateEventArgs(0, 0, "Completed", UpdateStatus.Completed));
            }
            finally
            {
                --threadCount;
                worker.Dispose();
            }
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The worker always reports a string as its state, so this cast relies on that.
            DoProgress(sender, new UpdateEventArgs(e.ProgressPercentage, 100, (string)e.UserState, UpdateStatus.InProgress));
        }

        public bool IsBusy
        {
            get
            {
                if (backgroundWorker == null)
                    return false;

                return backgroundWorker.IsBusy;
            }
        }


        /// <summary>
        /// Phases run in order: clean, licence check, prepare, read the last update, download,
        /// apply. Each of the last three runs only in some modes, and the work can end early after
        /// prepare or download.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            int recordsUpdated = 0;
            BackgroundWorker worker = (BackgroundWorker)sender;

            var argument = (CidWebUpdateBackgroundThreadArgument)e.Argument;

            // Set first so every early return still hands the argument, and its GUID, to the
            // completion handler.
            e.Result = argument;

            CidWebSetting cidWebSetting = argument.cidWebSetting;

            CidWebUpdate cidWebUpdate = new CidWebUpdate();

            try
            {
                CidWebUpdate.CleanCidWebUpdates(argument.factory);

                // An unlicensed run stops here; the completion handler then raises Cancelled with
                // the not-licensed message.
                if (!CidWebUpdater.IsCidLicenced(argument.factory))
                {
                    isLicenced = false;
                    worker.ReportProgress(100, "CID Update is not licensed");
                    return;
                }

                isLicenced = true;

                bool errorOccurred = false;
                int errorCount = 0;

                // The prepare phase runs for None, ForceCheckForUpdates and ForceAll and is
                // skipped for ForceDownload.
                if ((cidForceUpdate == CidForceUpdate.None) || (cidForceUpdate == CidForceUpdate.ForceCheckForUpdates) || (cidForceUpdate == CidForceUpdate.ForceAll))
                {
                    int countCIDsDownloaded = 0;
                    if (!CidWebUpdater.PrepareForDownload(argument.factory, cidWebSetting, worker, argument.forceEntire, out countCIDsDownloaded))
                    {
                        // Broadcasts only the first failure after a success; repeated failures
                        // stay quiet until lastRetrieveSuccess becomes true again.
                        if (lastRetrieveSuccess)
                        {
                            lastRetrieveSuccess = false;

                            UserMessageDb.BroadcastMessage(argument.factory, "Error preparing CIDs for download", "CID");
                        }

                        errorOccurred = true;
                        ++errorCount;
                    }

                    ApplicationLogs.AddLog("CidWebUpdaterThread", "Prepared " + countCIDsDownloaded.ToString() + " for download", LogLevel.Debug);

                    // For example, mode None with the Notify preference and 3 CIDs prepared
                    // broadcasts "3 CID Patron updates are available" and ends without
                    // downloading. ForceAll or a failed prepare continues.
                    if (cidForceUpdate != CidForceUpdate.ForceAll && !errorOccurred)
                    {
                        if ((cidWebSetting.DownloadPreferece == CidDownloadPreference.Notify) || cidForceUpdate == CidForceUpdate.ForceCheckForUpdates)
                        {
                            if(countCIDsDownloaded>0)
                                UserMessageDb.BroadcastMessage(argument.factory, countCIDsDownloaded.ToString() + " CID Patron updates are available", "CID");

                            // errorCount is still zero on this path, so this sets the flag to
                            // true.
                            lastRetrieveSuccess = (errorCount == 0);
                            return;
                        }
                    }


                    if (worker.CancellationPending)
                        return;
                }

                // Cleared so the download phase decides its own early exit, while errorCount keeps
                // counting failures from every phase.
                errorOccurred = false;

                Guid guid = Guid.Empty;
                DateTime lastDownloadDate;

                var conn = argument.factory.CreateConnection();

                try
                {
                    // The GUID returned with the last update date is passed to both Download and
                    // Update.
                    lastDownloadDate = CidWebUpdate.LastUpdate(conn, null, out guid);
                }
                finally
                {
                    argument.factory.DisposeConnection(conn);
                }

                ApplicationLogs.AddLog("CidWebUpdaterThread", "CID last updated on " + lastDownloadDate.ToString("u"), LogLevel.Debug);
                
                int countDownloaded = 0;

                // The download phase runs for None, ForceDownload and ForceAll.
                if ((cidForceUpdate == CidForceUpdate.None) || (cidForceUpdate == CidForceUpdate.ForceDownload) || (cidForceUpdate == CidForceUpdate.ForceAll))
                {
                    if (!CidWebUpdater.Download(argument.factory, cidWebSetting, worker, guid, true, out countDownloaded))
                    {
                        if (lastRetrieveSuccess)
                        {
                            lastRetrieveSuccess = false;

                            UserMessageDb.BroadcastMessage(argument.factory, "Error downloading CIDs", "CID");
                        }

                        errorOccurred = true;
                        ++errorCount;
                    }

                    if (cidForceUpdate != CidForceUpdate.ForceAll && !errorOccurred)
                    {
                        // With the Download preference or ForceDownload mode, the run ends after a
                        // successful download and leaves applying the updates to a later run.
                        if ((cidWebSetting.DownloadPreferece == CidDownloadPreference.Download) || cidForceUpdate == CidForceUpdate.ForceDownload)
                        {
                            if (countDownloaded > 0)
                                UserMessageDb.BroadcastMessage(argument.factory, "CID updates are available. Choose CID Update History from the Administration menu to review.", "CID");

                            lastRetrieveSuccess = (errorCount == 0);
                            return;
                        }
                    }
                }

                if (worker.CancellationPending)
                    return;

                // A failed update counts as an error but does not stop the broadcast below.
                if (!CidWebUpdater.Update(argument.factory, worker, guid, out recordsUpdated))
                {
                    if (lastRetrieveSuccess)
                    {
                        lastRetrieveSuccess = false;

                        UserMessageDb.BroadcastMessage(argument.factory, "Error updating CIDs", "CID");
                    }

                    ++errorCount;
                }

                // For example, 0 downloaded and 5 records updated still broadcasts the patron
                // update message.
                if (recordsUpdated + countDownloaded > 0)
                    UserMessageDb.BroadcastMessage(argument.factory, "CID Patrons have been updated", "CID");


                // The run counts as successful only if no phase failed.
                lastRetrieveSuccess = (errorCount == 0);
            }
            catch (Exception ex)
            {
                // Handling the exception here keeps it out of e.Error, so the completion handler
                // goes on to its licence and GUID checks.
                ApplicationLogs.AddLog("CidWebUpdaterBackgroundThread_backgroundWorker_DoWork", ex.Message, LogLevel.Debug);

                if (lastRetrieveSuccess)
                {
                    // Move the write to the CID We Update table in the event there is a corruption error writing to the database and the service is stuck
                    // on a corrupted record.

                    DbConnection connection = factory.CreateConnection();

                    // The error record is saved only on the first failure after a success: the
                    // exception message goes into PersonName and the stack trace into MhtData.
                    try
                    {
                        lastRetrieveSuccess = false;

                        UserMessageDb.BroadcastMessage(argument.factory, "Error updating CIDs", "CID");

                        cidWebUpdate.DownloadDate = DateTime.Now;
                        cidWebUpdate.Status = CidUpdateStatus.Error;
                        cidWebUpdate.PersonName = ex.Message;
                        cidWebUpdate.MhtData = new StringBuilder(ex.StackTrace);
                        cidWebUpdate.IsModified = true;

                        cidWebUpdate.Save(connection);
                    }
                    finally
                    {
                        factory.DisposeConnection(connection);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Carries the run's inputs to DoWork and returns unchanged as e.Result, so the completion
    /// handler can compare the run's GUID.
    /// </summary>
    class CidWebUpdateBackgroundThreadArgument
    {
        public IDbConnectionFactory factory;
        public CidWebSetting cidWebSetting;
        public bool forceEntire;
        /// <summary>
        /// The GUID of the run this argument belongs to, compared with the instance's current GUID
        /// on completion.
        /// </summary>
        public Guid threadGuid;

        public CidWebUpdateBackgroundThreadArgument(IDbConnectionFactory factory,CidWebSetting cidWebSetting, Guid threadGuid, bool forceEntire)
        {
            this.factory = factory;
            this.threadGuid = threadGuid;
            this.cidWebSetting = cidWebSetting;
            this.forceEntire = forceEntire;
        }
    }
}
