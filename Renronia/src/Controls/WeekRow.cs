using System;
using System.Windows.Forms;

namespace Renronia.Controls;

/// <summary>
/// WeekRow.
/// </summary>
public class WeekRow : DataGridViewRow
{
    public Calendar Calendar => DataGridView.Parent as Calendar;

    /// <summary>
    /// Each row is one week, so row 2 covers StartTime + 14 days up to, but not including, + 21.
    /// </summary>
    public DateTime StartTime => Calendar.StartTime.AddDays(base.Index * 7);

    public DateTime EndTime => StartTime.AddDays(7); // Do Not Of By 1

	/// <summary>
	/// Instantiates a WeekRow object.
	/// </summary>
	public WeekRow()
	{
		HeaderCell = new WeekRowHeaderCell();
	}
}
