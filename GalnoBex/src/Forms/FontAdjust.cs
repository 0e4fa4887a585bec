/*
 * Converts point-sized fonts on a control, and optionally on every descendant, into pixel-sized
 * fonts of the same visual size. Controls whose font already uses another unit keep it, but their
 * children are still visited when recursive is true.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GalnoBex.Forms
{
    public class FontAdjust
    {
        public static void AdjustFonts(Control topmostControl, bool recursive)
        {
            if (topmostControl.Font.Unit == GraphicsUnit.Point)
            {
                float size = topmostControl.Font.Size;
                float pxSize = 0;
                // One point is 0.75 pixel at the standard 96 DPI, so a 9 pt font becomes 12 px.
                // The ratio is a fixed constant.
                pxSize = size / 0.75f;
                topmostControl.Font = new Font(topmostControl.Font.FontFamily, pxSize, topmostControl.Font.Style, GraphicsUnit.Pixel);
            }

            if (recursive)
            {
                foreach (Control control in topmostControl.Controls)
                {
                    AdjustFonts(control, recursive);
                }
            }
        }
    }
}
