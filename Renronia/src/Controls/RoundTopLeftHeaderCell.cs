/*
 * Paints the grid's top-left header cell as a gradient shape whose upper-left corner is rounded
 * and the other corners are square. Paint first fills the whole cell with the style back color so
 * the area outside the curve stays plain. It then fills the rounded path and, if borders are
 * requested, strokes an inset inner outline and an outer outline. CreateRoundCornerPath builds
 * both shapes and scales the corner by the Calendar's scale factor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Renronia.Controls;

public class RoundTopLeftHeaderCell : DataGridViewColumnHeaderCell
{

	/// <summary>
	/// Paint dereferences this, so the grid must be hosted directly inside a Calendar.
	/// </summary>
	Calendar Calendar => DataGridView.Parent as Calendar;

	protected override void Paint( Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
		DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
		DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle,
		DataGridViewPaintParts paintParts )
	{
		GraphicsPath borderPath = CreateRoundCornerPath( cellBounds, Calendar.CurrentScaleFactor );
		// Same shape inset by one pixel on every side, so the inner outline sits just inside the
		// outer one.
		GraphicsPath innerBorderPath = CreateRoundCornerPath(
			new Rectangle( cellBounds.Left + 1, cellBounds.Top + 1, cellBounds.Width - 2, cellBounds.Height - 2 ),
			Calendar.CurrentScaleFactor );

		using ( SolidBrush sb = new SolidBrush( cellStyle.BackColor ) )
		{
			graphics.FillRectangle( sb, cellBounds );
		}

		SmoothingMode oldSmoothingMode = graphics.SmoothingMode;
		// Anti-aliasing is skipped only when running on battery, and an unknown power status still
		// gets high quality.
		if ( SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Offline )
		{
			graphics.SmoothingMode = SmoothingMode.HighQuality;
		}

		using ( LinearGradientBrush gb = new LinearGradientBrush( cellBounds,
			CalendarColors.HeaderCellBackColorLight, CalendarColors.HeaderCellBackColorDark, LinearGradientMode.ForwardDiagonal ) )
		{
			graphics.FillPath( gb, borderPath );
		}

		if ( ( paintParts & DataGridViewPaintParts.Border ) != 0 )
		{
			using ( Pen pen = new Pen( CalendarColors.HeaderCellInnerBorderColor ) )
			{
				graphics.DrawPath( pen, innerBorderPath );
			}

			using ( Pen pen = new Pen( CalendarColors.HeaderCellBorderColor ) )
			{
				graphics.DrawPath( pen, borderPath );
			}
		}

		// The Graphics object is shared with other cells, so the original smoothing mode is put
		// back.
		graphics.SmoothingMode = oldSmoothingMode;
	}

	/// <summary>
	/// Create the graphics path defining the rounded corner graphics object.
	/// </summary>
	static private GraphicsPath CreateRoundCornerPath( Rectangle bounds, SizeF currentScaleFactor )
	{
		// Corner size at a scale of 1; for example, a scale factor of 1.5 gives 15.
		float arcWidthHeight = 10F;

		GraphicsPath borderPath = new GraphicsPath();
		// Starts with a polyline from bottom-left to bottom-right to top-right.
		borderPath.AddLines( new[] {new Point( bounds.Left, bounds.Bottom - 1 ),
			new Point( bounds.Right - 1, bounds.Bottom - 1 ),
			new Point( bounds.Right - 1, bounds.Top )} );
		float roundedRectWidth = (int)Math.Round( arcWidthHeight * currentScaleFactor.Width );
		float roundedRectHeight = (int)Math.Round( arcWidthHeight * currentScaleFactor.Height );
		// The arc runs from the top of the ellipse (-90°) counterclockwise to its left side
		// (180°). AddArc joins it to the top-right point, which forms the top edge, and closing
		// the figure draws the left edge back to bottom-left.
		borderPath.AddArc( bounds.Left, bounds.Top, roundedRectWidth, roundedRectHeight, -90, -90 );
		borderPath.CloseAllFigures();
		return borderPath;
	}

}
