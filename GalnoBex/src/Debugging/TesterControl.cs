namespace GalnoBex.Debugging
{
    /// <summary>
    /// Shows one test: its name, progress and outcome, refreshed from its TestResult.
    /// </summary>
    public class TesterControl : UserControl
    {
        private readonly Label labelName = new Label();
        private readonly Label labelStatus = new Label();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        private TestResult result;

        public TesterControl()
        {
            Height = 60;
            labelName.Dock = DockStyle.Top;
            labelName.Font = new Font(Font, FontStyle.Bold);
            progressBar.Dock = DockStyle.Top;
            progressBar.Height = 16;
            labelStatus.Dock = DockStyle.Fill;
            labelStatus.AutoEllipsis = true;
            Controls.Add(labelStatus);
            Controls.Add(progressBar);
            Controls.Add(labelName);
            timer.Interval = 250;
            timer.Tick += (sender, e) => RefreshResult();
        }

        public void InitTest(ITest test)
        {
            labelName.Text = test.TestName;
            labelStatus.Text = "Not started";
        }

        /// <summary>
        /// Shows this result from now on.
        /// </summary>
        public void InitTest(TestResult testResult)
        {
            result = testResult;
            RefreshResult();
            timer.Start();
        }

        public string StatusText
        {
            get { return labelStatus.Text; }
        }

        public void RefreshResult()
        {
            if (result == null)
                return;
            progressBar.Maximum = Math.Max(1, result.Total);
            progressBar.Value = Math.Max(0, Math.Min(progressBar.Maximum, result.Progress));
            List<string> messages = result.Messages;
            labelStatus.Text = result.Status + (messages.Count > 0 ? ": " + messages[messages.Count - 1] : "");
            labelStatus.ForeColor = result.IsRunning || !result.HasRun ? ForeColor : (result.Pass ? Color.Green : Color.Red);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
