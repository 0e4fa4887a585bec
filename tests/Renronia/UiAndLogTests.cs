/*
 * Exercises Renronia helpers in one class because ApplicationLogs is shared static state. It
 * covers typed XmlUtils writes and reads, also under a comma-decimal culture, and the capped log
 * list with its live form. It also covers ReadOnlyControlManager swapping controls by mode, and
 * SpaceUsedList filled through a RecordingConnection. Forms are really shown, and
 * Application.DoEvents is pumped where a timer has to run. Static log settings and handlers are
 * restored in finally blocks so later tests see the defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Renronia;
using Renronia.Controls;
using Renronia.Data;
using Renronia.Logging;
using Xunit;

namespace Alravik.Tests.Renronia
{
    /// <summary>
    /// ApplicationLogs is static, so the tests that use it run in one class, one at a time.
    /// </summary>
    public class UiAndLogTests
    {
        /// <summary>
        /// Yields every descendant depth-first, each child before its own children; the control
        /// itself is not included.
        /// </summary>
        private static IEnumerable<Control> All(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }

        [Fact]
        public void XmlUtilsWritesAndReadsValues()
        {
            XmlDocument doc = new XmlDocument();
            // On a document AddElement creates the root element; on an element it appends a child
            // holding the typed value as text.
            XmlElement root = XmlUtils.AddElement(doc, "root");
            Guid guid = Guid.NewGuid();
            XmlUtils.AddElement(root, "flag", true);
            XmlUtils.AddElement(root, "count", 42);
            XmlUtils.AddElement(root, "id", guid.ToString());
            XmlUtils.AddElement(root, "text", "a<b");

            // GetNodeText is overloaded by out type and returns false when the node is missing or
            // its text does not parse, as with the "text" node read as a Guid.
            Assert.True(XmlUtils.GetNodeText(root, "flag", out bool flag) && flag);
            Assert.True(XmlUtils.GetNodeText(root, "count", out int count) && count == 42);
            Assert.True(XmlUtils.GetNodeText(root, "id", out Guid id) && id == guid);
            // The '<' is escaped in the XML, and the text itself is stored unchanged.
            Assert.Equal("<text>a&lt;b</text>", root["text"].OuterXml);
            Assert.False(XmlUtils.GetNodeText(root, "missing", out string missing));
            // A missing node sets the out string to null.
            Assert.Null(missing);
            Assert.False(XmlUtils.GetNodeText(root, "text", out Guid bad));

            XmlDocument stylesheet = new XmlDocument();
            stylesheet.LoadXml("<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:output method='text'/>" +
                "<xsl:template match='/'><xsl:value-of select='root/count'/></xsl:template></xsl:stylesheet>");
            // The stylesheet outputs plain text, so Transform returns just the value of
            // root/count.
            Assert.Equal("42", XmlUtils.Transform(doc, stylesheet));
        }

        [Fact]
        public void XmlUtilsReadsBackFractionsUnderACommaDecimalCulture()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = XmlUtils.AddElement(doc, "root");
            XmlUtils.AddElement(root, "single", 0.25f);
            XmlUtils.AddElement(root, "double", 1.5);
            XmlUtils.AddElement(root, "decimal", 2.75m);

            // The values were written under the thread's previous culture and are read under
            // de-DE, where ',' is the decimal separator; the old culture is restored even if an
            // assert fails.
            System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.True(XmlUtils.GetNodeText(root, "single", out float single) && single == 0.25f);
                Assert.True(XmlUtils.GetNodeText(root, "double", out double number) && number == 1.5);
                Assert.True(XmlUtils.GetNodeText(root, "decimal", out decimal money) && money == 2.75m);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ApplicationLogsCapTheListAndLiveFormShowsIt()
        {
            // MaxLogs is global, so it is saved here and restored in finally.
            int savedMax = ApplicationLogs.MaxLogs;
            List<ILog> added = new List<ILog>(), removed = new List<ILog>();
            // The log events pass the ILog entry as sender.
            EventHandler onAdded = (sender, e) => added.Add((ILog)sender), onRemoved = (sender, e) => removed.Add((ILog)sender);
            ApplicationLogs.LogAdded += onAdded;
            ApplicationLogs.LogRemoved += onRemoved;
            try
            {
                ApplicationLogs.MaxLogs = 2;
                // Earlier entries are cleared so the cap of 2 acts only on this test's three logs.
                ApplicationLogs.Logs.Clear();
                using (FormLogsLive form = new FormLogsLive())
                {
                    // Shown first so the form's handles and timer exist before the logs arrive.
                    form.Show();
                    for (int i = 0; i < 3; i++)
                        ApplicationLogs.AddLog("Test", "message " + i);

                    // The oldest entry goes once the cap is passed, and each id counts up.
                    Assert.Equal(new[] { "message 1", "message 2" }, ApplicationLogs.Logs.Select(l => l.Message));
                    // Three adds raise three LogAdded events, and the third add drops message 0 as
                    // the only LogRemoved event.
                    Assert.Equal(3, added.Count);
                    Assert.Equal("message 0", removed.Single().Message);
                    Assert.Equal(added[0].LogId + 2, added[2].LogId);

                    // The live list applies its queue on a timer tick.
                    ListviewLogsLive list = All(form).OfType<ListviewLogsLive>().Single();
                    ListView view = All(list).OfType<ListView>().Single();
                    // Pumps messages up to 100 times with 20 ms pauses, about two seconds, until
                    // the timer has applied the queue.
                    for (int i = 0; i < 100 && view.Items.Count != 2; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    // Each item's Tag holds its ILog.
                    Assert.Equal(new[] { "message 1", "message 2" }, view.Items.Cast<ListViewItem>().Select(item => ((ILog)item.Tag).Message));
                }
            }
            finally
            {
                ApplicationLogs.LogAdded -= onAdded;
                ApplicationLogs.LogRemoved -= onRemoved;
                ApplicationLogs.MaxLogs = savedMax;
            }
        }

        [Fact]
        public void ReadOnlyControlManagerSwapsControlsByMode()
        {
            using (Form form = new Form())
            using (ReadOnlyControlManager manager = new ReadOnlyControlManager())
            {
                ComboBox combo = new ComboBox();
                TextBox text = new TextBox();
                form.Controls.AddRange(new Control[] { combo, text });
                form.Show();

                // ReadOnly mode hides the combo and shows a companion TextBox with the given text;
                // Disable mode leaves the TextBox visible but disabled.
                manager.SetReadOnly(combo, true, "shown", ReadOnlyControlMode.ReadOnly);
                manager.SetReadOnly(text, true, "", ReadOnlyControlMode.Disable);
                ReadOnlyControl comboEntry = manager.GetReadOnlyControl(combo);
                Assert.False(combo.Visible);
                Assert.True(comboEntry.TextBox.Visible);
                Assert.Equal("shown", comboEntry.TextBox.Text);
                Assert.True(text.Visible);
                Assert.False(text.Enabled);
                Assert.True(manager.IsReadOnly(text));

                // Turning read-only off shows and enables the combo again and hides its text box.
                manager.SetReadOnly(combo, false, "", ReadOnlyControlMode.ReadOnly);
                Assert.True(combo.Visible && combo.Enabled);
                Assert.False(comboEntry.TextBox.Visible);
                Assert.False(manager.IsReadOnly(combo));
                Assert.False(manager.IsReadOnly(new Button()));
                // Both registered controls are still counted after release, so entries are kept
                // rather than removed.
                Assert.Equal(2, manager.ReadOnlyControlCount);
            }
        }

        [Fact]
        public void SpaceUsedListShowsAndSortsTables()
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "name", "rows", "reserved", "data", "index_size", "unused" })
                table.Columns.Add(column);
            // Cells are strings in the shape of a space-used result; "10   " carries trailing
            // spaces that the list is expected to trim.
            table.Rows.Add("Persons", "10   ", "2048 KB", "1024 KB", "512 KB", "512 KB");
            table.Rows.Add("Alerts", "3", "16 KB", "8 KB", "8 KB", "0 KB");
            RecordingConnection connection = new RecordingConnection { Results = new[] { table } };
            Assert.Equal(2048f, TableSpaceUsed.ToKB("2048 KB"));

            using (Form form = new Form())
            using (SpaceUsedList list = new SpaceUsedList())
            using (var command = connection.CreateCommand())
            {
                form.Controls.Add(list);
                form.Show();
                // FillList runs the command, and the reader gives back the table above.
                list.FillList(command);
                ListView view = All(list).OfType<ListView>().Single();
                // A click on the Rows header sorts by row count, ascending.
                typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(view, new object[] { new ColumnClickEventArgs(1) });
                Assert.Equal(new[] { "Alerts", "Persons" }, view.Items.Cast<ListViewItem>().Select(item => item.Text));
                // KB values are shown as MB with two decimals: 2048 KB is 2.00 MB and 512 KB is
                // 0.50 MB.
                Assert.Equal(new[] { "Persons", "10", "2.00 MB", "1.00 MB", "0.50 MB", "0.50 MB" },
                    view.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            }
        }
    }
}
