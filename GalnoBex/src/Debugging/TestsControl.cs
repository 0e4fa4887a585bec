/*
 * A Windows Forms control that lists tests, runs and stops them through Tester, reports their
 * results, and lets the user set the process-wide ServicePointManager.SecurityProtocol with the
 * SSL and TLS check boxes. InitTests must be called first: it creates one TesterControl per test
 * and keeps them in the same order as the tests. The first Start press fills results and rebinds
 * each tester control to the result at the same index; later presses rerun those results. The
 * stop, save and view handlers all work from results, which stays null until the first Start.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using System.Text;
using System.IO;

namespace GalnoBex.Debugging
{
    /// <summary>
    /// A control that will hold a list of tests that can be started and stopped.
    /// </summary>
    public partial class TestsControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TestsControl"/> class.
        /// </summary>
        public TestsControl()
        {
            InitializeComponent();
            // Setting Checked below raises CheckedChanged, so the flag keeps the handler from
            // writing the protocol back while the boxes are being synced; the finally block clears
            // it even if a check throws.
            supressChange = true;
            try
            {
                // The comparisons are exact, so a protocol value that has any other flag set, such
                // as Ssl3 | Tls | Tls12, matches no branch and leaves both boxes unchecked.
                if (ServicePointManager.SecurityProtocol == (SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls))
                {
                    checkBoxTLS.Checked = true;
                    checkBoxSSL.Checked = true;
                }
                else if (ServicePointManager.SecurityProtocol == (SecurityProtocolType.Ssl3))
                {
                    checkBoxTLS.Checked = false;
                    checkBoxSSL.Checked = true;
                }
                else if (ServicePointManager.SecurityProtocol == (SecurityProtocolType.Tls))
                {
                    checkBoxTLS.Checked = true;
                    checkBoxSSL.Checked = false;
                }
                else
                {
                    checkBoxTLS.Checked = false;
                    checkBoxSSL.Checked = false;
                }
            }
            finally
            {
                this.supressChange = false;
            }
        }

        /// <summary>
        /// Replaced by InitTests; the field initializer only covers a Start press before InitTests
        /// is called.
        /// </summary>
        private List<ITest> tests = new List<ITest>();
        /// <summary>
        /// Filled by InitTests in test order, so index i pairs with tests[i] and with results[i]
        /// after the first run.
        /// </summary>
        private List<TesterControl> testerControls = new List<TesterControl>();
        private List<TestResult> results;
        /// <summary>
        /// True only while the constructor syncs the check boxes from the current protocol.
        /// </summary>
        private bool supressChange;

        /// <summary>
        /// Inits the tests for the control.
        /// </summary>
        /// <param name="title">The title to use for tht test group.</param>
        /// <param name="tests">The list of tests.</param>
        public void InitTests(string title, List<ITest> tests)
        {
            this.labelTitle.Text = title;
            // The caller's list is kept, not copied, and panelTests and testerControls are
            // appended to, not cleared, on each call.
            this.tests = tests;
            this.panelTests.Padding = new Padding(10);
            foreach (ITest test in tests)
            {
                TesterControl testerControl = new TesterControl();
                testerControl.InitTest(test);
                testerControl.Dock = DockStyle.Top;

                // A 15-pixel spacer is docked alongside every tester control to separate them in
                // the scrolling panel.
                Panel panelSpacer = new Panel();
                panelSpacer.Height = 15;
                panelSpacer.Dock = DockStyle.Top;
                
                this.panelTests.Controls.Add(panelSpacer);
                this.panelTests.Controls.Add(testerControl);  

                this.testerControls.Add(testerControl);
            }
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            if (this.results == null)
            {
                // The first Start creates results; each result is handed to the tester control at
                // the same index, which assumes RunTests returns one result per test in the given
                // order.
                results = Tester.RunTests(tests);

                for (int i = 0; i < results.Count; i++)
                {
                    TestResult result = results[i];
                    testerControls[i].InitTest(result);
                }
            }
            else
            {
                // Later presses rerun the existing results, so the tester controls keep their
                // current bindings.
                Tester.ReRun(results);
            }
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            // The return value is used as the number of tests still running, and zero means every
            // test stopped.
            int notStoped = Tester.StopTests(results, 30, 1000);
            if (notStoped == 0)
            {
                MessageBox.Show("Success:  All tests have stopped");
            }
            else
            {
                MessageBox.Show(notStoped.ToString() + " tests are still running.  Please try again");
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Same call shape and same arguments as the Stop All handler, but through
            // ForceStopTests.
            int notStoped = Tester.ForceStopTests(results, 30, 1000);
            if (notStoped == 0)
            {
                MessageBox.Show("Success:  All tests have stopped");
            }
            else
            {
                MessageBox.Show(notStoped.ToString() + " tests are still running.  Please try again");
            }
        }

        /// <summary>
        /// Both check boxes share this handler. When neither is checked it falls back to Ssl3 |
        /// Tls, so the protocol is never set to an empty value.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (this.supressChange)
                return;

            if (checkBoxTLS.Checked && checkBoxSSL.Checked)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls;
            }
            else if (checkBoxSSL.Checked)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3;
            }
            else if (checkBoxTLS.Checked)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
            }
            else
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls;
            }
        }

        /// <summary>
        /// Builds the report used by both save and view: a header with the time and check box
        /// states, then one line per result.
        /// </summary>
        private StringBuilder GetFullResults()
        {
            StringBuilder fullResults = new StringBuilder();
            String newline = "\r\n";
            fullResults.Append("Test Results on " + DateTime.Now.ToString() + newline);
            fullResults.Append("===========================================" + newline);
            fullResults.Append("SSL:  " + checkBoxSSL.Checked.ToString() + newline);
            fullResults.Append("TLS:  " + checkBoxTLS.Checked.ToString() + newline);

            if (this.results != null)
            {
                foreach (TestResult result in results)
                {
                    fullResults.Append(result.ToString() + newline);
                }
            }

            return fullResults;
        }

        private void buttonCopyResults_Click(object sender, EventArgs e)
        {
            // Results are null until the first Start, so nothing can be saved before a run.
            if (results == null)
            {
                MessageBox.Show("No Results to show");
                return;
            }

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    File.WriteAllText(saveFileDialog.FileName, GetFullResults().ToString());
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error Saving: " + ex.Message);
                }
            }
        }

        private void buttonViewResults_Click(object sender, EventArgs e)
        {
            if (results == null)
            {
                MessageBox.Show("No Results to show");
                return;
            }

            using (TesterResultForm testerResultForm = new TesterResultForm())
            {
                testerResultForm.ShowResults(GetFullResults().ToString());
            }
        }
    }
}
