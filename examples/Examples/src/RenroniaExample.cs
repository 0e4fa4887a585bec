/*
 * Adds two entries to Renronia's ApplicationLogs, then opens a FormLogsLive window owned by a
 * small form with a combo box and a text box. Window.Show then runs three steps one second apart
 * on that form's UI thread. The first step logs a third entry while both windows are open. The
 * second prints the log list's rows and switches both controls to read-only through a single
 * ReadOnlyControlManager. The third switches them back. The manager is disposed only after
 * Window.Show returns, which happens once the form has closed.
 */
using System.Windows.Forms;
using Renronia.Controls;
using Renronia.Logging;

namespace Alravik.Examples
{
    /// <summary>Renronia's FormLogsLive following its ApplicationLogs, and ReadOnlyControlManager switching a form's controls.</summary>
    public static class RenroniaExample
    {
        public static void Run(string[] args)
        {
            ApplicationLogs.AddLog("Example", "first entry");
            ApplicationLogs.AddLog("Example", "second entry");
            var logs = new FormLogsLive { Text = "FormLogsLive", StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(360, 20), Width = 640, Height = 300 };
            // Finds the log window's list by walking every nested control; Single throws unless
            // there is exactly one ListView.
            ListView rows = Window.All(logs).OfType<ListView>().Single();

            var form = new Form { Text = "ReadOnlyControlManager", StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(20, 20), Width = 320, Height = 140 };
            var combo = new ComboBox { Left = 10, Top = 10, Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(new object[] { "Table 7", "Table 9" });
            combo.SelectedIndex = 0;
            var text = new TextBox { Left = 10, Top = 40, Width = 280, Text = "editable notes" };
            form.Controls.AddRange(new Control[] { combo, text });
            var manager = new ReadOnlyControlManager();
            // GetReadOnlyControl can give null, and `?.` with `== true` turns that case into
            // "hidden" instead of throwing.
            Action show = () => Console.WriteLine("  combo visible " + combo.Visible + ", its read-only box " + (manager.GetReadOnlyControl(combo)?.TextBox.Visible == true ? "shows \"" + manager.GetReadOnlyControl(combo).TextBox.Text + "\"" : "hidden")
                + "; text box enabled " + text.Enabled + ", IsReadOnly(text) " + manager.IsReadOnly(text));

            // Showing the log window from the form's Load handler makes the form its owner; the
            // timed steps start only later, on the form's Shown event.
            form.Load += (sender, e) => logs.Show(form);
            Window.Show(form,
                () =>
                {
                    ApplicationLogs.AddLog("Example", "added while the window is open");
                    // Pumps pending window messages right after the entry is added, before the
                    // next step reads the rows a second later.
                    Application.DoEvents();
                },
                () =>
                {
                    Console.WriteLine("FormLogsLive rows:");
                    foreach (ListViewItem row in rows.Items)
                        Console.WriteLine("  " + string.Join(" | ", row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)));
                    Console.WriteLine("editable:");
                    show();
                    // combo.Text is "Table 7" here, because SelectedIndex was set to 0, and it is
                    // passed as the text for the combo's read-only display.
                    manager.SetReadOnly(combo, true, combo.Text, ReadOnlyControlMode.ReadOnly);
                    manager.SetReadOnly(text, true, "", ReadOnlyControlMode.Disable);
                    Console.WriteLine("read-only (combo in ReadOnly mode, text box in Disable mode):");
                    show();
                },
                () =>
                {
                    // Passing false undoes each control's read-only state, using the same mode it
                    // was set with.
                    manager.SetReadOnly(combo, false, "", ReadOnlyControlMode.ReadOnly);
                    manager.SetReadOnly(text, false, "", ReadOnlyControlMode.Disable);
                    Console.WriteLine("editable again:");
                    show();
                });
            manager.Dispose();
        }
    }
}
