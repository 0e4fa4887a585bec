using System.Windows.Forms;

namespace GalnoBex.Controls
{
    /// <summary>
    /// A panel that paints it's background as transparent.
    /// </summary>
    public class TransparentPanel : Panel
    {
        /// <summary>
        /// Adds the transparent extended window style.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // ORing keeps the style bits the base class already set and adds the flag.
                cp.ExStyle = cp.ExStyle | 0x20;
                return cp;
            }
        }

        /// <summary>
        /// Skips painting the background.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }
    }
}
