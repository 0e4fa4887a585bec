/*
 * Owner-drawn combo box that paints each list item itself. The constructor switches the base
 * control to fixed owner drawing and hooks DrawItem. The handler fills the item background, using
 * HighlightColor for the selected item while the list is open and the control's BackColor
 * otherwise, then draws the item text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GalnoBex.Controls
{
    public class ColorComboBox : ComboBox
    {
        /// <summary>
        /// Separate auto-property that hides the inherited DrawMode; setting it leaves the base
        /// control's drawing mode untouched.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public DrawMode DrawMode { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        // Color the highlighted item is drawn in while the list is dropped down
        public Color HighlightColor { get; set; }
        public ColorComboBox()
        {
            base.DrawMode = DrawMode.OwnerDrawFixed;
            HighlightColor = Color.Gray;
            DrawItem += ColorComboBox_DrawItem;
        }

        private void ColorComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            // A negative index means there is no item to paint, so nothing is drawn.
            if (e.Index < 0)
            {
                return;
            }

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            ComboBox combo = sender as ComboBox;

            // Draw background color
            if ((e.State & DrawItemState.Selected) != 0 && DroppedDown)
            {
                e.Graphics.FillRectangle(new SolidBrush(HighlightColor), e.Bounds);
            }
            else
            {
                e.Graphics.FillRectangle(new SolidBrush(combo.BackColor), e.Bounds);
            }

            // Draw the text - the ItemHeight property sets the bounding box
            e.Graphics.DrawString(combo.GetItemText(combo.Items[e.Index]), e.Font, new SolidBrush(combo.ForeColor), new Point(e.Bounds.X, e.Bounds.Y));

            e.DrawFocusRectangle();
        }
    }
}
