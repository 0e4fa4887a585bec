/*
 * User control that shows ILog entries in a four-column list view while other code queues
 * additions and removals. AddLog and RemoveLog only change two pending lists under a lock on
 * logsToAdd. A Windows Forms timer then applies them on the UI thread, removals before additions.
 * Refresh replaces the whole content, and double-clicking a row raises LogDoubleClick with that
 * row's log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Renronia.Logging
{
    public class ListviewLogs : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView listViewItems;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        /// <summary>
        /// Enabled by the designer with the default 100 ms interval. Each tick applies the pending
        /// lists.
        /// </summary>
        private System.Windows.Forms.Timer timerLogUpdate;

        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public bool AutoScroll { get; set; } = true;

        /// <summary>
        /// The sender is the ILog of the double-clicked row, not this control.
        /// </summary>
        public event EventHandler LogDoubleClick;

        private void DoLogDoubleClick(ILog log)
        {
            if (LogDoubleClick != null)
            {
                LogDoubleClick(log, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Logs queued for display. This list is also the lock object guarding both pending lists.
        /// </summary>
        private List<ILog> logsToAdd = new List<ILog>();
        /// <summary>
        /// Logs queued for removal from rows already shown.
        /// </summary>
        private List<ILog> logsToRemove = new List<ILog>();

        public ListviewLogs()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A log still waiting in logsToAdd is simply dropped from it. Otherwise its row is found
        /// by comparing Tag references and removed. While the list view is hidden those removals
        /// are discarded, because logsToRemove is cleared either way.
        /// </summary>
        private void RemoveItems()
        {
            lock (logsToAdd)
            {
                foreach (ILog log in logsToRemove)
                {
                    if (!logsToAdd.Remove(log))
                    {
                        if (this.listViewItems.Visible)
                        {
                            ListViewItem item = null;
                            foreach (ListViewItem li in this.listViewItems.Items)
                            {
                                if (li.Tag == log)
                                {
                                    item = li;
                                    break;
                                }
                            }
                            if (item != null)
                                this.listViewItems.Items.Remove(item);
                        }
                    }
                }
                logsToRemove.Clear();
                this.Invalidate();
            }
        }

        /// <summary>
        /// Adds the items.
        /// </summary>
        private void AddItems()
        {
            lock (logsToAdd)
            {
                // While the list view is hidden, queued logs stay in logsToAdd and are added once
                // it becomes visible.
                if (this.listViewItems.Visible)
                {
                    foreach (ILog log in logsToAdd)
                    {
                        ListViewItem li = new ListViewItem();
                        // Cells go in the order log id, created date, category, message, matching
                        // the header columns.
                        li.Text = log.LogId.ToString();
                        li.SubItems.Add(log.CreatedDate.ToString());
                        li.SubItems.Add(log.Category);
                        li.SubItems.Add(log.Message);
                        li.Tag = log;
                        this.listViewItems.Items.Add(li);
                        if (AutoScroll)
                        {
                            listViewItems.EnsureVisible(li.Index);
                        }
                    }
                    logsToAdd.Clear();
                    this.Invalidate();
                }
            }
        }


        /// <summary>
        /// Adds the log.
        /// </summary>
        /// <param name="log">The log.</param>
        public void AddLog(ILog log)
        {
            // Only queues the log under the lock. Its row appears on the next timer tick once the
            // list view is visible.
            lock (logsToAdd)
            {
                logsToAdd.Add(log);
            }
        }

        /// <summary>
        /// If the log has not been shown yet, dropping it from the pending additions is enough.
        /// Otherwise it is queued so the next tick removes its row.
        /// </summary>
        public void RemoveLog(ILog log)
        {
            lock (logsToAdd)
            {
                if (!logsToAdd.Remove(log))
                {
                    logsToRemove.Add(log);
                }
            }
        }


        /// <summary>
        /// Refreshes the list.
        /// </summary>
        /// <param name="logs">The logs.</param>
        public void Refresh(List<ILog> logs)
        {
            // Clears pending work and all rows, then queues every given log. It touches the list
            // view directly, so it has to run on the thread that owns the control.
            lock (logsToAdd)
            {
                logsToAdd.Clear();
                logsToRemove.Clear();
                listViewItems.Items.Clear();
            }
            foreach (ILog log in logs)
            {
                AddLog(log);
            }
        }

        private void listViewItems_DoubleClick(object sender, EventArgs e)
        {
            if (listViewItems.SelectedItems.Count > 0)
            {
                // A Tag that is not an ILog yields null, and the null is still passed on to the
                // event.
                ILog log = listViewItems.SelectedItems[0].Tag as ILog;
                DoLogDoubleClick(log);
            }
        }

        private void timerLogUpdate_Tick(object sender, EventArgs e)
        {
            // Removals are applied before additions, and a queued removal whose log is still
            // pending addition cancels that addition.
            RemoveItems();
            AddItems();
        }

        /// <summary>
        /// Writes each row as its cell texts separated by tabs, with a trailing tab, in display
        /// order. Any error is shown in a message box instead of being thrown.
        /// </summary>
        public void SaveToFile(string fileName)
        {
            try
            {
                using (System.IO.TextWriter writer = new System.IO.StreamWriter(fileName))
                {
                    foreach (ListViewItem item in listViewItems.Items)
                    {
                        string line = "";
                        foreach (ListViewItem.ListViewSubItem subItem in item.SubItems)
                        {
                            line += subItem.Text + "\t";
                        }
                        writer.WriteLine(line);
                    }
                    writer.Flush();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Saving", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #region Component Designer generated code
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


        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.listViewItems = new System.Windows.Forms.ListView();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.timerLogUpdate = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // listViewItems
            // 
            this.listViewItems.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader4,
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.listViewItems.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listViewItems.FullRowSelect = true;
            this.listViewItems.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listViewItems.Location = new System.Drawing.Point(0, 0);
            this.listViewItems.Name = "listViewItems";
            this.listViewItems.Size = new System.Drawing.Size(711, 150);
            this.listViewItems.TabIndex = 0;
            this.listViewItems.UseCompatibleStateImageBehavior = false;
            this.listViewItems.View = System.Windows.Forms.View.Details;
            this.listViewItems.DoubleClick += new System.EventHandler(this.listViewItems_DoubleClick);
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Log ID";
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Date";
            this.columnHeader1.Width = 120;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Category";
            this.columnHeader2.Width = 120;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Message";
            this.columnHeader3.Width = 340;
            // 
            // timerLogUpdate
            // 
            this.timerLogUpdate.Enabled = true;
            this.timerLogUpdate.Tick += new System.EventHandler(this.timerLogUpdate_Tick);
            // 
            // ListviewLogs
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.listViewItems);
            this.Name = "ListviewLogs";
            this.Size = new System.Drawing.Size(711, 150);
            this.ResumeLayout(false);

        }
        #endregion

    }
}
