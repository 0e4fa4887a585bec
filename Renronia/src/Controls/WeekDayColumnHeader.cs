/*
 * Paints the day-of-week column headers and honors each paintParts flag separately. It fills a
 * flat background, then draws each cell's own left and bottom lines, so neighboring cells together
 * form the grid. Only the cell at column index 6 also draws a right edge to close the header row.
 * The text is centered and cut off with an ellipsis if it is too wide.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Renronia.Controls;

/// <summary>
/// WeekDayColumnHeader.
/// </summary>
public class WeekDayColumnHeader : DataGridViewColumnHeaderCell
{
	/// <summary>
	/// Paints.
	/// </summary>
	protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
		DataGridViewElementStates dataGridViewElementState, object value, object formattedValue, string errorText,
		DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
	{
		// Text area is inset one pixel at the top and trimmed on the right and bottom, so it stays
		// clear of the border lines.
		Rectangle textBounds = new Rectangle(cellBounds.Left, cellBounds.Top + 1, cellBounds.Width - 2,
			cellBounds.Height - 3);

		if ((paintParts & DataGridViewPaintParts.Background) != 0)
		{
			using (Brush brush = new SolidBrush(CalendarColors.CalendarBackColor))
			{
				graphics.FillRectangle(brush, cellBounds);
			}
		}

		if ((paintParts & DataGridViewPaintParts.Border) != 0)
		{
			// Draw borders.
			using (Pen pen = new Pen(CalendarColors.HeaderCellBorderColor))
			{
                // Each cell draws only its left edge; the right edge comes from the next cell's
                // left line.
                graphics.DrawLine(pen, cellBounds.Left, cellBounds.Top, cellBounds.Left, cellBounds.Bottom - 1);
				graphics.DrawLine(pen, cellBounds.Left, cellBounds.Bottom - 1, cellBounds.Right, cellBounds.Bottom - 1);
				// Draw the right upper corner.
                if (ColumnIndex == 6)
                {
                    // Index 6 is the seventh and last column, which has no neighbor to supply a
                    // right edge.
                    graphics.DrawLine(pen, cellBounds.Right - 1, cellBounds.Top, cellBounds.Right - 1,
                        cellBounds.Bottom);
                }
			}
		}

        // Paint text.
        if ((paintParts & DataGridViewPaintParts.ContentForeground) != 0)
        {
	        string? text = formattedValue as string;
            TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
									TextFormatFlags.EndEllipsis;
			// The text color is fixed by CalendarColors, so cellStyle.ForeColor is ignored here.
			TextRenderer.DrawText(graphics, text, cellStyle.Font, textBounds, CalendarColors.ColumnHeaderTextColor, flags);
		}
	}
}
