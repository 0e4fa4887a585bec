/*
 * User control that lists per-table space usage in a six-column details view and sorts it by
 * whichever header is clicked. FillList gets TableSpaceUsed entries from GetTableSpaceUsedList for
 * the given command, adds one row per entry and keeps the entry in the row's Tag.
 * SpaceUsedListViewColumnSorter compares those tagged values rather than the displayed text, so
 * counts and sizes sort numerically.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Drawing;
using System.Windows.Forms;

namespace Renronia.Data
{
    public class SpaceUsedList : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView listViewItems;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        /// <summary>
        /// Installed as the list view's sorter in the constructor. Each header click changes its
        /// column and order.
        /// </summary>
        SpaceUsedListViewColumnSorter sorter = new SpaceUsedListViewColumnSorter();

        public ListView ListView
        {
            get { return listViewItems; }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.listViewItems = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listViewItems
            // 
            this.listViewItems.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5,
            this.columnHeader6});
            this.listViewItems.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewItems.Location = new System.Drawing.Point(0, 0);
            this.listViewItems.MultiSelect = false;
            this.listViewItems.Name = "listViewItems";
            this.listViewItems.Size = new System.Drawing.Size(606, 294);
            this.listViewItems.TabIndex = 0;
            this.listViewItems.UseCompatibleStateImageBehavior = false;
            this.listViewItems.View = System.Windows.Forms.View.Details;
            this.listViewItems.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listViewItems_ColumnClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Table Name";
            this.columnHeader1.Width = 150;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Rows";
            this.columnHeader2.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Reserved (MB)";
            this.columnHeader3.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.columnHeader3.Width = 100;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Data (MB)";
            this.columnHeader4.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.columnHeader4.Width = 100;
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Index (MB)";
            this.columnHeader5.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.columnHeader5.Width = 100;
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Unused (MB)";
            this.columnHeader6.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.columnHeader6.Width = 100;
            // 
            // SpaceUsedList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.listViewItems);
            this.Name = "SpaceUsedList";
            this.Size = new System.Drawing.Size(606, 294);
            this.ResumeLayout(false);

        }
        #endregion

        public SpaceUsedList()
        {
            InitializeComponent();
            // Set after InitializeComponent creates the list view. The sorter starts with order
            // None, which compares every pair as equal, so no column order applies until a header
            // is clicked.
            listViewItems.ListViewItemSorter = sorter;
        }

        /// <summary>
        /// Replaces all rows with the result of running the command through GetTableSpaceUsedList.
        /// </summary>
        public void FillList(DbCommand command)
        {
            listViewItems.Items.Clear();
            IList<TableSpaceUsed> list = TableSpaceUsed.GetTableSpaceUsedList(command);
            foreach (TableSpaceUsed tableSpaceUsed in list)
            {
                ListViewItem li = new ListViewItem();
                SetListItem(li, tableSpaceUsed);
                listViewItems.Items.Add(li);
            }
        }

        /// <summary>
        /// Sub-items follow the header columns and the sorter's COL_ constants, so changing one of
        /// these requires changing the others.
        /// </summary>
        void SetListItem(ListViewItem item, TableSpaceUsed tableSpaceUsed)
        {
            item.SubItems.Clear();
            item.Tag = tableSpaceUsed;
            item.Text = tableSpaceUsed.TableName;
            item.SubItems.Add(tableSpaceUsed.RowCount.ToString());
            item.SubItems.Add(ToMBString(tableSpaceUsed.Reserved));
            item.SubItems.Add(ToMBString(tableSpaceUsed.Data));
            item.SubItems.Add(ToMBString(tableSpaceUsed.Index));
            item.SubItems.Add(ToMBString(tableSpaceUsed.Unused));
        }
        
        /// <summary>
        /// Divides by 1024 and formats to two decimals. For example, 2560 becomes 2.5, shown as
        /// "2.50 MB".
        /// </summary>
        string ToMBString(float KBValue)
        {
            return (KBValue / 1024).ToString("0.00") + " MB";
        }

        /// <summary>
        /// Clicking the current sort column toggles between ascending and descending, and clicking
        /// another column sorts it ascending. Sort then reapplies the sorter to every row.
        /// </summary>
        private void listViewItems_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column == sorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (sorter.Order == SortOrder.Ascending)
                {
                    sorter.Order = SortOrder.Descending;
                }
                else
                {
                    sorter.Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                sorter.SortColumn = e.Column;
                sorter.Order = SortOrder.Ascending;
            }
            // Perform the sort with these new sort options.
            listViewItems.Sort();
        }
    }
}
