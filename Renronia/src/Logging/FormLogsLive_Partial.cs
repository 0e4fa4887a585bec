using System;
using System.Linq;
using System.ComponentModel;
using System.Windows.Forms;

namespace Renronia.Logging {
    /// <summary>
    /// Displays the log viewer form.
    /// </summary>
    /// <remarks>Can be is hosted in a Snap-In using ShowLogs method.  Or can be displayled modelessly with Show method.  It inherits from Form.</remarks>
    /// <example>FormLogsLive logForm = new FormLogsLive();Show(null);</example>
    /// <example>FormLogsLive.ShowLogs();</example>
    public partial class FormLogsLive : Form {

        protected static FormLogsLive logForm;

        /// <summary>
        /// Constructor for the log viewer.
        /// </summary>
        /// <remarks>This can be used to instantiate the form.</remarks>
        /// <example>FormLogsLive logForm = new FormLogsLive();Show(null);</example>
        public FormLogsLive() {
            InitializeComponent();
        }

        /// <summary>
        /// Show logs.
        /// </summary>
        /// <remarks>This creates the form and Show() mehtod so it is modeless.</remarks>
        /// <example>FormLogsLive.ShowLogs();</example>
        public static void ShowLogs() {
            if (logForm == null) {
                logForm = new FormLogsLive();
            }
            // The handler is attached on every call, including when an existing instance is
            // reused.
            logForm.FormClosed += logForm_FormClosed;
            logForm.Visible = false;
            logForm.Show(null);
        }

        /// <summary>
        /// Handles log form closing.  Marks the form as ready for garbage collection.
        /// </summary>
        public static void logForm_FormClosed(object sender, FormClosedEventArgs e) {
            // A closed modeless form is disposed. Clearing the reference makes the next ShowLogs
            // create a new form.
            logForm = null;
        }

        private void listviewLogsLive1_LogDoubleClick(object sender, EventArgs e) {
            // The event passes the clicked log entry as sender.
            ILog log = sender as ILog;

            Renronia.FormsToolkit.ShowConstantString(log.CreatedDate.ToString() + "\r\n" +
                log.Category + "\r\n\r\n" +
                log.Message);
        }

        private void checkBoxAutoScroll_CheckedChanged(object sender, EventArgs e) {
            // The designer starts both the checkbox and AutoScroll as true, so they begin in step.
            listviewLogsLive1.AutoScroll = checkBoxAutoScroll.Checked;
        }

        private void buttonSave_Click(object sender, EventArgs e) {
            SaveLogs();
        }

        /// <summary>
        /// Save logs to file that user picks.
        /// </summary>
        protected void SaveLogs() {
            // Nothing is written when the dialog is cancelled.
            if (saveFileDialog.ShowDialog() == DialogResult.OK) {
                listviewLogsLive1.SaveToFile(saveFileDialog.FileName);
            }
        }

    }
}
