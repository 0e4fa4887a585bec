/*
 * Runs a SQL query on a BackgroundWorker and hands the resulting objects to the UI thread in
 * batches. AsyncQueryThread reads each row, turns it into an object through the LoadDataObject
 * callback and appends it to a list it shares with AsyncQuery under a lock. The first item added
 * after the list was drained sends one progress message, and that message starts a Windows Forms
 * timer. Each tick removes up to NotifyParentIncrement items and raises BatchDataAvailable. When
 * the worker has finished and the list is empty, the completion callback passed to BeginQuery
 * fires. A shared LockableBoolean decides whether another progress message is due.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;

namespace Renronia.Data
{
    /// <summary>
    /// Set ConnectionFactory, Sql and usually LoadDataObject, then call BeginQuery from a Windows
    /// Forms UI thread, since the timer ticks and the worker's progress and completion events are
    /// expected to run there.
    /// </summary>
    public class AsyncQuery
    {
        /// <summary>
        /// Turns the reader's current row into an object, and a null result skips the row.
        /// BeginQuery hands the current value to the worker, so a later change affects only the
        /// next query.
        /// </summary>
        public LoadDataObjectCallback LoadDataObject;
        /// <summary>
        /// Raised on each timer tick with the batch taken from the shared list, the running count
        /// delivered so far and the count known so far.
        /// </summary>
        public BatchDataAvailableEventHandler BatchDataAvailable;
        /// <summary>
        /// This event is obsolete and does nothing!  Please use the BatchDataAvailable event!
        /// This event is retained for legacy usage, basically, not to have to change old code with 
        /// the least amount of impact.
        /// </summary>
        [Obsolete("This event is obsolete and does nothing. Use BatchDataAvailable event instead")]
        public DataAvailableEventHandler DataAvailable;

        /// <summary>
        /// Paces delivery. The first progress message enables it, every tick disables it first, and
        /// the tick re-enables it only while items remain.
        /// </summary>
        System.Windows.Forms.Timer processSharedListTimer;
        string sql = null;
        IDbConnectionFactory connectionFactory = null;
        /// <summary>
        /// The worker appends rows to this list and ProcessSharedList drains it, and every access
        /// takes lock(items). The same list instance is reused for every query.
        /// </summary>
        List<object> items;
        /// <summary>
        /// Null when no worker is running or after it completed. ProcessSharedList relies on this
        /// to decide that an empty list means the query is finished.
        /// </summary>
        BackgroundWorker worker = null;
        QueryCompleteEventHandler queryCompleteCallback;
        object queryCompleteCallbackData;
        /// <summary>
        /// Starts signaled. BeginQuery resets it and DoBackgroundWork sets it on exit, so Cancel
        /// can wait until the old worker has stopped touching the shared list before emptying it.
        /// </summary>
        AutoResetEvent workerCompleteEvent = new AutoResetEvent(true);

        /// <summary>
        /// Number of items already delivered in batches for the current query. BeginQuery resets it
        /// to 0.
        /// </summary>
        int progress = 0;
        /// <summary>
        /// Largest number of items carried by one BatchDataAvailable event.
        /// </summary>
        int notifyParentIncrement = 1000;
        /// <summary>
        /// Timer interval in milliseconds, both before the first batch after a progress message and
        /// between batches.
        /// </summary>
        int notifyParentInterval = 100;

        /// <summary>
        /// True from BeginQuery until DoQueryComplete runs.
        /// </summary>
        bool active = false;
        /// <summary>
        /// Set by Cancel and Terminate so that the worker's later events finish the query instead
        /// of delivering more batches.
        /// </summary>
        bool terminated = false;

        /// <summary>
        /// True from the moment a progress message is sent until ProcessSharedList drains the list.
        /// While it is true the worker sends no further message. It also serves as a lock, and each
        /// lock on it is taken inside lock(items).
        /// </summary>
        LockableBoolean progressSent = new LockableBoolean();

        public IDbConnectionFactory ConnectionFactory
        {
            get { return connectionFactory; }
            set { connectionFactory = value; }
        }

        public string Sql
        {
            get { return sql; }
            set { sql = value; }
        }

        public bool Active
        {
            get { return active; }
        }

        public int NotifyParentIncrement
        {
            get { return notifyParentIncrement; }
            set { notifyParentIncrement = value; }
        }

        public int NotifyParentInterval
        {
            get { return notifyParentInterval; }
            set 
            { 
                notifyParentInterval = value; 
                // The new interval takes effect on the timer at once, even if it is running.
                processSharedListTimer.Interval = notifyParentInterval; 
            }
        }
        
        /// <summary>
        /// The timer is created disabled, and the first progress message from a worker enables it.
        /// </summary>
        public AsyncQuery()
        {
            items = new List<object>();

            processSharedListTimer = new System.Windows.Forms.Timer();
            processSharedListTimer.Interval = notifyParentInterval;
            processSharedListTimer.Tick += new EventHandler(ProcessSharedListTimerTickHandler);
        }
        
        public AsyncQuery(IDbConnectionFactory connectionFactory)
            :this()
        {
            this.connectionFactory = connectionFactory;
        }
        
        /// <summary>
        /// Drops undelivered items under the same lock the worker uses to append them.
        /// </summary>
        void EmptyItemsList()
        {
            if (items != null)
            {
                lock (items)
                {
                    items.Clear();
                }
            }
        }

        /// <summary>
        /// Runs when the worker reports that the list went from drained to non-empty. After a
        /// termination it completes the query at once. Otherwise it starts the timer, so the batch
        /// goes out after NotifyParentInterval milliseconds and more rows can collect in the
        /// meantime.
        /// </summary>
        private void OnWorkerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Trace.TraceInformation(">> OnWorkerProgressChanged");
            if (terminated)
            {
                DoQueryComplete();
            }
            else if (!this.processSharedListTimer.Enabled)
            {
                this.processSharedListTimer.Enabled = true;
            }
            Trace.TraceInformation("<< OnWorkerProgressChanged");
        }
        
        /// <summary>
        /// Called when the background worker has completed
        /// </summary>
        private void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Trace.WriteLine(">> OnRunWorkerCompleted");

            // Clearing the reference lets ProcessSharedList complete the query once it drains the
            // list.
            worker = null;

            // With no progress message outstanding, nothing else will finish the query, so it
            // completes here. With one outstanding, the timer path completes it after the last
            // batch. A query that is terminated but still active also completes here.
            if (!progressSent.value || (terminated && active))
            {
                DoQueryComplete();
            }
            // A failure inside DoBackgroundWork, including the wrapped SQL error, is rethrown here
            // on the UI thread after any completion callback above.
            if (e.Error != null)
            {
                throw e.Error;
            }

            Trace.WriteLine("<< OnRunWorkerCompleted");
        }

        /// <summary>
        /// Raises the <see cref="E:BatchDataAvailable"/> event.
        /// </summary>
        /// <param name="e">The <see cref="BatchDataAvailableEventArgs"/> instance containing the event data.</param>
        protected virtual void OnBatchDataAvailable(BatchDataAvailableEventArgs e)
        {
            if (BatchDataAvailable != null)
            {
                BatchDataAvailable(this, e);
            }
        }
        
        /// <summary>
        /// Raises the <see cref="E:BatchDataAvailable"/> event.
        /// </summary>
        /// <param name="e">The <see cref="BatchDataAvailableEventArgs"/> instance containing the event data.</param>
        protected virtual void OnDataAvailable(BatchDataAvailableEventArgs e)
        {
            // Raises BatchDataAvailable, exactly as OnBatchDataAvailable does.
            if (BatchDataAvailable != null)
            {
                BatchDataAvailable(this, e);
            }
        }

        /// <summary>
        /// Raises the <see cref="E:QueryComplete"/> event.
        /// </summary>
        /// <param name="e">The <see cref="Renronia.QueryCompleteEventArgs"/> instance containing the event data.</param>
        protected virtual void OnQueryComplete(QueryCompleteEventArgs e)
        {
            // This is the handler given to BeginQuery. It receives a QueryCompleteEventArgs built
            // with no arguments.
            if (queryCompleteCallback != null)
            {
                queryCompleteCallback(this, e);
            }
        }

        protected void DoQueryComplete()
        {
            // Clearing active first turns later Cancel and Terminate calls for this query into
            // no-ops.
            active = false;
            OnQueryComplete(new QueryCompleteEventArgs());
        }

        /// <summary>
        /// Stops the query synchronously and does nothing when no query is active. Unhooking the
        /// worker's events first stops its later progress and completion events from reaching this
        /// instance. WaitOne then blocks the caller until DoBackgroundWork signals its exit, so the
        /// list can be cleared with no new rows arriving.
        /// </summary>
        protected void Cancel(bool issueQueryCompleteCallback)
        {
            Trace.TraceInformation(">> Cancel({0})", issueQueryCompleteCallback);
            if (active)
            {
                terminated = true;
                if (worker != null)
                {
                    worker.RunWorkerCompleted -= OnRunWorkerCompleted;
                    worker.ProgressChanged -= OnWorkerProgressChanged;
                    worker.CancelAsync();
                    workerCompleteEvent.WaitOne();
                    worker = null;
                }
                EmptyItemsList();
                // BeginQuery passes false because it replaces the query and installs a new
                // callback, while the public Cancel passes true.
                if (active && issueQueryCompleteCallback)
                {
                    DoQueryComplete();
                }
                Trace.TraceInformation("<< Cancel({0})", issueQueryCompleteCallback);
            }
        }

        void ProcessSharedListTimerTickHandler(object sender, EventArgs e)
        {
            ProcessSharedList();
        }

        /// <summary>
        /// Delivers one batch. Example: with 2500 queued items, NotifyParentIncrement 1000 and
        /// progress 0, the event carries 1000 items, progress 1000 and total 2500. 1500 items
        /// remain, so the timer is re-enabled. If no more rows arrive, the next ticks report 2000
        /// and then 2500 of 2500, and the list empties.
        /// </summary>
        protected void ProcessSharedList()
        {
            // Disabled first, so the timer fires again only when re-enabled below or by the next
            // progress message.
            this.processSharedListTimer.Enabled = false;
            List<object> notificationList = new List<object>();
            int listCount = 0;
            int workingQuantity = 0;
            int notifyingTotal;
            // The batch is copied out under the lock and the event is raised outside it, so the
            // worker can keep appending while handlers run.
            lock (items)
            {
                listCount = this.items.Count;
                workingQuantity = (this.items.Count < this.notifyParentIncrement) ?
                    this.items.Count : this.notifyParentIncrement;
                for (int i = 0; i < workingQuantity; i++)
                {
                    notificationList.Add(this.items[i]);
                }
                this.items.RemoveRange(0, workingQuantity);
            }
            {
                // The total counts both delivered and still-queued items, so it can grow from
                // batch to batch while the worker is still reading.
                notifyingTotal = this.progress + listCount;
                if (BatchDataAvailable != null)
                {
                    progress = progress + workingQuantity;
                    Trace.WriteLine("Calling batch list processor");
                    OnBatchDataAvailable(new BatchDataAvailableEventArgs(
                        notificationList,
                        progress,
                        notifyingTotal));
                }
                else
                {
                    progress = progress + workingQuantity;
                    Trace.WriteLine("Calling batch list processor");
                    OnBatchDataAvailable(new BatchDataAvailableEventArgs(
                        notificationList,
                        progress,
                        notifyingTotal));
                }
            }
            notificationList.Clear();
            // The next step is decided under the lock, so the worker cannot append between the
            // emptiness check and the reset of progressSent. Both this method and
            // AddDataToSharedList lock items before progressSent.
            lock (items)
            {
                int count = items.Count;
                if (count > 0)
                {
                    Trace.WriteLine("ProcessSharedList: " + count.ToString() +
                        " items still in list, setting self-timer");
                    this.processSharedListTimer.Enabled = true;
                }
                else
                {
                    lock (progressSent)
                    {
                        Trace.WriteLine(
                            "ProcessSharedList: List empty, telling thread to signal us when more arrive");
                        // Lets the worker send a new progress message for the next row it adds.
                        progressSent.value = false;
                        // A null worker means it has already completed, so with the list empty
                        // this was the last batch.
                        if (worker == null)
                        {
                            DoQueryComplete();
                        }
                    }
                }
            }
        }

        #region Public Methods
        /// <summary>
        /// Performs the asynchronous data access
        /// </summary>
        public void BeginQuery(QueryCompleteEventHandler queryCompleteCallback, object data)
        {
            Trace.WriteLine(">> BeginQuery");
            if (string.IsNullOrEmpty(sql))
            {
                throw new Exception("No SQL command text specified");
            }
            // Stops any previous query and waits for its worker, without raising the old
            // completion callback.
            Cancel(false);
            this.queryCompleteCallback = queryCompleteCallback;
            queryCompleteCallbackData = data;
            // The worker receives the same list, event and flag instances, and that is how both
            // sides share state.
            worker = new AsyncQueryThread(this, items, connectionFactory, sql, LoadDataObject, workerCompleteEvent, progressSent);
            worker.ProgressChanged += OnWorkerProgressChanged;
            worker.RunWorkerCompleted += OnRunWorkerCompleted;
            progress = 0;
            active = true;
            terminated = false;
            // Reset before the worker starts, so its Set in DoBackgroundWork cannot be lost and a
            // later Cancel waits for this worker.
            workerCompleteEvent.Reset();
            progressSent.value = false;
            worker.RunWorkerAsync();
            Trace.WriteLine("<< BeginQuery");
        }

        /// <summary>
        /// Requests termination without waiting, and stops the timer so no further batch goes out.
        /// With a worker still running, completion arrives later through OnRunWorkerCompleted or
        /// OnWorkerProgressChanged, which both check terminated. With no worker left, the queued
        /// items are dropped and the query completes here.
        /// </summary>
        public void Terminate()
        {
            Trace.WriteLine(">> Terminate");
            if (active)
            {
                terminated = true;
                processSharedListTimer.Enabled = false;
                if (worker != null)
                {
                    worker.CancelAsync();
                }
                else
                {
                    lock (items)
                    {
                        items.Clear();
                    }
                    DoQueryComplete();
                }
                Trace.WriteLine("<< Terminate");
            }
        }

        /// <summary>
        /// Blocking cancel that raises the completion callback. The timer is also stopped, so no
        /// further tick runs for this query.
        /// </summary>
        public void Cancel()
        {
            Trace.WriteLine(">> Cancel");
            Cancel(true);
            processSharedListTimer.Enabled = false;
            Trace.WriteLine("<< Cancel");
        }
        #endregion

    }

    /// <summary>
    /// Background worker that executes the query and feeds the owner's list. It holds the owner's
    /// list, event and flag objects themselves.
    /// </summary>
    class AsyncQueryThread : BackgroundWorker
    {
        List<object> items;
        IDbConnectionFactory connectionFactory;
        string sql;
        /// <summary>
        /// Counts rows added and is used only to trace the list size.
        /// </summary>
        int recordsProcessed = 0;

        AsyncQuery parent;
        LoadDataObjectCallback loadDataObject;
        AutoResetEvent resetEvent;
        LockableBoolean progressSent;

        void Log(string s)
        {
            Trace.WriteLine(Toolkit.DateTimeToISOStr(DateTime.Now) + " " + s);
        }

        public AsyncQueryThread(AsyncQuery parent, List<object> items, IDbConnectionFactory connectionFactory, string sql, LoadDataObjectCallback loadDataObject, AutoResetEvent resetEvent, LockableBoolean progressSent)
            : base()
        {
            // Both must be enabled because ReportProgress and CancelAsync throw otherwise.
            WorkerReportsProgress = true;
            WorkerSupportsCancellation = true;
            DoWork += DoBackgroundWork;
            this.parent = parent;
            this.items = items;
            this.connectionFactory = connectionFactory;
            this.sql = sql;
            this.loadDataObject = loadDataObject;
            this.resetEvent = resetEvent;
            this.progressSent = progressSent;
            this.progressSent = progressSent;
        }

        /// <summary>
        /// Raises the <see cref="E:LoadDataObject"/> event.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns></returns>
        protected virtual object OnLoadDataObject(DbDataReader reader)
        {
            // The worker itself, not the AsyncQuery, is passed as sender. Without a callback every
            // row yields null and nothing is queued.
            if (loadDataObject == null)
            {
                return null;
            }
            else
            {
                return loadDataObject(this, reader);
            }
        }

        /// <summary>
        /// Handles the <see cref="E:DoWork"/> event.
        /// </summary>
        /// <param name="sender">Event Source</param>
        /// <param name="e">Event Args</param>
        protected virtual void DoBackgroundWork(object sender, DoWorkEventArgs e)
        {
            Trace.TraceInformation("<< DoBackgroundWork");
            Trace.Indent();
            try
            {
                // Stays false unless the reader is read to the end. The early returns on
                // cancellation skip the assignment further down.
                e.Result = false;
                if (connectionFactory == null)
                {
                    Trace.TraceError("No connection factory provided");
                    throw new Exception("No connection factory provided");
                }
                if (string.IsNullOrEmpty(sql))
                {
                    Trace.TraceError("No SQL command text provided");
                    throw new Exception("No SQL command text provided");
                }
                // The factory both creates and disposes the connection. The finally below hands it
                // back even on cancellation or error.
                DbConnection connection = connectionFactory.CreateConnection();
                try
                {
                    if (CancellationPending)
                    {
                        // don't even open the connection, it has been cancelled
                        return;
                    }
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        try
                        {
                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                // check to see if it was cancelled, and we can stop everything
                                if (CancellationPending)
                                {
                                    return;
                                }
                                // Cancellation is checked after every row, so a cancel stops the
                                // loop within one row. AsyncQuery.Cancel blocks until that
                                // happens.
                                while (reader.Read())
                                {
                                    object dataObject;
                                    dataObject = OnLoadDataObject(reader);
                                    if (dataObject != null)
                                    {
                                        AddDataToSharedList(dataObject, e);
                                    }
                                    if (CancellationPending)
                                    {
                                        // they cancelled it, quit the command
                                        command.Cancel();
                                        return;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while executing or reading, including one thrown by
                            // LoadDataObject, is replaced by an exception whose message has the
                            // SQL text appended. BackgroundWorker passes it to
                            // OnRunWorkerCompleted as e.Error.
                            throw new Exception(ex.Message + "\r\n\r\nCommand Text:\r\n" + sql);
                        }
                    }
                }
                finally
                {
                    connectionFactory.DisposeConnection(connection);
                }
                e.Result = true;
                Trace.TraceInformation("<< DoBackgroundWork:result true");
            }
            finally
            {
                Trace.TraceInformation("<< DoBackgroundWork:Setting event");
                // Signaled on every exit path, whether success, cancellation or exception, because
                // AsyncQuery.Cancel waits on it.
                resetEvent.Set();
                Trace.Unindent();
            }
            Trace.TraceInformation("<< DoBackgroundWork");
        }

        /// <summary>
        /// Adds the item to the shared list.
        /// </summary>
        /// <param name="item">The item.</param>
        public void AddDataToSharedList(object item, DoWorkEventArgs e)
        {
            if (item != null)
            {
                lock (items)
                {
                    items.Add(item);
                    // recordsProcessed is read before it is incremented, so the trace fires on the
                    // 1st, 1001st, 2001st row and so on.
                    if (recordsProcessed % 1000 == 0)
                    {
                        Trace.TraceInformation("AddDataToSharedList: List contains {0} items",
                            items.Count);
                    }
                    recordsProcessed++;
                    // Only the first row after the list was drained sends a progress message, so
                    // the UI gets one message per batch cycle rather than one per row.
                    lock (progressSent)
                    {
                        if (!progressSent.value)
                        {
                            Trace.TraceInformation("AddDataToSharedList: Sending progress message to client");
                            this.progressSent.value = true;
                            // ReportProgress raises ProgressChanged, handled by
                            // OnWorkerProgressChanged. The percentage is unused, and e.Argument is
                            // null here because BeginQuery starts the worker without an argument.
                            ReportProgress(0, e.Argument);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A reference-type box around a bool, so AsyncQuery and its worker share one flag and can lock
    /// on the same object.
    /// </summary>
    class LockableBoolean
    {
        public bool value = false;
    }
}
