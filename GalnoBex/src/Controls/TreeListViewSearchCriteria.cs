/*
 * Wraps a TreeListView in a user control that runs a database search on a BackgroundWorker and
 * shows each loaded object as a row. StartSearch sets the column controller and criteria, cancels
 * the previous worker and starts a new one. The worker builds SQL from the criteria, turns each
 * reader row into an object and buffers it in resultList. ProgressChanged, raised on the thread
 * that started the worker, moves buffered rows into virtualList and the tree in batches.
 * RunWorkerCompleted reports the final count and sorts. A Guid per search and the current-worker
 * reference let superseded workers stop or be ignored, and UpdateEvent carries progress and lets
 * subscribers cancel.
 */
using GalnoBex.Data;
using GalnoBex.Drawing;
using GalnoBex.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TreeListViewControls;
namespace GalnoBex.Controls
{
    public partial class TreeListViewSearchCriteria : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Supplies columns, cell text, colors and sorters. StartSearch or StartSubSearch sets it.
        /// RefreshItem, AddVirtualItem and DoSort read it without a null check, so one of those
        /// calls must run before items are added.
        /// </summary>
        protected ITreeColumnController columnController = null;
        /// <summary>
        /// Criteria of the latest StartSearch. AddItemRemoveDuplicate calls its IsEqual, so
        /// RemoveDuplicates relies on a search having been started.
        /// </summary>
        protected ISearchCriteria searchCriteria = null;
        /// <summary>
        /// Written on the worker thread and read by the progress and completion handlers. DoWork
        /// resets it at the start of each run.
        /// </summary>
        protected bool hasError = false;
        public bool HasError { get { return hasError; } }
        /// <summary>
        /// When true, every add path goes through AddItemRemoveDuplicate, which replaces an equal
        /// item instead of appending.
        /// </summary>
        protected bool removeDuplicates = false;
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public bool RemoveDuplicates { get => removeDuplicates; set => removeDuplicates = value; }
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public List<object> AddedItems { get => addedItems; set => addedItems = value; }

        public string LastError { get { return lastError; } }

        /// <summary>
        /// Buffer between the worker thread, which appends rows, and ProgressChanged, which drains
        /// it. Each change to it is made while holding the lock on virtualList.
        /// </summary>
        protected List<object> resultList = new List<object>(100);
        /// <summary>
        /// The data objects shown as top-level rows. This instance also serves as the lock for
        /// resultList.
        /// </summary>
        protected List<object> virtualList = new List<object>(100);

        /// <summary>
        /// Exposed through AddedItems and emptied when a search that is not an auto-refresh starts.
        /// </summary>
        protected List<object> addedItems = new List<object>();
        protected string lastError = "";
        /// <summary>
        /// Set by the worker from SqlUtils.GetDate on the search connection before the query runs.
        /// </summary>
        public DateTime lastSearchDate = DateTime.MinValue;

        /// <summary>
        /// The worker that StopSearch may still cancel. StopSearch sets it to null after
        /// cancelling.
        /// </summary>
        private BackgroundWorker backgroundWorker;
        /// <summary>
        /// Identity of the most recently started worker. The handlers compare sender to it so that
        /// events from superseded workers are ignored.
        /// </summary>
        private BackgroundWorker currentBackgroundWorker;

        protected bool forAutoRefresh = false;
        /// <summary>
        /// Id of the latest search that is not an auto-refresh. A worker whose criteria carry a
        /// different, non-empty Guid stops at its next check.
        /// </summary>
        protected Guid currentSearch = Guid.Empty;

        private GalnoBex.Data.IDatabaseConnectionFactory factory;

        private int threadCount = 0;

        protected event System.EventHandler localDoubleClick;
        /// <summary>
        /// Forwards subscriptions to the tree's DoubleClick and also records them in
        /// localDoubleClick.
        /// </summary>
        public event System.EventHandler DoubleClick
        {
            add
            {
                this.lvResults.DoubleClick += value;
                localDoubleClick += value;
            }
            remove
            {
                this.lvResults.DoubleClick -= value;
                localDoubleClick -= value;
            }
        }

        /// <summary>
        /// Forwards subscribers straight to the tree's before-expand notification. AddVirtualItem
        /// raises that notification for auto-expanded nodes.
        /// </summary>
        public event TreeListViewControls.TreeListView.NotifyBeforeExpandHandler BeforeExpand
        {
            add
            {
                lvResults.NotifyBeforeExpand += value;
            }
            remove
            {
                lvResults.NotifyBeforeExpand -= value;                
            }
        }

