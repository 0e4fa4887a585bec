using System.Windows.Forms;

namespace Renronia.Controls;

/// <summary>
/// WeekDayColumn.
/// </summary>
public class WeekDayColumn : DataGridViewColumn
{
	/// <summary>
	/// Instantiates a WeekDayColumn object.
	/// </summary>
	public WeekDayColumn()
	{
		CellTemplate = new DayCell();
		HeaderCell = new WeekDayColumnHeader();
		// Not sortable, so clicking a day header never reorders the week rows.
		SortMode = DataGridViewColumnSortMode.NotSortable;
	}
}
