/*
 * Small WinForms helpers: a Ctrl key check, an invalidate wrapper and a dialog built in code that
 * shows read-only text and reports whether OK closed it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Renronia
{
    /// <summary>
    /// Small WinForms helpers.
    /// </summary>
    public static class FormsToolkit
    {
        public static bool GetControlKeyState()
        {
            // The mask test is true while Ctrl is held, even with Shift or Alt held as well.
            return (Control.ModifierKeys & Keys.Control) == Keys.Control;
        }

        public static void InvalidateControl(Control control, bool invalidateChildren)
        {
            control.Invalidate(invalidateChildren);
        }

        /// <summary>
        /// Shows the text read-only in a dialog; true when it is closed with OK.
        /// </summary>
        public static bool ShowConstantString(string text)
        {
            using (Form form = new Form())
            {
                TextBox textBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = text };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
                Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
                buttons.Controls.AddRange(new Control[] { ok, cancel });
                // Docking runs in reverse order of the collection, so the button panel takes its
                // bottom strip first and the text box fills what is left.
                form.Controls.AddRange(new Control[] { textBox, buttons });
                form.Size = new Size(600, 400);
                form.StartPosition = FormStartPosition.CenterParent;
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Enter gives OK, while Escape and the close box give Cancel; the using disposes
                // the form and its controls, since a modal dialog is not disposed on close.
                return form.ShowDialog() == DialogResult.OK;
            }
        }
    }
}