        public event TreeListViewControls.TreeListView.NotifyAfterHandler AfterExpand
        {
            add
            {
                lvResults.NotifyAfterExpand += value;
            }
            remove
            {
                lvResults.NotifyAfterExpand -= value;
            }
        }
        private event System.Windows.Forms.TreeViewEventHandler localSelectedIndexChanged;
        /// <summary>
        /// Handlers go on the tree's AfterSelect and on a local copy, so DoSelectedIndexChanged can
        /// raise them by hand with the tree as sender.
        /// </summary>
        public event System.Windows.Forms.TreeViewEventHandler SelectedIndexChanged
        {
            add
            {
                this.lvResults.AfterSelect += value;
                localSelectedIndexChanged += value;
            }
            remove
            {
                this.lvResults.AfterSelect -= value;
                localSelectedIndexChanged -= value;
            }
        }
        void DoSelectedIndexChanged(System.Windows.Forms.TreeNode node)
        {
            if (localSelectedIndexChanged != null)
            {
                localSelectedIndexChanged(lvResults, new System.Windows.Forms.TreeViewEventArgs(node));
            }
        }

        /// <summary>
        /// Subscribes exactly as DoubleClick does, so a handler added through both runs twice per
        /// double click.
        /// </summary>
        public event System.EventHandler TreeListViewDoubleClick
        {
            add
            {
                this.lvResults.DoubleClick += value;
                localDoubleClick += value;
            }
            remove
            {
                this.lvResults.DoubleClick -= value;
                localDoubleClick -= value;
            }
        }

        public event GalnoBex.Threading.UpdateEventEventHandler UpdateEvent;

        /// <summary>
        /// Raises UpdateEvent and copies the subscriber's Cancelled flag back. With no subscribers,
        /// isCancelled keeps the caller's value.
        /// </summary>
        protected void DoUpdateEvent(int progress, int total, string statusDisplay, GalnoBex.Threading.UpdateStatus updateStatus, object tag, ref bool isCancelled)
        {
            if (UpdateEvent != null)
            {
                UpdateEventArgs args = new UpdateEventArgs(progress, total, statusDisplay, updateStatus, tag);
                UpdateEvent(this, args);
                isCancelled = args.Cancelled;
            }
        }

        public TreeListViewSearchCriteria()
        {
            InitializeComponent();
            ControlHelper.SetDoubleBuffered(this);
            ControlHelper.SetDoubleBuffered(lvResults);
        }
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public bool MultiSelect
        {
            get
            {
                return lvResults.MultiSelect;
            }
            set
            {
                lvResults.MultiSelect = value;
            }
        }

        /// <summary>
        /// Counts data objects in virtualList, not tree nodes, so rows still waiting in resultList
        /// are not included.
        /// </summary>
        public int Count => virtualList.Count;
        public int SelectedCount
        {
            get
            {
                return this.lvResults.NodesSelection.Count;
            }
        }
        public object GetItem(int index)
        {
            return this.virtualList[index];
        }
        public object GetSelectedItem(int index)
        {
            return this.GetSelectedItem<object>(index);
        }
        /// <summary>
        /// Returns the selected node's own Tag if it is a T. Otherwise it returns the parent's Tag
        /// if that is a T, and null if neither is. Selecting a child row therefore yields the
        /// object of its parent row.
        /// </summary>
        public T GetSelectedItem<T>(int index) where T : class
        {
            if (this.lvResults.NodesSelection[index].Tag is T)
            {
                return (T)lvResults.NodesSelection[index].Tag;
            }
            if (this.lvResults.NodesSelection[index].Parent != null &&
                this.lvResults.NodesSelection[index].Parent.Tag is T)
            {
                return (T)lvResults.NodesSelection[index].Parent.Tag;
            }
            return null;
        }
        /// <summary>
        /// Indexes the tree's top-level nodes, which DoSort orders with a different sorter than
        /// virtualList, so GetNode(i) and GetItem(i) need not match.
        /// </summary>
        public TreeListViewControls.Node GetNode(int index)
        {
            return this.lvResults.Nodes[index];
        }
        public TreeListViewControls.Node GetSelectedNode(int index)
        {
            return this.lvResults.NodesSelection[index];
        }


