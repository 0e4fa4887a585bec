/*
 * Embeds a control or form into a host control so that it fills the host, and detaches embedded
 * controls again by hiding them and clearing their parent.
 */
namespace GalnoBex.Forms
{
    public class SimpleSnapIn
    {
        public static void ShowSnapIn(Control snapInControl,Control snapInSite)
        {
            if(snapInControl is Form)
            {
                Form childForm = (Form)snapInControl;
                // A Form must stop being top-level before it can be parented into another control;
                // it also loses its border and takes the site's back color.
                childForm.TopLevel = false;
                childForm.FormBorderStyle = FormBorderStyle.None;
                childForm.WindowState = FormWindowState.Normal;
                childForm.BackColor = snapInSite.BackColor;
            }
            snapInControl.Dock = DockStyle.Fill;
            snapInControl.Parent = snapInSite;
            snapInControl.Show();
            snapInControl.BringToFront();
        }

        public static void ClearSnapInSite(Control snapInSite)
        {
            if (snapInSite.Controls == null)
            {
                return;
            }
            // The collection is snapshotted with ToList, because clearing Parent removes each
            // control from snapInSite.Controls during the loop.
            foreach(Control ctrl in snapInSite.Controls.Cast<Control>().ToList())
            {
                ctrl.Hide();
                ctrl.Parent = null;
            }
        }

        public static void HideSnapIn(Control snapInControl)
        {
            snapInControl.Hide();
            snapInControl.Parent = null;
        }
    }
}
