/*
 * Paints the week row headers and honors each paintParts flag separately. It fills a horizontal
 * gradient, then draws a light inner line inside the left edge and, for row 0 only, along the top.
 * Dark outer lines follow on the left and bottom. The text is centered in the style's fore color.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Renronia.Controls;

/// <summary>
/// WeekRowHeaderCell.
/// </summary>
public class WeekRowHeaderCell : DataGridViewRowHeaderCell
{
	/// <summary>
	/// Paints.
	/// </summary>
	protected override void Paint( Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
		DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
		DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle,
		DataGridViewPaintParts paintParts )
	{
		// Same text inset as the column headers, keeping the text off the border lines.
		Rectangle textBounds = new Rectangle( cellBounds.Left, cellBounds.Top + 1,
			cellBounds.Width - 2, cellBounds.Height - 3 );

		// Paint the background
		if ( ( paintParts & DataGridViewPaintParts.Background ) != 0 )
		{
			// The gradient runs from light on the left to dark on the right across the cell's
			// width.
			using ( LinearGradientBrush brush = new LinearGradientBrush( cellBounds,
				CalendarColors.HeaderCellBackColorLight, CalendarColors.HeaderCellBackColorDark, LinearGradientMode.Horizontal ) )
			{
				graphics.FillRectangle( brush, cellBounds );
			}
		}

		// Paint the borders
		if ( ( paintParts & DataGridViewPaintParts.Border ) != 0 )
		{
			// Draw the inner borders:
			using ( Pen pen = new Pen( CalendarColors.HeaderCellInnerBorderColor ) )
			{
				// The inner line is one pixel right of the dark outer left line, which gives a
				// bevel.
				graphics.DrawLine( pen, cellBounds.Left + 1, cellBounds.Top, cellBounds.Left + 1,
					cellBounds.Bottom - 1 );
				// Only the first row gets a top highlight, because every later row has the dark
				// bottom line of the row above it.
				if ( rowIndex == 0 )
				{
					graphics.DrawLine( pen, cellBounds.Left + 1, cellBounds.Top, cellBounds.Right - 2,
						cellBounds.Top );
				}
			}
			// Draw the outer borders. Left and lower.
			using ( Pen pen = new Pen( CalendarColors.HeaderCellBorderColor ) )
			{
				graphics.DrawLine( pen, cellBounds.Left, cellBounds.Top, cellBounds.Left, cellBounds.Bottom - 1 );
				graphics.DrawLine( pen, cellBounds.Left, cellBounds.Bottom - 1, cellBounds.Right - 1,
					cellBounds.Bottom - 1 );
			}
		}

		// Paint the text
		if ( ( paintParts & DataGridViewPaintParts.ContentForeground ) != 0 )
		{
			string? text = formattedValue as string;
			TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
			// Unlike the column headers, the text color comes from the cell style.
			TextRenderer.DrawText( graphics, text, cellStyle.Font, textBounds, cellStyle.ForeColor, flags );
		}
	}
}
