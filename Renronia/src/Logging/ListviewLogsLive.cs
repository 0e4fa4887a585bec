/*
 * Log list that mirrors ApplicationLogs: it loads ApplicationLogs.Logs when constructed, then
 * queues each added or removed log through the base class's pending lists.
 */
using System;
using System.ComponentModel;

namespace Renronia.Logging
{
    public class ListviewLogsLive : ListviewLogs
    {
        private System.ComponentModel.IContainer components;

        #region Component Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Unsubscribes from the static ApplicationLogs events, which would otherwise keep
            // referencing and calling into this control after disposal.
            ApplicationLogs.LogAdded -= ApplicationLogs_LogAdded;
            ApplicationLogs.LogRemoved -= ApplicationLogs_LogRemoved;
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion

        public ListviewLogsLive()
            : base()
        {
            InitializeComponent();

            ApplicationLogs.LogAdded += new EventHandler(ApplicationLogs_LogAdded);
            ApplicationLogs.LogRemoved += ApplicationLogs_LogRemoved;
            // Loads the logs already present, and later ones arrive through the events subscribed
            // above.
            Refresh();
        }

        public void Refresh()
        {
            Refresh(ApplicationLogs.Logs);
        }

        void ApplicationLogs_LogAdded(object sender, EventArgs e)
        {
            // The log arrives as the event's sender, and a sender that is not an ILog is queued as
            // null.
            ILog log = sender as ILog;
            AddLog(log);
        }

        void ApplicationLogs_LogRemoved(object sender, EventArgs e)
        {
            ILog log = sender as ILog;
            RemoveLog(log);
        }
    }
}
