/*
 * Simulates transparency for a PictureBox by painting, in its background, the overlapping sibling
 * controls that sit behind it.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalnoBex.Logging;


namespace GalnoBex.Controls
{
    /// <summary>
    /// Provides transpaarent image.
    /// </summary>
    public class TransparentPictureBox : PictureBox
    {
		
        /// <summary>
        /// event handler for PainBackround Task
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Any exception while drawing siblings is logged at Debug level instead of being
            // thrown, so painting carries on.
            try
            {
                base.OnPaintBackground(e);
                Graphics g = e.Graphics;
                if (Parent != null)
                {
                    // In WinForms, a higher index in Controls means further back in z-order.
                    // Looping from the last index down to just above this control's index visits
                    // only the siblings behind it.
                    int index = Parent.Controls.GetChildIndex(this);
                    for (int i = Parent.Controls.Count - 1; i > index; i--)
                    {
                        Control c = Parent.Controls[i];
                        if (c.Bounds.IntersectsWith(Bounds) && c.Visible)
                        {
                            // Each visible overlapping sibling is rendered to a bitmap. The
                            // graphics are shifted by the sibling's offset from this control to
                            // draw it in place, then shifted back so later siblings start from the
                            // same origin.
                            Bitmap bmp = new Bitmap(c.Width, c.Height, g);
                            c.DrawToBitmap(bmp, c.ClientRectangle);
                            g.TranslateTransform(c.Left - Left, c.Top - Top);
                            g.DrawImageUnscaled(bmp, Point.Empty);
                            g.TranslateTransform(Left - c.Left, Top - c.Top);
                            bmp.Dispose();
                        }
                    }
                }
            }
            catch (Exception err)
            {
                ApplicationLogs.AddLog("PictureBox.OnPaint Error", err.Message + "\n" + err.InnerException, Microsoft.Extensions.Logging.LogLevel.Debug);
            }
        }
    }
}
