namespace GalnoBex.Debugging
{
    /// <summary>
    /// Shows the full test results as text.
    /// </summary>
    public class TesterResultForm : Form
    {
        private readonly TextBox textBoxResults = new TextBox();

        public TesterResultForm()
        {
            Text = "Test Results";
            Size = new Size(700, 500);
            StartPosition = FormStartPosition.CenterParent;
            textBoxResults.Multiline = true;
            textBoxResults.ReadOnly = true;
            textBoxResults.ScrollBars = ScrollBars.Both;
            textBoxResults.WordWrap = false;
            textBoxResults.Font = new Font(FontFamily.GenericMonospace, 9);
            textBoxResults.Dock = DockStyle.Fill;
            Controls.Add(textBoxResults);
        }

        public string Results
        {
            get { return textBoxResults.Text; }
        }

        public void ShowResults(string results)
        {
            textBoxResults.Text = results;
            ShowDialog();
        }
    }
}
