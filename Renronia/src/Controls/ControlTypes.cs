using System;
using System.Drawing;
using System.Windows.Forms;

namespace Renronia.Controls
{
    /// <summary>
    /// How ReadOnlyControl locks its control: read-only (text stays selectable) or disabled.
    /// </summary>
    public enum ReadOnlyControlMode { ReadOnly, Disable }

    public class MonthCalendarItem
    {
        public DateTime ItemDate { get; set; }
        public string ItemText { get; set; }
        public object ItemData { get; set; }
    }

    public delegate void ItemClickEventHandler(object sender, MonthCalendarItem item);

    /// <summary>
    /// A calendar that shows a month's items by day.
    /// </summary>
    public interface IMonthCalendarViewer
    {
        object SelectedItem { get; }
        void SetMonth(int year, int month);
        void AddItem(MonthCalendarItem item);
        void AddItem(DateTime itemDate, string itemText, object itemData);
        void RemoveItem(object itemData);
        void ClearItems();
        event ItemClickEventHandler ItemClick;
    }

    public static class CalendarColors
    {
        public static readonly Color HeaderCellBackColorLight = Color.FromArgb(227, 239, 255);
        public static readonly Color HeaderCellBackColorDark = Color.FromArgb(175, 210, 255);
        public static readonly Color HeaderCellInnerBorderColor = Color.White;
        public static readonly Color HeaderCellBorderColor = Color.FromArgb(101, 147, 207);
        public static readonly Color CalendarBackColor = Color.FromArgb(213, 228, 242);
        public static readonly Color ColumnHeaderTextColor = Color.FromArgb(21, 66, 139);
    }

    /// <summary>
    /// One day of a WeekRow.
    /// </summary>
    public class DayCell : DataGridViewTextBoxCell
    {
    }

    /// <summary>
    /// Weeks of days from StartTime: a grid of seven WeekDayColumns and six WeekRows whose cells
    /// show the day of the month. CurrentScaleFactor follows the control's scaling.
    /// </summary>
    public class Calendar : UserControl
    {
        private readonly DataGridView grid = new DataGridView();
        private DateTime startTime = DateTime.Today;

        public SizeF CurrentScaleFactor { get; private set; } = new SizeF(1f, 1f);

        public DateTime StartTime
        {
            get { return startTime; }
            set
            {
                startTime = value.Date;
                for (int row = 0; row < grid.Rows.Count; row++)
                    for (int day = 0; day < 7; day++)
                        grid.Rows[row].Cells[day].Value = startTime.AddDays(row * 7 + day).Day.ToString();
            }
        }

        public Calendar()
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.ReadOnly = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.TopLeftHeaderCell = new RoundTopLeftHeaderCell();
            for (int day = 0; day < 7; day++)
                grid.Columns.Add(new WeekDayColumn { HeaderText = ((DayOfWeek)day).ToString() });
            for (int week = 0; week < 6; week++)
                grid.Rows.Add(new WeekRow());
            Controls.Add(grid);
            StartTime = startTime;
        }

        protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
        {
            CurrentScaleFactor = new SizeF(CurrentScaleFactor.Width * factor.Width, CurrentScaleFactor.Height * factor.Height);
            base.ScaleControl(factor, specified);
        }
    }

    public static class ToolStripTextBoxDisposeHelper
    {
        /// <summary>
        /// The text boxes on a control's tool strips are not disposed with it; this disposes them
        /// when the control is.
        /// </summary>
        public static void CreateToolStripDisposeHelpers(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is ToolStrip toolStrip)
                {
                    foreach (ToolStripItem item in toolStrip.Items)
                        if (item is ToolStripTextBox textBox)
                            control.Disposed += (sender, e) => textBox.Dispose();
                }
                CreateToolStripDisposeHelpers(child);
            }
        }
    }
}

namespace Renronia.BalloonHint
{
    /// <summary>
    /// The title icon sent with TTM_SETTITLE.
    /// </summary>
    public enum TooltipIcon { None = 0, Info = 1, Warning = 2, Error = 3 }
}
