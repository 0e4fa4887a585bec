/*
 * These tests host each GalnoBex control in a shown form and drive it the way a user would. They
 * reach inner child controls by walking the control tree, and they call protected event handlers
 * through reflection. Small helper types fill in what the controls need: display text, a
 * synchronous window message, a column controller that is also the search criteria, and a
 * connection factory that blocks. Tests that start background work poll with
 * DebuggingTests.WaitUntil, and each test that shows a form closes it at the end through
 * FindForm().
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GalnoBex.Controls;
using GalnoBex.Data;
using GalnoBex.Debugging;
using Alravik.Tests.Renronia;
using Xunit;

namespace Alravik.Tests.GalnoBex
{
    public class ControlsTests
    {
        /// <summary>
        /// The controls read a tag's text through ToDisplay, and the test compares instances by
        /// reference, as Assert.Same does later.
        /// </summary>
        private class Text : IDisplay
        {
            private readonly string text;
            public Text(string text) { this.text = text; }
            public string ToDisplay() { return text; }
        }

        /// <summary>
        /// Exposes the protected WndProc so a test can deliver a message to the list at once
        /// instead of going through the message queue.
        /// </summary>
        private class List : ListViewColor
        {
            public void Send(int message)
            {
                // The message targets the list's own handle and carries zero for both parameters,
                // so the handler must work out its target from state such as the cursor position.
                Message m = Message.Create(Handle, message, IntPtr.Zero, IntPtr.Zero);
                WndProc(ref m);
            }
        }

        /// <summary>Rows are { key, text }: one column shows the text, and rows with the same key are equal.</summary>
        private class Rows : ITreeColumnController, ISearchCriteria
        {
            public int ColumnCount => 1;
            /// <summary>
            /// The text always comes from index 1, whatever the column, because the controller has
            /// a single column.
            /// </summary>
            public string GetDisplay(object obj, int column, out object tag) { tag = null; return ((string[])obj)[1]; }
            public Color GetBackColor(object obj) => Color.White;
            public string GetHeader(int column, out int width, out bool isVisible, out object tag) { width = 100; isVisible = true; tag = null; return "Row"; }
            public void InitImageList(ImageList imageList) { }
            public ColumnSorter ColumnSorter => null;
            public bool AllowExpand => false;
            public bool AutoExpand => false;
            public ContentAlignment GetAlignment(int column) => ContentAlignment.MiddleLeft;
            public TreeColumnSorter TreeColumnSorter => null;
            public string Title { get; set; }
            public bool ForAutoRefresh { get; set; }
            public Guid SearchGuid { get; set; }
            public IDatabaseConnectionFactory Factory { get; set; }
            public string GetSQL() => "";
            public string GetWhereClause(out Dictionary<string, object> parameters) { parameters = null; return ""; }
            public string GetOptionsDisplay() => "";
            public ILoader GetObjectFromReader(DbDataReader reader) => null;
            /// <summary>
            /// Only the key at index 0 is compared. With RemoveDuplicates on, { "1", "Table 7" }
            /// and { "1", "Table 12" } therefore count as the same row.
            /// </summary>
            public bool IsEqual(object obj1, object obj2) => ((string[])obj1)[0] == ((string[])obj2)[0];
        }

        private class Tree : TreeListViewSearchCriteria
        {
            /// <summary>
            /// The same Rows object fills both protected fields, so the base class uses one object
            /// for display and for duplicate checks.
            /// </summary>
            public Tree(Rows rows) { columnController = rows; searchCriteria = rows; }
        }

        /// <summary>Holds each connection until released; with no connection to give it throws.</summary>
        private class Gate : IDatabaseConnectionFactory
        {
            /// <summary>
            /// Both events stay set once set. A Gate therefore holds only its first caller; any
            /// later call passes straight through.
            /// </summary>
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim(), Release = new ManualResetEventSlim();
            public DbConnection Connection;
            public DbConnection CreateConnection()
            {
                // Entered is signalled before the wait. A test blocked on Entered can go on while
                // the worker thread is still held inside CreateConnection.
                Entered.Set();
                Release.Wait();
                if (Connection == null)
                    throw new InvalidOperationException("The server went away");
                return Connection;
            }
            public void DisposeConnection(DbConnection connection) { }
        }

        /// <summary>
        /// The 500×400 form gives the control real pixel bounds. Tests use these when they aim the
        /// cursor at a header, such as x = 150 on a list with two 100-pixel columns.
        /// </summary>
        private static T Show<T>(T control) where T : Control
        {
            Form form = new Form { Size = new Size(500, 400) };
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            form.Show();
            // DoEvents handles the messages queued by Show, so the control has its handle and
            // layout before the test touches it.
            Application.DoEvents();
            return control;
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Walks depth first with each parent before its own children. The root itself is left
            // out, so only descendants are returned.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        private static void Raise(Control control, string method, EventArgs args)
        {
            // The method is looked up on Control but invoked on the instance, so an override in
            // the control's own class runs through virtual dispatch.
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });
        }

        [Fact]
        public void ListViewColorFiltersRowsByCheckedColumnValues()
        {
            // EnableColumnFilter is set in the initializer, before any columns or rows exist.
            List list = Show(new List { View = View.Details, EnableColumnFilter = true });
            list.Columns.Add("No", 100);
            list.Columns.Add("Kind", 100);
            foreach (string[] row in new[] { new[] { "1", "A" }, new[] { "2", "B" }, new[] { "3", "A" } })
                list.Items.Add(new ListViewItem(row) { BackColor = Color.White });
            list.Items[1].SubItems[1].Tag = 1;
            list.SmallImageList = new ImageList();
            list.SmallImageList.Images.Add(new Bitmap(16, 16));
            list.SmallImageList.Images.Add(new Bitmap(16, 16));
            list.Items[0].Selected = true;
            list.Refresh();

            // A right click on the "Kind" header opens its value checklist.
            Cursor.Position = list.PointToScreen(new Point(150, 5));
            list.Send(0x7B);
            // Single also checks that opening the filter added exactly one nested ListView.
            ListView values = All(list).OfType<ListView>().Single();
            Assert.True(values.Parent.Visible);
            // Values are listed once each in order of first appearance: "A" from rows 1 and 3,
            // then "B" from row 2.
            Assert.Equal(new[] { "A", "B" }, values.Items.Cast<ListViewItem>().Select(i => i.Text));

            values.Items[0].Checked = true;
            // Checking "A" keeps only rows 1 and 3. The sort is there because the order of the
            // remaining rows is not part of what is checked.
            Assert.Equal(new[] { "1", "3" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t));
            values.Items[0].Checked = false;
            // With no value checked, no filter applies and all three rows come back.
            Assert.Equal(3, list.Items.Count);

            list.ColumnFilterClear();
            // Clearing the filter also hides the container that holds the checklist.
            Assert.False(values.Parent.Visible);
            list.FindForm().Close();
        }

        [Fact]
        public void ListViewColorPutsFilteredRowsBackWhenTheFilterIsSwitchedOff()
        {
            List list = Show(new List { View = View.Details, EnableColumnFilter = true });
            list.Columns.Add("No", 100);
            list.Columns.Add("Kind", 100);
            foreach (string[] row in new[] { new[] { "1", "A" }, new[] { "2", "B" } })
                list.Items.Add(new ListViewItem(row));

            Cursor.Position = list.PointToScreen(new Point(150, 5));
            list.Send(0x7B);
            All(list).OfType<ListView>().Single().Items[0].Checked = true;
            Assert.Equal(new[] { "1" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));

            // Switching the feature off must put back row "2", which the "A" filter had removed.
            list.EnableColumnFilter = false;
            Assert.Equal(new[] { "1", "2" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t));
            list.FindForm().Close();
        }

        [Fact]
        public void TagControlRemovesATagOnlyWhenTheHandlerAllows()
        {
            TagControl tags = Show(new TagControl());
            Text category = new Text("Colour"), red = new Text("Red"), blue = new Text("Blue");
            tags.Add(category, red, false);
            tags.Add(category, blue, true);
            // GetTags returns a category's tags in the order they were added.
            Assert.Equal(new[] { "Red", "Blue" }, tags.GetTags<Text>(category).Select(t => t.ToDisplay()));

            // The tags are drawn on the panel that scrolls. Mouse events are therefore raised on
            // that panel and not on the TagControl.
            Panel panel = All(tags).OfType<Panel>().First(p => p.AutoScroll);
            // The private "tags" list holds the drawn tag objects, and entry 0 is Red's. Its
            // position and size are read by reflection to find where to click.
            object drawn = ((IList)typeof(TagControl).GetField("tags", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tags))[0];
            PointF location = (PointF)drawn.GetType().GetProperty("Location").GetValue(drawn);
            SizeF size = (SizeF)drawn.GetType().GetProperty("Size").GetValue(drawn);
            // The point sits 5 pixels inside the right edge and halfway down the first tag; the
            // test uses it as the tag's close spot.
            MouseEventArgs onClose = new MouseEventArgs(MouseButtons.Left, 1, (int)(location.X + size.Width - 5), (int)(location.Y + size.Height / 2), 0);

            bool allow = false;
            // The handler sets AllowRemove from the current value of allow. The control must read
            // AllowRemove only after raising ItemClosedClick.
            tags.ItemClosedClick += (sender, e) => tags.AllowRemove = allow;
            // Each click is preceded by a move to the same point, matching the order a real
            // pointer produces.
            Raise(panel, "OnMouseMove", onClose);
            Raise(panel, "OnMouseClick", onClose);
            Assert.Equal(2, tags.GetTags<Text>(category).Count);
            // Even when removal is refused, ClosingObject still names the tag whose close was
            // clicked.
            Assert.Same(red, tags.ClosingObject);

            allow = true;
            Raise(panel, "OnMouseMove", onClose);
            Raise(panel, "OnMouseClick", onClose);
            Assert.Equal(new[] { "Blue" }, tags.GetTags<Text>(category).Select(t => t.ToDisplay()));
            tags.FindForm().Close();
        }

        [Fact]
        public void ComboTextBoxOffersSortedChoicesOrFreeText()
        {
            ComboTextBox box = Show(new ComboTextBox());
            int changes = 0;
            box.ValueChanged += (sender, e) => changes++;
            box.InitValues(new List<ObjectHolder> { new ObjectHolder("b", "Item 10"), new ObjectHolder("a", "Item 2") }, true, false);

            ComboBox combo = All(box).OfType<ComboBox>().Single();
            Assert.True(combo.Visible);
            // A blank first entry is added, then the choices are ordered by their numbers. "Item
            // 2" comes before "Item 10", although an ordinal string sort would put "Item 10"
            // first.
            Assert.Equal(new[] { "", "Item 2", "Item 10" }, combo.Items.Cast<ObjectHolder>().Select(o => o.ToDisplay()));
            // Index 2 is "Item 10", whose held value is "b".
            combo.SelectedIndex = 2;
            Assert.Equal("b", box.GetSelectedValue().Object);
            Assert.True(changes > 0);

            // With an empty list, the box shows a TextBox in place of the combo, and the typed
            // text becomes the selected value.
            box.InitValues(new List<ObjectHolder>(), true, false);
            TextBox text = All(box).OfType<TextBox>().Single();
            Assert.True(text.Visible);
            text.Text = "typed";
            Assert.Equal("typed", box.GetSelectedValue().Object);
            box.FindForm().Close();
        }

        [Fact]
        public void TreeListViewSearchCriteriaRemovingDuplicatesShowsNewRowsAndReplacesEqualOnes()
        {
            // The tree is never shown, so adding items must work without a window handle.
            Tree tree = new Tree(new Rows()) { RemoveDuplicates = true };
            tree.AddItem(new[] { "1", "Table 7" });
            tree.AddItem(new[] { "2", "Table 9" });
            tree.AddItem(new[] { "1", "Table 12" });
            // The third row has the same key as the first. It replaces that row in place instead
            // of being appended, which leaves "Table 12" then "Table 9".
            Assert.Equal(new[] { "Table 12", "Table 9" }, tree.TreeListView.Nodes.Select(n => (string)n[0]));
        }

        [Fact]
        public void TreeListViewSearchCriteriaIgnoresTheErrorOfASupersededSearch()
        {
            Tree tree = Show(new Tree(new Rows()));
            var errors = new List<string>();
            bool completed = false;
            tree.UpdateEvent += (sender, e) => { if (e.IsError) errors.Add(e.StatusDisplay); completed |= e.IsCompleted; };
            // The failing gate has no connection and throws when released. The working one returns
            // a connection whose single result set is empty.
            Gate failing = new Gate(), working = new Gate { Connection = new RecordingConnection { Results = new[] { new DataTable() } } };

            tree.StartSearch(failing, new Rows(), new Rows(), false);
            // This wait ensures the first search is inside CreateConnection before the second
            // starts.
            failing.Entered.Wait();
            // The first worker is read before the second StartSearch, so the test can wait on it
            // later whatever the field then holds.
            BackgroundWorker first = (BackgroundWorker)typeof(TreeListViewSearchCriteria).GetField("backgroundWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tree);
            tree.StartSearch(working, new Rows(), new Rows(), false);
            working.Entered.Wait();

            // The first search fails once the second has begun; only the second is reported.
            failing.Release.Set();
            // Waiting until the first worker stops ensures its error has been raised before the
            // second search is allowed to finish.
            DebuggingTests.WaitUntil(() => !first.IsBusy);
            working.Release.Set();
            DebuggingTests.WaitUntil(() => completed);
            Assert.Empty(errors);
            tree.FindForm().Close();
        }

        [Fact]
        public void TestsControlRunsAndRerunsItsTests()
        {
            SampleTest passes = new SampleTest("passes"), fails = new SampleTest("fails");
            TestsControl control = Show(new TestsControl());
            control.InitTests("Diagnostics", new List<ITest> { passes, fails });
            // One TesterControl is expected per test passed to InitTests.
            List<TesterControl> testers = All(control).OfType<TesterControl>().ToList();
            Assert.Equal(2, testers.Count);
            Button start = All(control).OfType<Button>().Single(b => b.Name == "buttonStart");

            start.PerformClick();
            // The check looks only at status prefixes, so either tester may show either result.
            DebuggingTests.WaitUntil(() => testers.Any(t => t.StatusText.StartsWith("Passed")) && testers.Any(t => t.StatusText.StartsWith("Failed")));
            start.PerformClick();
            // A second click must run both tests again, taking each run count to 2.
            DebuggingTests.WaitUntil(() => passes.Runs == 2 && fails.Runs == 2);
            control.FindForm().Close();
        }
    }
}
