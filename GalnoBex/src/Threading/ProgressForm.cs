/*
 * Shows a ThreadReporter's progress in a dialog. Init subscribes to its Progress event, and each
 * report is marshalled to the UI thread. There DoProgress copies the message and item counts to
 * the first bar, closes the form on completion or on a cancel request, and refreshes the time
 * labels. The Cancel button only sets CancelRequested. The handler is removed on completion and
 * again when the form closes.
 */
using System;
using GalnoBex.Utils;
using System.Windows.Forms;

namespace GalnoBex.Threading
{
    public partial class ProgressForm : Form
    {
        public ThreadReporter reporter;
        private delegate void DoProgressDelegate();

        /// <summary>
        /// originalStart drives the total elapsed label. start is the base for the rate estimate
        /// and is reset whenever progress is zero or less. Until then, both count from when the
        /// form was constructed.
        /// </summary>
        public DateTime originalStart = DateTime.Now;
        public DateTime start = DateTime.Now;

        public ProgressForm()
        {
            InitializeComponent();
            labelStatus1.Text = "";
            labelStatus2.Text = "";
            labelTimeRemaining.Text = "";
            labelElapsedTime.Text = "";
        }

        public void Init(ThreadReporter reporter)
        {
            this.reporter = reporter;
            this.reporter.Progress += new EventHandler(reporter_Progress);
        }

        /// <summary>
        /// Reports arrive on the worker's thread. Invoke runs DoProgress on the UI thread and
        /// blocks the worker until it finishes. The disposed check avoids invoking on a form that
        /// has already been closed.
        /// </summary>
        private void reporter_Progress(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                if (IsDisposed)
                {
                    return;
                }

                Invoke(new DoProgressDelegate(DoProgress));
                return;                
            }

            DoProgress();
        }

        private void DoProgress()
        {
            if (IsDisposed)
            {
                return;
            }

            labelStatus1.Text = reporter.CurrentMessage;
            
            if (reporter.IsCompleted)
            {
                reporter.Progress -= reporter_Progress;
                Close();
            }

            progressBar1.Maximum = reporter.CurrentTotal;
            progressBar1.Minimum = 0;
            // Value must lie between Minimum and Maximum, so it is clamped. With a total of 100, a
            // progress of 120 shows as 100 and -5 shows as 0.
            progressBar1.Value = Math.Max(progressBar1.Minimum, Math.Min(reporter.CurrentProgress, progressBar1.Maximum));

            if (reporter.CurrentProgress <= 0)
            {
                start = DateTime.Now;
            }

            if (reporter.CancelRequested || reporter.IsCancelled)
            {
                Close();
            }

            UpdateTime();
        }

        private void UpdateTime()
        {
            TimeSpan elapsed = DateTime.Now.Subtract(start);
            double sec = 0;
            if (elapsed.TotalSeconds > 0)
            {
                // This is items per second since start. For example, 50 items after 10 s gives 5,
                // so a total of 200 leaves (200 - 50) / 5 = 30 s.
                sec = reporter.CurrentProgress / (elapsed.TotalSeconds);
            }

            double timeRemainingSec;
            if (sec > 0)
            {
                timeRemainingSec = ((double)reporter.CurrentTotal - (double)reporter.CurrentProgress) / sec;
            }
            else
            {
                timeRemainingSec = Int32.MaxValue;
            }

            string timeRemaining;
            if (timeRemainingSec < Int32.MaxValue)
            {
                timeRemaining = new TimeSpan(0, 0, Int32.Parse(timeRemainingSec.ToString("0"))).ToReadableString();
            }
            else
            {
                timeRemaining = "more than 1 day left";
            }

            labelTimeRemaining.Text = "Time Left: " + timeRemaining;

            elapsed = DateTime.Now.Subtract(originalStart);
            labelElapsedTime.Text = "Elapsed Time: " + elapsed.ToReadableString();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            reporter.CancelRequested = true;
        }

        private void ProgressForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            reporter.Progress -= reporter_Progress;
        }
    }
}