        /// <summary>
        /// Builds one entry per selected node, in selection order. An entry is null where neither
        /// the node nor its parent holds a T.
        /// </summary>
        public List<T> GetSelectedItemList<T>() where T : class
        {
            int count = SelectedCount;
            List<T> list = new List<T>(count);

            for (int i = 0; i < count; i++)
            {
                list.Add(GetSelectedItem<T>(i));
            }
            return list;
        }
        public List<object> GetSelectedItemList()
        {
            return GetSelectedItemList<object>();
        }

        public TreeListViewControls.TreeListView TreeListView
        {
            get
            {
                return this.lvResults;
            }
        }

        public void RefreshSelectedItem(int index)
        {
            RefreshItem(this.GetSelectedNode(index));
        }
        /// <summary>
        /// Fills a node's cells from its Tag. A null Tag clears every cell and marks the node as
        /// having no children. Otherwise the row gets the controller's back color and each visible
        /// column gets GetDisplay text, while hidden columns keep whatever the cell already held.
        /// </summary>
        protected void RefreshItem(TreeListViewControls.Node item)
        {
            if (item.Tag == null)
            {
                item.HasChildren = false;
                for (int j = 0; j < columnController.ColumnCount; j++)
                {
                    item[j] = "";
                }
            }
            else
            {

                object obj = item.Tag;
                item.BackColor = columnController.GetBackColor(obj);
                for (int i = 0; i < columnController.ColumnCount; i++)
                {
                    int width = 0;
                    bool isVisible = false;
                    object colTag = null;
                    // Called only to learn whether the column is visible. Its width and tag are
                    // discarded, and GetDisplay overwrites colTag.
                    columnController.GetHeader(i, out width, out isVisible, out colTag);
                    if (isVisible)
                    {
                        item[i] = columnController.GetDisplay(obj, i, out colTag);
                        // When GetDisplay's out tag is TreeListCellData, that object replaces the
                        // text as the cell value.
                        if (colTag is TreeListCellData)
                        {
                            item[i] = colTag;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds a node for data without adding it anywhere; callers add it to the tree or to a
        /// parent node. With AllowExpand and AutoExpand both true, the before-expand notification
        /// runs first so subscribers can load children, and then the node is expanded.
        /// </summary>
        public TreeListViewControls.Node AddVirtualItem(object data)
        {
            TreeListViewControls.Node node = new TreeListViewControls.Node();
            node.HasChildren = columnController.AllowExpand;
            node.Tag = data;
            this.RefreshItem(node);
            if (columnController.AllowExpand && columnController.AutoExpand)
            {
                this.lvResults.OnNotifyBeforeExpand(node, true);
                node.Expand();
            }
            return node;
        }
        public int AddItem(object data)
        {
            return AddAndSelectItem(data, false);
        }

        /// <summary>
        /// Appends data to virtualList and the tree, or goes through the duplicate check when
        /// RemoveDuplicates is on, all under the virtualList lock. It returns virtualList.Count - 1
        /// after the add, which is the new item's position when it was appended.
        /// </summary>
        public int AddAndSelectItem(object data, bool selectNode)
        {
            lock (this.virtualList)
            {
                if (removeDuplicates)
                {
                    AddItemRemoveDuplicate(data);
                }
                else
                {
                    this.virtualList.Add(data);
                    TreeListViewControls.Node node = AddVirtualItem(data);
                    this.lvResults.Nodes.Add(node);
                    if (selectNode)
                    {
                        this.lvResults.NodesSelection.Add(node);
                        this.lvResults.Invalidate();
                    }
                    // On the first row DoSort runs. With a single node, DoSort also adds and
                    // removes a blank node.
                    if (this.lvResults.Nodes.Count == 1)
                    {
                        DoSort();
                    }
                }
                return (virtualList.Count - 1);
            }
        }

        /// <summary>
        /// Adds as AddItem does, then, if asked, raises a Completed UpdateEvent with the found
        /// count.
        /// </summary>
        public int AddItem(object data, bool doUpdateEvent)
        {
            int index = AddItem(data);
            if (doUpdateEvent)
            {
                UpdateFound();
            }
            return index;
        }
        /// <summary>
        /// Removes data from virtualList (skipped when null), then removes the node from the
        /// top-level tree nodes and from the selection.
        /// </summary>
        public void RemoveItem(object data, TreeListViewControls.Node node)
        {
            lock (this.virtualList)
            {
                if (data != null)
                {
                    this.virtualList.Remove(data);
                }
                this.lvResults.Nodes.Remove(node);
                if (this.lvResults.NodesSelection.Contains(node))
                {
                    this.lvResults.NodesSelection.Remove(node);
                }
            }
        }

        /// <summary>
        /// Reports virtualList.Count as both progress and total with status Completed. A cancel
        /// request from a subscriber has no effect here.
        /// </summary>
        public void UpdateFound()
        {
            bool isCancelled = false;
            DoUpdateEvent(virtualList.Count, virtualList.Count, "Found " + virtualList.Count.ToString(), GalnoBex.Threading.UpdateStatus.Completed, null, ref isCancelled);
        }

        /// <summary>
        /// Puts data at the same index in virtualList and among the tree's top-level nodes.
        /// </summary>
        private int InsertItem(object data, int index)
        {
            this.virtualList.Insert(index, data);
            this.lvResults.Nodes.Insert(index, AddVirtualItem(data));
            return index;
        }

        /// <summary>
        /// The object comes from GetSelectedItem, so for a selected child row it is the parent
        /// row's object that is removed from virtualList.
        /// </summary>
        public void RemoveSelectedItem(int index)
        {
            object obj = GetSelectedItem(index);
            this.virtualList.Remove(obj);
            TreeListViewControls.Node node = this.GetSelectedNode(index);
            this.lvResults.Nodes.Remove(node);
            if (this.lvResults.NodesSelection.Contains(node))
            {
                this.lvResults.NodesSelection.Remove(node);
            }
            lvResults.Invalidate();
        }
        public void ClearSelection()
        {
            this.lvResults.NodesSelection.Clear();
        }

        /// <summary>
        /// Starts a search after replacing the column controller and criteria. Columns are rebuilt
        /// even when an auto-refresh run is then skipped, which happens when DisposalQueue reports
        /// more than 100 background workers. An auto-refresh keeps the existing rows and does not
        /// set the criteria's SearchGuid. Any other run clears addedItems, the tree, virtualList
        /// and resultList, and stamps a new Guid on the criteria.
        /// </summary>
        public void StartSearch(GalnoBex.Data.IDatabaseConnectionFactory factory, ITreeColumnController columnController, ISearchCriteria searchCriteria, bool forAutoRefresh)
        {
            if (this.columnController != columnController)
            {
                this.columnController = columnController;
                RefreshColumns();
            }
            if (forAutoRefresh)
            {
                if (DisposalQueue.GetBackgroundWorkerCount() > 100)
                { 
                    return;
                }
            }
            this.searchCriteria = searchCriteria;
            this.forAutoRefresh = forAutoRefresh;
            this.searchCriteria.ForAutoRefresh = forAutoRefresh;

            // Cancel the previous background worker.
            StopSearch();

            searchCriteria.Factory = factory;

            if (!forAutoRefresh)
            {
                addedItems.Clear();
                this.lvResults.Nodes.Clear();
                this.virtualList.Clear();
                lock (virtualList)
                {
                    resultList.Clear();
                }
                // The old worker now sees a different Guid and returns at its next check, even if
                // it missed the cancel request.
                this.currentSearch = Guid.NewGuid();
                searchCriteria.SearchGuid = this.currentSearch;
            }

            this.backgroundWorker = new BackgroundWorker();
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.WorkerSupportsCancellation = true;


            this.backgroundWorker.DoWork += new DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
            this.backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);

            // Recorded before RunWorkerAsync, so the first progress event from this worker already
            // passes the sender check.
            this.currentBackgroundWorker = this.backgroundWorker;
            this.backgroundWorker.RunWorkerAsync(searchCriteria);

            // Hands the worker to DisposalQueue, whose count is the one checked before an
            // auto-refresh runs.
            DisposalQueue.AddBackgroundWorkerToDispose(backgroundWorker);
        }

        /// <summary>
        /// Loads children for parentNode synchronously on the calling thread. Its existing children
        /// are cleared and each loaded object becomes a child node. virtualList and the worker are
        /// not touched.
        /// </summary>
        public void StartSubSearch(GalnoBex.Data.IDatabaseConnectionFactory factory, TreeListViewControls.Node parentNode, ITreeColumnController columnController, GalnoBex.Data.ISearchCriteria searchCriteria)
        {
            if (this.columnController != columnController)
            {
                this.columnController = columnController;
                RefreshColumns();
            }
            searchCriteria.Factory = factory;
            List<ILoader> searchList = searchCriteria.GetList<ILoader>();

            parentNode.Nodes.Clear();
            foreach (ILoader obj in searchList)
            {
                TreeListViewControls.Node node = AddVirtualItem(obj);
                // Set after AddVirtualItem, so with AutoExpand the expand notification has already
                // been raised for this node.
                node.HasChildren = false;
                parentNode.Nodes.Add(node);
            }
        }
        /// <summary>
        /// Rebuilds the tree's columns from the controller; with no controller, the tree is left
        /// with no columns. Hidden columns are added with width 0 rather than skipped, so tree
        /// column indexes match the controller's column numbers.
        /// </summary>
        protected void RefreshColumns()
        {
            this.lvResults.Columns.Clear();
            if (this.columnController == null)
            {
                return;
            }
            this.columnController.InitImageList(imageList);
            for (int i = 0; i < this.columnController.ColumnCount; i++)
            {
                int width = 0;
                bool isVisible = false;
                object colTag = null;
                string header = this.columnController.GetHeader(i, out width, out isVisible, out colTag);
                TreeListViewControls.TreeListColumn col = this.lvResults.Columns.Add(header, width, this.columnController.GetAlignment(i));
                col.Tag = colTag;
                if (!isVisible)
                {
                    col.Width = 0;
                }
            }
        }

        /// <summary>
        /// Requests cancellation of the worker held in backgroundWorker and then forgets it. If
        /// there is no worker, or it is already pending cancellation, nothing happens. The worker
        /// stops at its next CancellationPending check inside the read loop.
        /// </summary>
        public void StopSearch()
        {
            if (backgroundWorker != null && backgroundWorker.CancellationPending == false)
            {
                backgroundWorker.CancelAsync();
                backgroundWorker = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It opens a connection, runs GetSQL plus the where clause
        /// with its parameters, and buffers each reader row in resultList. Once the buffer reaches
        /// 1000 rows it asks for a flush through ReportProgress. The connection goes back to the
        /// factory on every exit.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {

            this.hasError = false;
            this.lastError = "";
            string sql = "";
            try
            {
                BackgroundWorker worker = (BackgroundWorker)sender;
                ISearchCriteria search = (ISearchCriteria)e.Argument;
                Guid searchGuid = search.SearchGuid;
                List<object> sharedResults = new List<object>();

                DbConnection conn = search.Factory.CreateConnection();
                try
                {
                    // Runs before the Guid check, so even a superseded worker updates
                    // lastSearchDate.
                    lastSearchDate = SqlUtils.GetDate(conn, null);
                    // Guid.Empty counts as always current, so criteria that were never given a
                    // Guid are never stopped by this check.
                    if (!searchGuid.Equals(currentSearch) &&
                        !searchGuid.Equals(Guid.Empty))
                    {
                        return;
                    }


                    Dictionary<string, object> parameters;
                    sql = search.GetSQL();
                    sql += search.GetWhereClause(out parameters);
                    int progress = 0;
                    int start = 0;

                    using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, null, sql, parameters))
                    {
                        int retryCount = 0;
                        while (reader.Read())
                        {

                            ILoader result = search.GetObjectFromReader(reader);

                            // While the buffer holds 1000 or more rows, the worker sleeps 100 ms
                            // at a time so the UI thread can drain it. retryCount is not reset per
                            // row, so after ten sleeps in one run this loop no longer waits.
                            while (resultList.Count >= 1000)
                            {
                                retryCount++;
                                if (retryCount > 10)
                                    break;
                                System.Threading.Thread.Sleep(100);
                                if (!searchGuid.Equals(currentSearch) && !searchGuid.Equals(Guid.Empty))
                                {
                                    return;
                                }
                            }
                            lock (virtualList)
                            {
                                resultList.Add(result);
                            }

                            // progress and start both equal the buffer size, so the percentage
                            // below is always 100, for example 1000 * 100 / 1000. The division
                            // runs only when the count is at least 1000, so the divisor is never
                            // zero.
                            progress = resultList.Count;
                            start = resultList.Count;
                            SearchProgressState state = new SearchProgressState(result, resultList.Count, resultList.Count, false);
                            // Below 1000 buffered rows no progress is reported here, so smaller
                            // results first appear through the report after the reader ends.
                            if (resultList.Count >= 1000)
                            {
                                worker.ReportProgress(progress * 100 / start, state);
                            }
                            // On cancel the read loop ends, and the report after the loop still
                            // runs with CancellationPending in its state.
                            if (state.isCancelled || worker.CancellationPending)
                            {
                                worker.CancelAsync();
                                break;
                            }
                            if (!searchGuid.Equals(currentSearch) && !searchGuid.Equals(Guid.Empty))
                            {
                                return;
                            }
                        }
                    }
                    if (!searchGuid.Equals(currentSearch) && !searchGuid.Equals(Guid.Empty))
                    {
                        return;
                    }
                    // This state has no single result, so ProgressChanged handles it in its
                    // flush-or-begin branches. It also becomes e.Result, whose flag gives
                    // RunWorkerCompleted its cancelled text.
                    e.Result = new SearchProgressState(null, sharedResults.Count, sharedResults.Count, worker.CancellationPending);
                    worker.ReportProgress(sharedResults.Count, (SearchProgressState)e.Result);
                }
                finally
                {
                    // Runs on every exit, including the early returns for a superseded Guid.
                    search.Factory.DisposeConnection(conn);
                }
            }
            catch (Exception ex)
            {
                // A superseded worker's error belongs to no search on show, and leaves the
                // current worker's flag alone.
                if (sender != currentBackgroundWorker)
                {
                    return;
                }
                // The message includes the SQL built so far, which is empty if the failure came
                // before GetSQL returned.
                hasError = true;
                    lastError = "Error in TreeListViewSearchCriteria: \r\n" +
                    "SQL: " + sql + "\r\n" +
                    "Exception Source: " + ex.Source + "\r\n" +
                    "Exception Message: " + ex.Message + "\r\n" +
                    "Stack Trace: " + ex.StackTrace + "\r\n";
            }
        }


        /// <summary>
        /// The error check comes before the sender check. Only the current worker sets the error.
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the thread that started the worker. An error is reported first; after that,
            // only the current worker's events are handled.
            bool isCancelled = false;
            if (hasError)
            {
                DoUpdateEvent(0, 0, lastError, GalnoBex.Threading.UpdateStatus.Error, this, ref isCancelled);
                return;
            }
            if (sender != currentBackgroundWorker)
            {
                return;
            }


            SearchProgressState state = (SearchProgressState)e.UserState;
            bool doAdd = false;
            string progressDisplay = "Beginning Search...";
            // A state with neither result nor results forces a flush even when fewer than 1000
            // rows are buffered.
            if (state.result == null && state.results == null)
            {
                doAdd = true;
            }
            else if (state.result == null)
            {
                // With results but no single result, only a "Beginning Search..." status goes out.
                // A subscriber that cancels stops the search.
                DoUpdateEvent(0, 0, progressDisplay, GalnoBex.Threading.UpdateStatus.Running, null, ref isCancelled);
                if (isCancelled)
                {
                    StopSearch();
                }
                return;
            }
            // Batch rule: the event raised when the buffer reaches 1000 flushes however many rows
            // are buffered by the time it runs.
            if (resultList.Count >= 1000)
            {
                doAdd = true;
            }
            if (doAdd)
            {
                // This adds the results to the list and clears the searches for the next query.
                // Copy and clear share one hold of the lock the worker uses to add, so no row is
                // lost between them.
                lock (virtualList)
                {
                    AddRangeRemoveDuplicates(this.resultList);
                    resultList.Clear();
                }

                progressDisplay = "Searching, ";
                // progress is the value the state carried, and the total is the number of rows now
                // shown.
                DoUpdateEvent(state.progress, virtualList.Count, progressDisplay + virtualList.Count.ToString() + " found", GalnoBex.Threading.UpdateStatus.Running, null, ref isCancelled);
                if (isCancelled)
                {
                    StopSearch();
                }
            }
        }
        /// <summary>
        /// Adds each buffered object to virtualList and the tree, going through the duplicate check
        /// when RemoveDuplicates is on. Taking the lock again inside ProgressChanged's lock is
        /// allowed because C# locks are re-entrant on the same thread.
        /// </summary>
        protected void AddRangeRemoveDuplicates(List<object> resultList)
        {
            lock (virtualList)
            {
                if (removeDuplicates)
                {
                    foreach (object result in resultList)
                    {
                        AddItemRemoveDuplicate(result);
                    }
                }
                else
                {
                    virtualList.AddRange(resultList);
                    foreach (object item in resultList)
                    {
                        lvResults.Nodes.Add(AddVirtualItem(item));
                    }
                }
            }
        }
        /// <summary>
        /// Scans virtualList for the first item IsEqual to result. A match is replaced in place and
        /// its node is retagged and redrawn; otherwise result is appended with a new node. For
        /// example, with [A, B] and B2 equal to B, the list becomes [A, B2] and B's row shows B2.
        /// The scan is linear for each added item.
        /// </summary>
        protected void AddItemRemoveDuplicate(object result)
        {                                       
            // Any exception, such as one from IsEqual or the node lookup, ends the call without
            // any report.
            try
            {
                object newItem = result;
                for (int i = 0; i < virtualList.Count; i++)
                {
                    object item = virtualList[i];
                    if (searchCriteria.IsEqual(item, newItem))
                    {
                        virtualList[i] = newItem;
                        TreeListViewControls.Node node = lvResults.Nodes.Find(n => n.Tag == item);
                        node.Tag = newItem;
                        RefreshItem(node);
                        return;
                    }
                }
                virtualList.Add(result);
                lvResults.Nodes.Add(AddVirtualItem(result));
                
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reports the end of a run. An error is reported first. Otherwise, for the current worker
        /// only, it reports "Found n", with a "Cancelled - " prefix when the state says so. The
        /// sort and redraw in the outer finally run for every worker, superseded ones included.
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            threadCount--;

            try
            {
                // This return happens before the inner try, so only paths that pass this check
                // reach the Dispose call below.
                if (hasError)
                {
                    bool isCancelled = false;
                    DoUpdateEvent(0, 0, lastError, GalnoBex.Threading.UpdateStatus.Error, this, ref isCancelled);
                    return;
                }
                try
                {
                    if (sender != currentBackgroundWorker)
                    {
                        return;
                    }
                    SearchProgressState state = (SearchProgressState)e.Result;
                    string cancelText = "";
                    if (state.isCancelled)
                    {
                        cancelText = "Cancelled - ";
                    }
                    bool isCancelled = false;
                    DoUpdateEvent(virtualList.Count, virtualList.Count, cancelText + "Found " + virtualList.Count.ToString(), GalnoBex.Threading.UpdateStatus.Completed, null, ref isCancelled);
                }
                finally 
                {
                    ((BackgroundWorker)sender).Dispose();
                }
            }
            finally
            {
                DoSort();
                lvResults.Invalidate();
            }
        }
        /// <summary>
        /// Sorts virtualList with ColumnSorter and the tree's nodes with TreeColumnSorter, but only
        /// when the controller has a ColumnSorter. With exactly one top-level node, a blank node
        /// from AddVirtualItem(null) is added and removed at once, leaving the tree as it was.
        /// </summary>
        public void DoSort()
        {
            if (this.columnController.ColumnSorter != null)
            {
                virtualList.Sort(this.columnController.ColumnSorter);
                lvResults.Nodes.Sort(this.columnController.TreeColumnSorter);
                lvResults.Invalidate();
            }
            if (lvResults.Nodes.Count == 1)
            {
                TreeListViewControls.Node node = AddVirtualItem(null);
                lvResults.Nodes.Add(node);
                lvResults.Nodes.Remove(node);
            }
        }

        /// <summary>
        /// Clicking the sort column flips its order, and clicking another column makes it the sort
        /// column in ascending order. For example, when sorted by column 2 ascending, a click on 2
        /// gives descending and a click on 3 gives column 3 ascending. The list is then re-sorted
        /// and ColumnClick subscribers are told.
        /// </summary>
        protected void lvResults_ColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
        {
            if (this.columnController.ColumnSorter == null)
            {
                return;
            }
            if (e.Column == this.columnController.ColumnSorter.SortColumn)
            {
                if (this.columnController.ColumnSorter.Order == SortOrder.Ascending)
                    columnController.ColumnSorter.Order = SortOrder.Descending;
                else
                    columnController.ColumnSorter.Order = SortOrder.Ascending;
            }
            else
            {
                columnController.ColumnSorter.SortColumn = e.Column;
                columnController.ColumnSorter.Order = SortOrder.Ascending;
            }

            DoSort();
            DoColumnClick(sender,e);
        }

        public event System.Windows.Forms.ColumnClickEventHandler ColumnClick;

        protected void DoColumnClick(object sender, System.Windows.Forms.ColumnClickEventArgs e)
        {
            if (this.ColumnClick != null)
            {
                this.ColumnClick(sender, e);
            }
        }
    }
}
