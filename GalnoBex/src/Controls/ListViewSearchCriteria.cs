/*
 * Shows search results in a virtual-mode list view that is fed by a background database read.
 * StartSearch stores the column controller and criteria, empties the view for a fresh search and
 * starts a BackgroundWorker. Its DoWork reads rows into resultList, a shared buffer, and
 * ProgressChanged, on the UI thread, moves that buffer into virtualList in batches.
 * RunWorkerCompleted then reports the final count and sorts. The list view holds no items itself:
 * it asks RetrieveVirtualItem for each row it paints, and RefreshItem builds that row from the
 * column controller. A search GUID and the currentBackgroundWorker reference let the handlers
 * ignore workers that a later StartSearch has superseded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GalnoBex.Controls
{
    public partial class ListViewSearchCriteria : UserControl
    {
        /// <summary>
        /// Supplies headers, cell text, row colour, images and the sorter. StartSearch sets it.
        /// While it is null, RefreshItem leaves rows empty and RefreshColumns leaves the list view
        /// with no columns.
        /// </summary>
        private IColumnController columnController;
        private GalnoBex.Data.ISearchCriteria searchCriteria;
        private GalnoBex.Data.IDatabaseConnectionFactory factory;

        /// <summary>
        /// Buffer filled by the worker thread and drained by the UI thread in ProgressChanged; each
        /// change to it takes a lock on the list. The worker waits while the buffer holds 1000 or
        /// more entries.
        /// </summary>
        private List<object> resultList = new List<object>(100);
        /// <summary>
        /// Backing store for the virtual list view: row i on screen is virtualList[i].
        /// lvResults.VirtualListSize must be set after each change so the two stay in step.
        /// </summary>
        private List<object> virtualList = new List<object>(100);
        /// <summary>
        /// Cleared at the start of every search that is not an auto refresh; otherwise it is only
        /// exposed through AddedItems.
        /// </summary>
        private List<object> addedItems = new List<object>();
        private string lastError = "";

        /// <summary>
        /// Set by each worker from SqlUtils.GetDate on its own connection, before the query runs.
        /// </summary>
        public DateTime lastSearchDate = DateTime.MinValue;
        /// <summary>
        /// Changes only for searches that are not auto refreshes. A worker whose criteria carry a
        /// different non-empty GUID stops at its next check.
        /// </summary>
        private Guid currentSearch = Guid.Empty;

        public ListViewSearchCriteria()
        {
            InitializeComponent();
            this.SetDoubleBuffered();
            this.lvResults.SetDoubleBuffered();
            // Needed because the designer turns on VirtualMode: the list view asks for every row
            // it paints through this event.
            this.lvResults.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(lvResults_RetrieveVirtualItem);
            this.lvResults.ColumnWidthChanging += new ColumnWidthChangingEventHandler(lvResults_ColumnWidthChanging);
        }

        /// <summary>
        /// The worker that StopSearch can cancel; it is set to null once cancellation has been
        /// requested.
        /// </summary>
        private System.ComponentModel.BackgroundWorker backgroundWorker;
        /// <summary>
        /// The worker of the latest StartSearch. The handlers compare their sender with it to
        /// ignore events from superseded workers. Unlike backgroundWorker, StopSearch does not
        /// clear it.
        /// </summary>
        private System.ComponentModel.BackgroundWorker currentBackgroundWorker;
        /// <summary>
        /// Shared by all workers: each DoWork clears it when it starts, and only the current worker
        /// sets it.
        /// </summary>
        private bool hasError = false;

        /// <summary>
        /// When true, an item that searchCriteria.IsEqual finds equal to an existing entry replaces
        /// that entry instead of being appended.
        /// </summary>
        private bool removeDuplicates = false;
        public bool HasError
        {
            get
            {
                return hasError;
            }
        }


        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public new bool MultiSelect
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
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public bool RemoveDuplicates
        {
            get { return removeDuplicates; }
            set { removeDuplicates = value; }
        }

        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public List<object> AddedItems
        {
            get { return addedItems; }
            set { addedItems = value; }
        }

        public int Count
        {
            get
            {
                return virtualList.Count;
            }
        }

        public int SelectedCount
        {
            get
            {
                return this.lvResults.SelectedIndices.Count;
            }
        }
        public object GetItem(int index)
        {
            return virtualList[index];
        }

        public object GetSelectedItem(int index)
        {
            return this.GetSelectedItem<object>(index);
        }
        /// <summary>
        /// SelectedIndices holds positions in virtualList, so index is a position within the
        /// selection. For example, index 0 with rows 4 and 9 selected returns virtualList[4]. The
        /// cast throws if the item is not a T.
        /// </summary>
        public T GetSelectedItem<T>(int index)
        {
            return (T)virtualList[this.lvResults.SelectedIndices[index]];
        }
        public List<T> GetSelectedItemList<T>()
        {
            // Builds the list by mapping each selection position, from 0 to SelectedCount - 1,
            // through GetSelectedItem<T>.
            int listSize = this.SelectedCount;
            List<T> returnList = new List<T>(listSize);
            for (int index = 0; index < listSize; index++)
            {
                returnList.Add(GetSelectedItem<T>(index));
            }
            return returnList;
        }
        public List<object> GetSelectedItemList()
        {
            return GetSelectedItemList<object>();
        }

        public ListView ListView
        {
            get { return lvResults; }
        }

        private void RefreshItem(ListViewItem item)
        {
            // The Tag holds the data object that AddVirtualItem put there.
            object itemObject = item.Tag;
            if (this.columnController == null)
            {
                return;
            }
            // Column 0 writes into the item itself (SubItems[0]). Each later column, shown or
            // hidden, adds one subitem, so the subitem count equals ColumnCount.
            bool first = false;
            for (int i = 0; i < this.columnController.ColumnCount; i++)
            {
                int width; bool show; object tag;
                this.columnController.GetHeader(i, out width, out show, out tag);
                // The row colour is set once, on the first shown column. If no column is shown,
                // BackColor keeps its default.
                if (show)
                {
                    if (!first)
                    {
                        item.BackColor = this.columnController.GetBackColor(itemObject);
                        first = true;
                    }
                    if (i == 0)
                    {
                        item.Text = this.columnController.GetDisplay(itemObject, i, out tag);
                        item.SubItems[0].Tag = tag;
                    }
                    else
                    {
                        item.SubItems.Add(this.columnController.GetDisplay(itemObject, i, out tag)).Tag = tag;
                    }
                }
                else if (i > 0)
                {
                    // A hidden column still gets an empty subitem so that subitem i stays lined up
                    // with column i.
                    item.SubItems.Add("").Tag = null;
                }
            }
        }

        /// <summary>
        /// Builds a new ListViewItem on every call and caches nothing, so rows always follow the
        /// controller's current columns.
        /// </summary>
        public ListViewItem AddVirtualItem(object data)
        {
            ListViewItem item = new ListViewItem();
            item.Tag = data;
            this.RefreshItem(item);
            return item;
        }

        /// <summary>
        /// This method should be used to add an item to the list in order to support virtual mode.
        /// All data should be passed in as an object.  The column controller will display it if necessary
        /// </summary>
        /// <param name="data">Object</param>
        /// <returns>index of the newly added object</returns>
        public int AddItem(object data)
        {
            // The lock covers both the add and the size update, the same lock that RemoveItem and
            // AddRangeRemoveDuplicates take.
            lock (virtualList)
            {
                if (this.removeDuplicates)
                {
                    AddItemRemoveDuplicate(data);
                }
                else
                {
                    this.virtualList.Add(data);
                    DoVirtualItemAdded(data);
                }
                this.lvResults.VirtualListSize = this.virtualList.Count;
                // Returns the last index. When a duplicate replaced an earlier entry the list does
                // not grow, so the value returned is the index of the last entry, not of the
                // replaced one.
                return this.virtualList.Count - 1;
            }
        }

        /// <summary>
        /// Add an item
        /// </summary>
        /// <param name="data"></param>
        /// <param name="doUpdateEvent">Do updateEvent to show how many items were found</param>
        /// <returns>Index of item added</returns>
        public int AddItem(object data, bool doUpdateEvent)
        {
            int index = this.AddItem(data);
            if (doUpdateEvent)
            {
                // UpdateFound reports the count as a Completed status, for example "Found 12".
                this.UpdateFound();
            }
            return index;
        }

        /// <summary>
        /// Remove item
        /// </summary>
        /// <param name="data">object to be removed</param>
        public void RemoveItem(object data)
        {
            lock (virtualList)
            {
                // Remove takes out only the first entry that Equals data, and does nothing if no
                // entry does.
                this.virtualList.Remove(data);
                this.lvResults.VirtualListSize = this.virtualList.Count;
            }
        }

        /// <summary>
        /// Update the found message
        /// </summary>
        public void UpdateFound()
        {
            bool isCancelled = false;
            // Progress and total are both the current count, so 42 rows give the status "Found
            // 42".
            DoUpdateEvent(this.virtualList.Count, this.virtualList.Count, "Found " + this.virtualList.Count, GalnoBex.Threading.UpdateStatus.Completed, null, ref isCancelled);
        }

        private int InsertItem(object data, int index)
        {
            this.virtualList.Insert(index, data);
            this.lvResults.VirtualListSize = this.virtualList.Count;
            return index;
        }

        public void RemoveItemDep(int index)
        {
            this.virtualList.RemoveAt(index);
            this.lvResults.VirtualListSize = this.virtualList.Count;
        }
        public void RemoveSelectedItem(int index)
        {
            // index is a position within the selection; SelectedIndices maps it to the row in
            // virtualList.
            this.virtualList.RemoveAt(this.lvResults.SelectedIndices[index]);
            this.lvResults.VirtualListSize = this.virtualList.Count;
        }
        public void ClearSelection()
        {
            this.lvResults.SelectedIndices.Clear();
        }

        public void StartSearch(GalnoBex.Data.IDatabaseConnectionFactory factory, IColumnController columnController, GalnoBex.Data.ISearchCriteria searchCriteria, bool forAutoRefresh)
        {
            // Duplicate removal follows forAutoRefresh: auto refreshes merge into the existing
            // rows, fresh searches append.
            this.StartSearch(factory, columnController, searchCriteria, forAutoRefresh, forAutoRefresh);
        }
        public void StartSearch(GalnoBex.Data.IDatabaseConnectionFactory factory, IColumnController columnController, GalnoBex.Data.ISearchCriteria searchCriteria, bool forAutoRefresh, bool removeDuplicates)
        {
            // Columns are rebuilt only when a different controller object is passed.
            if (this.columnController != columnController)
            {
                this.columnController = columnController;
                this.RefreshColumns();
            }

            // An auto refresh is skipped while more than 100 workers wait in DisposalQueue. Any
            // controller change above has already taken effect by then.
            if (forAutoRefresh && GalnoBex.Threading.DisposalQueue.GetBackgroundWorkerCount() > 100)
            {
                return;
            }
            this.searchCriteria = searchCriteria;

            this.forAutoRefresh = forAutoRefresh;

            this.searchCriteria.ForAutoRefresh = forAutoRefresh;
            this.RemoveDuplicates = removeDuplicates;
            // Cancels the previous worker before the new one is made. That worker can keep running
            // until its next cancellation check; the GUID and sender checks keep its output out of
            // the view.
            this.StopSearch();
            searchCriteria.Factory = factory;
            // A fresh search empties the view, the column filter, the buffer and addedItems, and
            // gets a new GUID. An auto refresh keeps the rows and the GUID, so its results join
            // the existing list.
            if (!forAutoRefresh)
            {
                addedItems.Clear();
                this.lvResults.Items.Clear();
                this.lvResults.ColumnFilterClear();
                this.lvResults.VirtualListSize = 0;
                this.virtualList.Clear();
                // Locked because a worker that has not yet stopped may still be adding to the
                // buffer.
                lock (this.resultList)
                {
                    this.resultList.Clear();
                }
                currentSearch = Guid.NewGuid();
                searchCriteria.SearchGuid = currentSearch;
            }
            backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(backgroundWorker_DoWork);
            backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);

            // Recorded before the worker starts, so its very first event already counts as
            // current.
            this.currentBackgroundWorker = this.backgroundWorker;

            this.backgroundWorker.RunWorkerAsync(searchCriteria);
            // The worker is handed to DisposalQueue, whose count gates auto refreshes above.
            GalnoBex.Threading.DisposalQueue.AddBackgroundWorkerToDispose(backgroundWorker);
        }

        private void RefreshColumns()
        {
            // Columns are recreated in controller order so that column i matches subitem i built
            // by RefreshItem.
            this.lvResults.Columns.Clear();
            if (this.columnController == null)
            {
                return;
            }
            // Lets the controller fill the small image list that the rows use.
            this.columnController.InitImageList(this.imageList);
            for (int i = 0; i < this.columnController.ColumnCount; i++)
            {
                int width; bool show; object tag;
                string header = this.columnController.GetHeader(i, out width, out show, out tag);
                ColumnHeader column = this.lvResults.Columns.Add(header, width);
                column.Tag = tag;
                if (!show)
                {
                    // A hidden column keeps its place at width 0. ColumnWidthChanging keeps tagged
                    // columns at that width.
                    column.Width = 0;
                }
            }
        }

        public void StopSearch()
        {
            // Cancellation is only a request: DoWork sees it at the next row it reads.
            if (this.backgroundWorker != null)
            {
                if (!this.backgroundWorker.CancellationPending)
                {
                    this.backgroundWorker.CancelAsync();
                    // Dropping the reference makes a second StopSearch do nothing;
                    // currentBackgroundWorker still points at the cancelled worker.
                    this.backgroundWorker = null;
                }
            }
        }

        /// <summary>
        /// Set by StartSearch for the search being started.
        /// </summary>
        private bool forAutoRefresh = false;
        private void backgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Every worker clears the shared error fields when it starts, a superseded one
            // included.
            this.hasError = false;
            this.lastError = "";
            string SQL = "";
            try
            {
                System.ComponentModel.BackgroundWorker backgroundWorker = (System.ComponentModel.BackgroundWorker)sender;
                GalnoBex.Data.ISearchCriteria searchCriteria = (GalnoBex.Data.ISearchCriteria)e.Argument;

                // The GUID is captured at the start. Each check below stops the read once a newer
                // fresh search has replaced currentSearch; Guid.Empty skips these checks.
                Guid guid = searchCriteria.SearchGuid;

                List<object> results = new List<object>();
                DbConnection cat = searchCriteria.Factory.CreateConnection();
                try
                {
                    this.lastSearchDate = GalnoBex.Data.SqlUtils.GetDate(cat, null);
                    if (!guid.Equals(this.currentSearch) && !guid.Equals(Guid.Empty))
                    {
                        //stop updating the list view
                        return;
                    }

                    Dictionary<string, object> parameters = new Dictionary<string, object>();

                    SQL = searchCriteria.GetSQL();
                    // GetWhereClause appends the filter text and fills the parameters that are
                    // passed to the reader.
                    SQL += searchCriteria.GetWhereClause(out parameters);
                    int max = 0;
                    int total = 0;
                    GalnoBex.Threading.SearchProgressState currentResult;
                    using (DbDataReader reader = GalnoBex.Data.ConnectionUtils.ExecuteDataReader(cat, null, SQL, parameters))
                    {
                        int errorCount = 0;
                        while (reader.Read())
                        {
                            object result = searchCriteria.GetObjectFromReader(reader);

                            // While the buffer holds 1000 or more items, the reader sleeps 100 ms
                            // at a time until the UI thread drains it. errorCount is counted over
                            // the whole read, so after 50 waits in total, about 5 seconds, it
                            // stops waiting and goes on adding.
                            while (this.resultList.Count >= 1000)
                            {
                                errorCount++;
                                if (errorCount > 50)
                                {
                                    break;
                                }
                                System.Threading.Thread.Sleep(100);
                                if (!guid.Equals(this.currentSearch) && !guid.Equals(Guid.Empty))
                                {
                                    //stop updating the list view
                                    return;
                                }
                            }
                            lock (this.resultList)
                            {
                                this.resultList.Add(result);
                            }

                            // max and total are both the buffer count, so the percentage reported
                            // below is always 100. ProgressChanged works from the buffer count,
                            // not from this number.
                            max = this.resultList.Count;
                            total = this.resultList.Count;
                            currentResult = new GalnoBex.Threading.SearchProgressState(result, total, max, false);
                            // Progress is only reported when the buffer is full. A search with
                            // fewer than 1000 rows therefore shows nothing until the final report
                            // after the loop.
                            if (this.resultList.Count >= 1000)
                                backgroundWorker.ReportProgress(max * 100 / total, currentResult);
                            // Either a cancelled state or a pending CancelAsync ends the read, and
                            // the final report below still runs.
                            if (currentResult.isCancelled || backgroundWorker.CancellationPending)
                            {
                                backgroundWorker.CancelAsync();
                                break;
                            }
                            if (!guid.Equals(this.currentSearch) && !guid.Equals(Guid.Empty))
                            {
                                return;
                            }
                        }
                    }
                    if (!guid.Equals(this.currentSearch) && !guid.Equals(Guid.Empty))
                    {
                        return;
                    }

                    // Sent after the reader closes, also after a cancel, so the UI thread can move
                    // the rows that are still in the buffer.
                    e.Result = new GalnoBex.Threading.SearchProgressState((List<object>)null, results.Count, results.Count, backgroundWorker.CancellationPending);
                    backgroundWorker.ReportProgress(results.Count, (GalnoBex.Threading.SearchProgressState)e.Result);
                }
                finally
                {
                    // The connection goes back to the factory on every path, the early GUID
                    // returns included.
                    searchCriteria.Factory.DisposeConnection(cat);
                }
            }
            catch (Exception ex)
            {
                // A superseded worker's error belongs to no search on show, and leaves the
                // current worker's flag alone.
                if (sender != this.currentBackgroundWorker)
                {
                    return;
                }
                this.hasError = true;
                // The message carries the SQL text and stack trace. It is logged at Debug level,
                // and ProgressChanged or RunWorkerCompleted passes it on as an Error update.
                this.lastError = "Error in ListViewSearchCriteria: \r\nSQL: " + SQL + "\r\nException Source: " + ex.Source + "\r\nException Message: " + ex.Message + "\r\nStack Trace: " + ex.StackTrace + "\r\n";
                GalnoBex.Logging.ApplicationLogs.AddLog("ListViewSearchCriteria", this.lastError, Microsoft.Extensions.Logging.LogLevel.Debug);
            }
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            bool isCancelled = false;

            // The error check comes before the sender check. Only the current worker sets the
            // error flag.
            if (this.hasError)
            {
                DoUpdateEvent(0, 0, this.lastError, GalnoBex.Threading.UpdateStatus.Error, this, ref isCancelled);
                return;
            }

            if (sender != this.currentBackgroundWorker)
            {
                return;
            }
            // The UserState is the state that DoWork passed to ReportProgress.
            GalnoBex.Threading.SearchProgressState result = (GalnoBex.Threading.SearchProgressState)e.UserState;
            bool addResults = false;
            // A state with neither a single result nor a result list is treated as the end of the
            // read, and the buffer is drained whatever its size.
            if (result.result == null && result.results == null)
            {
                //finished
                addResults = true;
            }
            else if (result.result == null)
            {
                // A state with a list but no single result is shown as the start of the search,
                // and the event's subscriber may cancel it.
                string status = "Beginning Search...";
                DoUpdateEvent(0, 0, status, GalnoBex.Threading.UpdateStatus.Running, null, ref isCancelled);
                if (isCancelled)
                {
                    this.StopSearch();
                }
                return;
            }
            // Otherwise the buffer is drained only once it is full, the point at which the worker
            // reports.
            if (this.resultList.Count >= 1000)
            {
                addResults = true;
            }
            if (!addResults)
            {
                return;
            }
            // Holding the lock across the copy and the Clear stops the worker from adding in
            // between; such an item would be cleared without ever being copied.
            lock (this.resultList)
            {
                this.AddRangeRemoveDuplicates(resultList);
                this.resultList.Clear();
            }

            string searching = "Searching, ";

            // The subscriber can cancel through the event args, which then stops the worker.
            DoUpdateEvent(result.progress, result.total, searching + result.progress.ToString() + " found", GalnoBex.Threading.UpdateStatus.Running, null, ref isCancelled);
            if (isCancelled)
            {
                this.StopSearch();
            }
        }

        private void AddRangeRemoveDuplicates(List<object> resultList)
        {
            // Runs under the virtualList lock so it cannot interleave with AddItem or RemoveItem.
            lock (virtualList)
            {
                if (this.removeDuplicates)
                {
                    foreach (object result in resultList)
                    {
                        AddItemRemoveDuplicate(result);
                    }
                }
                else
                {
                    // Without duplicate removal the whole batch is appended, and VirtualItemAdded
                    // is raised once for each item.
                    this.virtualList.AddRange(resultList.ToArray());
                    DoVirtualItemsAdded(resultList);
                }
                try
                {
                    // If setting the size throws, the size is reset to 0 and set again; a second
                    // failure is swallowed.
                    this.lvResults.VirtualListSize = this.virtualList.Count;
                }
                catch (Exception)
                {
                    try
                    {
                        this.lvResults.VirtualListSize = 0;
                        this.lvResults.VirtualListSize = this.virtualList.Count;
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Linear scan: each item is compared with every entry through searchCriteria.IsEqual, so n
        /// new items against m rows cost about n×m comparisons. A match is replaced in place, keeps
        /// its row and raises no VirtualItemAdded.
        /// </summary>
        private void AddItemRemoveDuplicate(object result)
        {
            // Any exception, from IsEqual or from a VirtualItemAdded handler, is swallowed, and
            // the item may be left out.
            try
            {
                object resultObject = result;
                for (int i = 0; i < virtualList.Count; i++)
                {
                    object compareTo = virtualList[i];
                    if (this.searchCriteria.IsEqual(compareTo, resultObject))
                    {
                        this.virtualList[i] = result;
                        return;
                    }
                }
                this.virtualList.Add(result);
                DoVirtualItemAdded(result);
            }
            catch (Exception)
            {

            }
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // On error the status is reported and the inner block, with its sender check and
                // Dispose, is skipped. The outer finally still sorts.
                if (this.hasError)
                {
                    bool isCancelled = false;
                    DoUpdateEvent(0, 0, this.lastError, GalnoBex.Threading.UpdateStatus.Error, this, ref isCancelled);
                    return;
                }
                try
                {
                    // A superseded worker reports no status, but its handler still reaches the
                    // sort below.
                    if (sender != this.currentBackgroundWorker)
                    {
                        return;
                    }

                    GalnoBex.Threading.SearchProgressState result = (GalnoBex.Threading.SearchProgressState)e.Result;

                    string cancelled = "";
                    if (result.isCancelled)
                    {
                        cancelled = "Cancelled - ";
                    }
                    bool isCancelled = false;
                    // A cancelled search that holds 250 rows, for example, reports "Cancelled -
                    // Found 250".
                    DoUpdateEvent(virtualList.Count, virtualList.Count, cancelled + "Found " + Convert.ToString(virtualList.Count), GalnoBex.Threading.UpdateStatus.Completed, null, ref isCancelled);
                }
                finally
                {
                    ((System.ComponentModel.BackgroundWorker)sender).Dispose();
                }
            }
            finally
            {
                // Sorting runs after every completion, whether or not the worker is current.
                // Invalidate then repaints the rows from the sorted list.
                if (this.columnController.ColumnSorter != null)
                {
                    this.virtualList.Sort(this.columnController.ColumnSorter);
                }
                this.lvResults.Invalidate();
            }
        }

        public void DoSort()
        {
            // Sorts only when the controller provides a sorter; otherwise nothing is sorted and
            // nothing is repainted.
            if (this.columnController.ColumnSorter != null)
            {
                this.virtualList.Sort(this.columnController.ColumnSorter);
                this.lvResults.Invalidate();
            }
        }
        private void lvResults_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (this.columnController.ColumnSorter == null) 
            {
                return;
            }
            // A click on the sorted column flips the order; a click on another column sorts that
            // column ascending. For example, with column 2 sorted ascending, a second click on 2
            // gives descending, and a click on 3 gives column 3 ascending.
            if (e.Column == this.columnController.ColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (this.columnController.ColumnSorter.Order == SortOrder.Ascending)
                {
                    this.columnController.ColumnSorter.Order = SortOrder.Descending;
                }
                else
                {
                    this.columnController.ColumnSorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                this.columnController.ColumnSorter.SortColumn = e.Column;
                this.columnController.ColumnSorter.Order = SortOrder.Ascending;
            }

            // Perform the sort with these new sort options.
            this.virtualList.Sort(this.columnController.ColumnSorter);
            // Only virtualList is sorted; Invalidate makes the view request its rows again.
            this.lvResults.Invalidate();
            // Outside ColumnClick subscribers run after the sort has been applied.
            DoColumnClick(sender, e);
        }
        private void lvResults_ColumnWidthChanging(object sender, ColumnWidthChangingEventArgs e)
        {
            // Only columns that carry a Tag are guarded.
            if (lvResults.Columns[e.ColumnIndex].Tag == null)
            {
                return;
            }
            // A tagged column that is hidden at width 0 cannot be widened by dragging.
            if (lvResults.Columns[e.ColumnIndex].Width == 0)
            {
                e.NewWidth = 0;
                e.Cancel = true;
                return;
            }
            // A shown tagged column cannot be dragged down to 0, which would make it look hidden.
            if (e.NewWidth == 0)
            {
                e.NewWidth = 1;
                e.Cancel = true;
                return;
            }
        }

        public event System.Windows.Forms.ColumnClickEventHandler ColumnClick;
        /// <summary>
        /// Raised with the inner list view as the sender.
        /// </summary>
        private void DoColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (ColumnClick != null)
            {
                ColumnClick(sender, e);
            }
        }

		private void lvResults_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            // ItemIndex is below VirtualListSize, which is kept equal to virtualList.Count.
            e.Item = this.AddVirtualItem(this.virtualList[e.ItemIndex]);
        }

        /// <summary>
        /// Forwards subscriptions to the inner list view, so handlers see it as the sender; they
        /// are also kept in localDoubleClick.
        /// </summary>
        public new event EventHandler DoubleClick
        {
            add
            {
                this.lvResults.DoubleClick += value;
                this.localDoubleClick += value;
            }
            remove
            {
                this.lvResults.DoubleClick -= value;
                this.localDoubleClick -= value;
            }
        }
        /// <summary>
        /// The same subscription as DoubleClick under another name.
        /// </summary>
        public event EventHandler ListViewDoubleClick
        {
            add
            {
                this.lvResults.DoubleClick += value;
                this.localDoubleClick += value;
            }
            remove
            {
                this.lvResults.DoubleClick -= value;
                this.localDoubleClick -= value;
            }
        }
        private event System.EventHandler localDoubleClick;

        /// <summary>
        /// Handlers get lvResults' own event and are also kept in localSelectedIndexChanged, which
        /// DoSelectedIndexChanged raises with lvResults as the sender.
        /// </summary>
        public event System.EventHandler SelectedIndexChanged
        {
			add
			{
				this.lvResults.SelectedIndexChanged += value;
				this.localSelectedIndexChanged += value;
			}
			remove
			{
				this.lvResults.SelectedIndexChanged -= value;
				this.localSelectedIndexChanged -= value;
			}
        }
        private event System.EventHandler localSelectedIndexChanged;

		public event GalnoBex.Threading.UpdateEventEventHandler UpdateEvent;
		/// <summary>
		/// isCancelled keeps its passed value when there is no subscriber; otherwise it takes the
		/// value a handler set on args.Cancelled.
		/// </summary>
		private void DoUpdateEvent(int progress, int total, string statusDisplay, GalnoBex.Threading.UpdateStatus updateStatus, object tag, ref bool isCancelled)
		{
			if (UpdateEvent != null)
			{
				GalnoBex.Threading.UpdateEventArgs args = new GalnoBex.Threading.UpdateEventArgs(progress, total, statusDisplay, updateStatus, tag);
				UpdateEvent(this, args);
				isCancelled = args.Cancelled;
			}
		}

        private void DoSelectedIndexChanged()
        {
            if (this.localSelectedIndexChanged != null)
            {
                this.localSelectedIndexChanged(this.lvResults, EventArgs.Empty);
            }
        }

        private event System.EventHandler virtualItemAdded;
        public event System.EventHandler VirtualItemAdded
        {
            add
            {
                this.virtualItemAdded += value;
            }
            remove
            {
                this.virtualItemAdded -= value;
            }
        }
        /// <summary>
        /// Raised once for each item, with the item itself as the sender rather than the control.
        /// </summary>
        private void DoVirtualItemsAdded(List<object> items)
        {
            if (virtualItemAdded != null)
            {
                foreach (object item in items)
                {
                    virtualItemAdded(item, EventArgs.Empty);
                }
            }
        }
        private void DoVirtualItemAdded(object item)
        {
            if (virtualItemAdded != null)
            {
                virtualItemAdded(item, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Empty until the current worker fails; it is cleared when the next worker starts.
        /// </summary>
        public string LastError
        {
            get
            {
                return this.lastError;
            }
        }
    }
}
