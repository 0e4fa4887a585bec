/*
 * Adapts a WinForms ListView to the IHtmlList and IHtmlListTotals interfaces so its rows can be
 * rendered as an HTML report. Initialize must run first to attach the list, choose the page
 * orientation and decide whether the widest column becomes a separate full-width row. GetColumns
 * scales the visible column widths to a page width and fills indexMapper. GetDisplay then uses
 * indexMapper to turn an output column number into a ListView subitem index, so GetColumns must
 * run before GetDisplay. GetColumns and GetRowObject move themselves onto the ListView's UI
 * thread, and GetRowObject raises RowObjectDiscovered once per row index.
 */
using GalnoBex.HtmlList.Interfaces;

using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GalnoBex.HtmlList
{
    public class ListViewHtmlListReport : IHtmlList, IHtmlListTotals
    {
        public ListView ListView { get; set; }

        /// <summary>
        /// When true, the widest column is taken out of the normal columns and emitted last as a
        /// full-width row below the others.
        /// </summary>
        bool hasExtraFullRow;

        bool isLandscape;

        /// <summary>
        /// Null when the three-argument Initialize is used; GetTotals returns it as it is.
        /// </summary>
        Dictionary<string, string> totals;

        private event EventHandler rowObjectDiscovered;

        public event EventHandler RowObjectDiscovered
        {
            add { rowObjectDiscovered += value; }
            remove { rowObjectDiscovered -= value; }
        }

        /// <summary>
        /// Row indexes already reported. Initialize clears it, so a re-initialized report raises
        /// the event again.
        /// </summary>
        List<int> discoveredIndexes = new List<int>();

        private void DoRowObjectDiscovered(object sender, int rowIndex)
        {
            // Indexes are recorded only while someone is subscribed, so rows fetched before any
            // subscriber attaches will still raise the event later.
            if (rowObjectDiscovered != null && !this.discoveredIndexes.Contains(rowIndex))
            {
                discoveredIndexes.Add(rowIndex);
                rowObjectDiscovered(sender, EventArgs.Empty);
            }
        }

        public bool Initialize(ListView listView, bool isLandscape, bool hasExtraFullRow)
        {
            return Initialize(listView, isLandscape, hasExtraFullRow, null);
        }

        public bool Initialize(ListView listView, bool isLandscape, bool hasExtraFullRow, Dictionary<string, string> totals)
        {
            ListView = listView;

            this.hasExtraFullRow = hasExtraFullRow;
            this.isLandscape = isLandscape;
            this.totals = totals;

            discoveredIndexes.Clear();

            // Returns false for an empty list so the caller can tell there is nothing to report.
            // The settings above are stored either way.
            return (listView.Items.Count > 0);
        }

        public Dictionary<string, string> GetTotals()
        {
            return this.totals;
        }

        delegate List<HtmlColumn> GetColumnsDelegate();

        public List<HtmlColumn> GetColumns()
        {         
            // Runs itself again on the ListView's UI thread and returns that result.
            if (this.ListView.InvokeRequired)
            {
                return (List<HtmlColumn>)this.ListView.Invoke(new GetColumnsDelegate(GetColumns));
            }

            // indexMapper is rebuilt from scratch on every call, so output column numbers match
            // the latest column list.
            indexMapper.Clear();

            List<HtmlColumn> list = new List<HtmlColumn>();
            int maxInnerRowHeight = 0;
            ColumnHeader fullRowCol = null;

            int totalWidth;
            int totalWidthNotFull = 0;
            // Target page width is 1200 for landscape and 800 otherwise; column widths are scaled
            // in proportion to it.
            int totWidth = 1200;
            int maxRowNum = 0;
            int rn;

            foreach (ColumnHeader col in this.ListView.Columns)
            {
                totalWidthNotFull += col.Width;

                // Strict greater-than keeps the first of several equally wide columns. With
                // hasExtraFullRow false, fullRowCol stays null and nothing is subtracted.
                if (this.hasExtraFullRow && col.Width > maxInnerRowHeight)
                {
                    fullRowCol = col;
                    maxInnerRowHeight = col.Width;
                }
            }

            // For column widths 100, 200 and 300 with hasExtraFullRow, the total is 600 minus 300,
            // so totalWidth is 300.
            totalWidthNotFull -= maxInnerRowHeight;
            totalWidth = totalWidthNotFull;

            if (!this.isLandscape)
            {
                totWidth = 800;
            }

            int colIndex = 0;

            foreach (ColumnHeader col in this.ListView.Columns)
            {
                // Columns with a width of 0 or less, and the full-row column, never produce an
                // output column here.
                if (col.Width <= 0 || col.Equals(fullRowCol))
                {
                    continue;
                }
                else
                {
                    // A column whose Tag is a numeric string belongs to that inner row. Untagged
                    // or non-numeric columns count as row 0. Columns tagged with a nonzero number
                    // are held back for the second pass, and columns tagged with a negative number
                    // are skipped in both passes.
                    if (col.Tag is string && int.TryParse((string)col.Tag, out rn))
                    {
                        if (rn > maxRowNum)
                        {
                            maxRowNum = rn;
                        }

                        if (rn != 0)
                        {
                            continue;
                        }
                    }

                    // Scales to the page width: with totWidth 1200 and totalWidth 300, a column
                    // 100 wide becomes 400.
                    int newWidth = (int)Math.Round((double)(col.Width * ((float)totWidth / (float)totalWidth)));

                    list.Add(new HtmlColumn(col.Text, newWidth, 0, col.TextAlign));
                    this.indexMapper.Add(colIndex, col.Index);
                    colIndex++;
                }
            }

            // now make another pass for the "fulls"
            foreach (ColumnHeader col in this.ListView.Columns)
            {
                // This pass applies the same skips, but adds only columns tagged with a positive
                // row. They are appended after every row-0 column, in ListView order, so output
                // order can differ from ListView order.
                if (col.Width <= 0 || col.Equals(fullRowCol))
                {
                    continue;
                }
                else
                {
                    if (col.Tag is string && int.TryParse((string)col.Tag, out rn))
                    {
                        if (rn > 0)  // rn = 0 or not number  has been take care of in the loop abve
                        {
                            int newWidth = (int)Math.Round((double)(col.Width * ((float)totWidth / (float)totalWidth)));

                            list.Add(new HtmlColumn(col.Text, newWidth, rn, col.TextAlign));
                            this.indexMapper.Add(colIndex, col.Index);
                            colIndex++;
                        }
                    }
                }
            }

            if (this.hasExtraFullRow)
            {
                // The full-row column takes the whole page width and a row number one past the
                // highest tagged row, so it is rendered last. With tags 1 and 2 it gets row 3;
                // with no tags it gets row 1.
                list.Add(new HtmlColumn(fullRowCol.Text, (int)totWidth, maxRowNum + 1, fullRowCol.TextAlign));
                this.indexMapper.Add(colIndex, fullRowCol.Index);
            }

            return list;
        }

        public int GetRowCount()
        {
            return this.ListView.Items.Count;
        }

        delegate object GetRowObjectDelegate(int rowIndex);

        public object GetRowObject(int rowIndex)
        {
            if (this.ListView.InvokeRequired)
            {
                // Runs on the UI thread; the row index is passed in Invoke's argument array.
                return this.ListView.Invoke(new GetRowObjectDelegate(GetRowObject), rowIndex);
            }

            object ret = this.ListView.Items[rowIndex];
            // The event is raised on the UI thread, with the ListViewItem as sender.
            DoRowObjectDiscovered(ret, rowIndex);
            return ret;
        }

        public string GetDisplay(object rowObject, int columnIndex)
        {
            ListViewItem item = (ListViewItem)rowObject;

            try
            {
                // Any failure yields an empty cell instead of an exception. Examples are a column
                // number missing from indexMapper (GetColumns not yet called) or a row with fewer
                // subitems.
                int subIndex = this.indexMapper[columnIndex];

                return item.SubItems[subIndex].Text;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Maps an output column position to a ListView column index, which equals the subitem
        /// index. Only GetColumns fills it.
        /// </summary>
        public Dictionary<int, int> indexMapper = new Dictionary<int, int>();
    }
}
