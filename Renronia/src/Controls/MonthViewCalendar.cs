/*
 * Shows one month as a grid of day cells, seven columns wide with one row per week, and puts
 * clickable caption labels for added items into the cell of their date. SetSelectedMonth removes
 * all item labels, disposes the old cells and rebuilds the grid. It pads the first and last weeks
 * with days from the neighbouring months. AddEvent can only place an item whose date has a cell in
 * the grid now shown. The dayPanels and events lists are the shared state, and lookups by date or
 * by item data scan them in order. Selection and today's highlight are worked out by the cells'
 * paint handlers each time they paint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using System.Runtime.InteropServices;
using Color = System.Drawing.Color;

namespace Renronia.Controls
{
	[System.Obsolete("Use Renronia/Controls/ControlCalendar/Calendar.cs instead", false)]
	public class MonthViewCalendar : UserControl, IMonthCalendarViewer
	{
		#region P/Invoke methods

		/// <summary>
		/// Win32 call that stops painting of the given window; EndUpdate passes a zero handle to
		/// release the lock.
		/// </summary>
		[DllImport("user32.dll")]
		static extern bool LockWindowUpdate(IntPtr hWndLock);

		#endregion

		#region class DayPanel: Panel

		/// <summary>
		/// One grid cell. Date is the day it shows, and IsOtherMonth marks padding days from the
		/// previous or next month, which get their own body colour. Row and Column are set only for
		/// days of the shown month, so padding cells keep 0 for both.
		/// </summary>
		internal class DayPanel : Panel
		{
			public DateTime Date;
			public bool IsOtherMonth;
			public int Row;
			public int Column;
		}

		#endregion

		#region class EventInfo

		/// <summary>
		/// Ties an added item to the label that shows it and to the cell holding it. The same
		/// object is stored in the label's Tag so the click handler can get back to it.
		/// </summary>
		internal class EventInfo
		{
			public DateTime Date;
			public String Caption;
			public Object Data;
			public Label EventLabel;
			public DayPanel DayPanel;
		}

		#endregion

		#region Cursign

		/// <summary>
		/// Count of active BeginUpdate calls. BeginUpdate raises it only from zero or below, so it
		/// never goes above one, and EndUpdate releases the layout and paint locks when it drops
		/// back to zero.
		/// </summary>
		private int updateLockCount;
		#endregion

		#region Properties

		#region SelectedDate

		/// <summary>
		/// Setting goes through SetSelectedDate, which passes the value through Toolkit.FloorDay
		/// and invalidates the old and new selected cells.
		/// </summary>
		[System.ComponentModel.DesignerSerializationVisibility(
			System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public DateTime SelectedDate { get => selectedDate; set => SetSelectedDate(value); }

		#endregion

		#region CurrentMonth

		
		/// <summary>
		/// Holds the first day of the shown month once SetSelectedMonth has run; the constructor
		/// passes this initial value to it.
		/// </summary>
		private DateTime currentMonth = DateTime.Today;
		[System.ComponentModel.DesignerSerializationVisibility(
						System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public DateTime CurrentMonth { get => currentMonth; set => SetSelectedMonth(value); }

		#endregion

		#region Private info

		/// <summary>
		/// Every cell of the current grid in creation order, padding cells included; FindDayPanel
		/// returns the first one whose date matches.
		/// </summary>
		List<Panel> dayPanels = new List<Panel>();
		/// <summary>
		/// Every item added since the last rebuild or RemoveAllEvents, because SetSelectedMonth
		/// clears it on each month change.
		/// </summary>
		List<EventInfo> events = new List<EventInfo>();

		#endregion

		#region Colors
		/// <summary>
		/// Colours shared by the paint handlers; cellBorderTodayColor marks today's cell and also
		/// the left edge of tomorrow's cell.
		/// </summary>
		Color cellBorderColor = Toolkit.MakeColor(0xFF5D8CC9);
		Color cellBorderTodayColor = Toolkit.MakeColor(0xFFEE9311);
		Color dayButtonBorderColor = Toolkit.MakeColor(0xFF8DAED9);
		Color currentMonthBackgroundColor = SystemColors.Window;
		Color otherMonthBackgroundColor = Toolkit.MakeColor(0xFFA5BFE1);
		Color defaultBackColor = Toolkit.MakeColor(0xFFE3EFFF);
		Color selectedDayBackgroundColor = Toolkit.MakeColor(0xFFE6EDF7);
		#endregion

		#endregion

		#region Constructor

		/// <summary>
		/// Builds the grid right after the designer controls exist, because SetSelectedMonth fills
		/// tableLayoutPanel1.
		/// </summary>
		public MonthViewCalendar()
		{
			InitializeComponent();
			SetSelectedMonth(currentMonth);
			tableLayoutPanel1.BackColor = defaultBackColor;
		}
		#endregion

		#region EventLabelClickEvent
		/// <summary>
		/// Reads the EventInfo that AddEvent stored in the label's Tag and shows its caption and
		/// date in a message box owned by this control.
		/// </summary>
		void EventLabelClickEvent(object sender, EventArgs e)
		{
			Label lbl = (Label)sender;
			if (lbl != null)
			{
				EventInfo info = (EventInfo)lbl.Tag;
				if (info != null)
				{
					MessageBox.Show(this, "Clicked \"" + info.Caption + "\" on " + info.Date.ToString());
				}
			}
		}

		#endregion

		#region CalendarEventLablePaintEvent

		void CalendarEventLablePaintEvent(object sender, PaintEventArgs e)
		{
			Label lbl = (Label)sender;
			Rectangle controlArea = lbl.ClientRectangle;
			controlArea.X += lbl.Margin.Left;
			controlArea.Width -= lbl.Margin.Left + lbl.Margin.Right;
			controlArea.Y += lbl.Margin.Top;
			controlArea.Height -= lbl.Margin.Top + lbl.Margin.Bottom;
		}
		#endregion

		#region DayPanelTopPaintEvent

		/// <summary>
		/// Paints a cell's header strip, outlined in the today colour for today and in the button
		/// border colour otherwise. Tomorrow's header gets its left edge redrawn in the today
		/// colour. Only in column 6 is the outline narrowed by a pixel, through DrawButton's
		/// drawRightEdge.
		/// </summary>
		void DayPanelTopPaintEvent(object sender, PaintEventArgs e)
		{
			Panel pnlTop = (Panel)sender;
			DayPanel dayPanel = (DayPanel)pnlTop.Parent;
			bool drawEdge = dayPanel.Column == 6;
			Color borderColor =
				(dayPanel.Date == DateTime.Today) ?
				cellBorderTodayColor :
				dayButtonBorderColor;
			bool drawLeftEdgeHighlighted = false;
			DateTime tomorrow = DateTime.Today.AddDays(1);
			if (dayPanel.Date == tomorrow)
				drawLeftEdgeHighlighted = true;
			DrawButton(e.Graphics, pnlTop.ClientRectangle, borderColor, cellBorderTodayColor, drawEdge, drawLeftEdgeHighlighted);
		}
		#endregion

		#region DayPanelBodyPaintEvent

		void DayPanelBodyPaintEvent(object sender, PaintEventArgs e)
		{
			Panel pnlBody = (Panel)sender;
			DayPanel dayPanel = (DayPanel)(pnlBody.Parent);
			// fill background
			var rc = pnlBody.ClientRectangle;
			Color backColor = (dayPanel.Date == SelectedDate) ? selectedDayBackgroundColor :
				(!dayPanel.IsOtherMonth ? currentMonthBackgroundColor : otherMonthBackgroundColor);
			e.Graphics.FillRectangle(new SolidBrush(backColor), rc);
			// right edge:
			Pen pen = (dayPanel.Date == DateTime.Today) ? new Pen(cellBorderTodayColor) : new Pen(cellBorderColor);
			pen.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset;
			if (dayPanel.Column == 6)
			{
				pen.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset;
				e.Graphics.DrawLine(pen, pnlBody.ClientRectangle.Right - 1, pnlBody.ClientRectangle.Top, pnlBody.ClientRectangle.Right - 1, pnlBody.ClientRectangle.Bottom);
			}
			// bottom ege:
			pen.Width = 5;
			e.Graphics.DrawLine(pen, Toolkit.BottomLeft(pnlBody.ClientRectangle), Toolkit.BottomRight(pnlBody.ClientRectangle));
			// left edge:
			DateTime tomorrow = DateTime.Today.AddDays(1);
			pen = (dayPanel.Date == DateTime.Today || dayPanel.Date == tomorrow) ? new Pen(cellBorderTodayColor) : new Pen(cellBorderColor);
			e.Graphics.DrawLine(pen, Toolkit.TopLeft(pnlBody.ClientRectangle), Toolkit.BottomLeft(pnlBody.ClientRectangle));
		}
		#endregion

		#region DayPanelBodyClickEvent

		/// <summary>
		/// Clicking anywhere in a body selects that cell's date, padding days included; the shown
		/// month does not change.
		/// </summary>
		void DayPanelBodyClickEvent(object sender, EventArgs e)
		{
			DayPanel dayPanel = (DayPanel)((Panel)sender).Parent;
			SelectedDate = dayPanel.Date;
		}
		#endregion

		#region SetSelectedDate

		/// <summary>
		/// Compares and stores the value only after Toolkit.FloorDay, so it can equal DayPanel.Date
		/// exactly. When it changes, the cells of the new and old dates are invalidated if they are
		/// on the grid; a date with no cell is still stored.
		/// </summary>
		void SetSelectedDate(DateTime value)
		{
			value = Toolkit.FloorDay(value);
			if (selectedDate != value)
			{
				{
					DayPanel p = FindDayPanel(value);
					if (p != null)
					{
						FormsToolkit.InvalidateControl(p, true);
					}
				}
				{
					DayPanel p = FindDayPanel(selectedDate);
					if (p != null)
					{
						FormsToolkit.InvalidateControl(p, true);
					}
				}
				selectedDate = value;
			}
		}
		#endregion

		#region FindDayPanel

		/// <summary>
		/// Linear search by exact DateTime equality. Cells are built with no time part, so a value
		/// that still has one finds nothing and null is returned.
		/// </summary>
		DayPanel FindDayPanel(DateTime value)
		{
			foreach (DayPanel panel in dayPanels)
				if (panel.Date == value)
					return panel;
			return null;
		}
		#endregion

		#region FindEventByData

		/// <summary>
		/// Both sides are typed object, so == is reference equality: a boxed value type matches
		/// only if the very same box is passed. The first match wins, so duplicates are removed one
		/// per call.
		/// </summary>
		EventInfo FindEventByData(object eventTagData)
		{
			foreach (EventInfo info in events)
				if (info.Data == eventTagData)
					return info;
			return null;
		}
		#endregion

		#region fields and properties
		/// <summary>
		/// Starts at DateTime.MinValue, a date no cell of a normal grid shows, so nothing is
		/// highlighted at first.
		/// </summary>
		DateTime selectedDate = DateTime.MinValue;
		#endregion

		#region SetSelectedMonth

		/// <summary>
		/// Rebuilds the grid for the month of the given date between BeginUpdate and EndUpdate, and
		/// returns that month's first day. Items added before are dropped and must be added again.
		/// Weeks run left to right from Sunday, which is DayOfWeek 0.
		/// </summary>
		DateTime SetSelectedMonth(DateTime date)
		{
			BeginUpdate();
			try
			{
				RemoveAllEvents();
				// Disposing a cell also disposes its header, label and body. Clearing the list
				// keeps FindDayPanel from returning disposed cells.
				foreach (Panel panel in dayPanels) {panel.Dispose();}
				dayPanels.Clear();

				int year = date.Year;
				int month = date.Month;
				date = new DateTime(year, month, 1);
				currentMonth = date;
				// The day loop below wraps to a new row after column 6, so it needs one row for
				// each Sunday-started week the month touches.
				tableLayoutPanel1.RowCount = WeeksInMonth(year, month);
				int daysInMonth = DateTime.DaysInMonth(year, month);
				{
					Rectangle rc = tableLayoutPanel1.ClientRectangle;
					int height = rc.Height;
					int columnCount = 7;
					// Replaces the designer's mix of absolute and percent sizes with equal shares
					// of 100/7 percent per column and 100/RowCount percent per row. RowStyles is
					// only grown, so styles left over from a longer month stay and get the same
					// percent.
					foreach (ColumnStyle col in tableLayoutPanel1.ColumnStyles)
					{
						col.SizeType = SizeType.Percent;
						col.Width = 100f / columnCount;
					}
					while (tableLayoutPanel1.RowStyles.Count < tableLayoutPanel1.RowCount)
						tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent));
					foreach (RowStyle row in tableLayoutPanel1.RowStyles)
					{
						row.SizeType = SizeType.Percent;
						row.Height = 100f / tableLayoutPanel1.RowCount;
					}

					int row0 = 0;
					// The weekday of the 1st is both its column and the number of padding days
					// before it. For example, a month starting on Wednesday gives col0 = 3, so the
					// previous month fills columns 0 to 2.
					int col0 = (int)currentMonth.DayOfWeek;
					if (col0 > 0)
					{
						int n = col0;
						Debug.Assert(n > 0, "num5 > 0");
						int pmyear = year;
						// January wraps back to December of the year before.
						int pmmonth = month - 1;
						if (pmmonth == 0)
						{
							pmmonth = 12;
							pmyear--;
						}
						// First padding day: a 31-day previous month with n = 3 gives 29, so days
						// 29, 30 and 31 are shown.
						int pmFirstDay = DateTime.DaysInMonth(pmyear, pmmonth) - n + 1;
						for (int i = 0; i < col0; i++)
						{
							// Only the first padding cell shows its month name, and it adds the
							// year when that month is January.
							DayPanel dayPanel = CreateDayPanel(new DateTime(pmyear, pmmonth, pmFirstDay), i == 0, pmmonth == 1 && i == 0);
							dayPanel.IsOtherMonth = true;
							tableLayoutPanel1.SetCellPosition(dayPanel, new TableLayoutPanelCellPosition(i, row0));
							pmFirstDay++;
						}
					}

					// Each day goes to (col0, row0), wrapping to column 0 of the next row after
					// column 6. Day 1 shows its month name, and in January the year too.
					for (int day = 1; day <= daysInMonth; day++)
					{
						DayPanel dayPanel = CreateDayPanel(new DateTime(year, month, day), day == 1, day == 1 && month == 1);
						dayPanel.Row = row0;
						dayPanel.Column = col0;
						tableLayoutPanel1.SetCellPosition(dayPanel, new TableLayoutPanelCellPosition(col0, row0));
						col0++;
						if (col0 > 6)
						{
							col0 = 0;
							row0++;
						}
					}

					// Fills the rest of a partial last row with the next month's first days; col0
					// is 0 when the month ended in column 6, so none are added.
					if (col0 > 0 && col0 <= 6)
					{
						int day = 1;

						int nmyear = year;
						int nmmonth = month + 1;
						// December wraps to January of the next year.
						if (nmmonth > 12)
						{
							nmmonth = 1;
							nmyear++;
						}

						for (int i = col0; i <= 6; i++)
						{
							DayPanel dayPanel = CreateDayPanel(new DateTime(nmyear, nmmonth, day), day == 1, day == 1 && nmmonth == 1);
							dayPanel.IsOtherMonth = true;
							tableLayoutPanel1.SetCellPosition(dayPanel, new TableLayoutPanelCellPosition(i, row0));
							day++;
						}
					}
					return currentMonth;
				}
			}
			finally
			{
				EndUpdate();
			}
		}

		#endregion

		#region WeeksInMonth

		/// <summary>
		/// Row count: the Toolkit.WeekNumber of the last day minus that of the first day, plus one.
		/// </summary>
		int WeeksInMonth(int calendarYear, int calendarMonth)
		{
			DateTime date1 = new DateTime(calendarYear, calendarMonth, 1);
			DateTime date2 = new DateTime(calendarYear, calendarMonth, DateTime.DaysInMonth(calendarYear, calendarMonth));
			int weekNumber1 = Toolkit.WeekNumber(date1);
			int weekNumber2 = Toolkit.WeekNumber(date2);
			return weekNumber2 - weekNumber1 + 1;
		}
		#endregion
		#region CreateDayPanel

		/// <summary>
		/// Builds one cell and registers it in dayPanels; the caller places it with
		/// SetCellPosition. The cell holds a 19-pixel header docked at the top with a bold day
		/// label, and a body filling the rest. The body is named "pnlBody", the key AddEvent uses
		/// to find it.
		/// </summary>
		DayPanel CreateDayPanel(DateTime date, bool showMonth, bool showYear)
		{
			DayPanel pnlDayResult = new DayPanel();
			pnlDayResult.Name = "DayPanel_" + date.ToString();
			dayPanels.Add(pnlDayResult);
			pnlDayResult.Date = date;
			Panel pnlDay = pnlDayResult;
			pnlDay.Dock = DockStyle.Fill;
			pnlDay.Margin = new Padding(0);
			pnlDay.Padding = new Padding(0);
			pnlDay.Parent = tableLayoutPanel1;
			Panel pnlTop = new Panel();
			pnlTop.Name = pnlDay.Name + "_Top";
			pnlTop.Parent = pnlDay;
			pnlTop.Dock = DockStyle.Top;
			pnlTop.Height = 20 - 1;
			pnlTop.BackColor = dayButtonBorderColor;
			pnlTop.Paint += DayPanelTopPaintEvent;
			// day button:
			Label lblDay = new Label();
			lblDay.Margin = new Padding(3, 0 + 1, 3, 0 + 1);
			lblDay.Name = pnlTop.Name + "_lbl";
			lblDay.Parent = pnlTop;
			lblDay.Dock = DockStyle.Left;
			lblDay.AutoSize = false;
			lblDay.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// "%d" makes a lone d a custom format giving just the day number, not the standard
			// short-date pattern.
			if (showYear)
				lblDay.Text = date.ToString("MMM d, yyyy");
			else if (showMonth)
				lblDay.Text = date.ToString("MMM d");
			else
				lblDay.Text = date.ToString("%d");
			lblDay.BackColor = Color.Transparent;
			lblDay.Font = new Font(lblDay.Font, System.Drawing.FontStyle.Bold);
			// pnlBody
			Panel pnlBody = new Panel();
			pnlBody.Name = "pnlBody";
			pnlBody.Parent = pnlDay;
			pnlBody.Dock = DockStyle.Fill;
			// Moving the Fill-docked body to the front of the z-order makes docking place the
			// header first, so the body takes only the space left below it.
			pnlBody.BringToFront();
			pnlBody.Paint += DayPanelBodyPaintEvent;
			pnlBody.Click += DayPanelBodyClickEvent;
			return pnlDayResult;
		}

		#endregion

		#region DrawCalendarButton

		/// <summary>
		/// Does nothing for an empty rectangle. DrawRectangle covers one pixel more than the given
		/// height and width, so the height is cut by one to keep the bottom line inside. The width
		/// is cut only when drawRightEdge; otherwise the right line falls outside and is clipped.
		/// </summary>
		static void DrawButton(Graphics graphics, Rectangle rectangle, Color colorNormal, Color colorHighlighted,
			bool drawRightEdge, bool drawLeftEdgeHighlighted)
		{
			if (rectangle.IsEmpty)
				return;
			Toolkit.DrawButtonGradient(graphics, rectangle, colorNormal);
			{
				Rectangle r = rectangle;
				r.Height--;
				if (drawRightEdge)
					r.Width--;
				graphics.DrawRectangle(new Pen(colorNormal), r);
			}
			if (drawLeftEdgeHighlighted)
			{
				Pen pen = new Pen(colorHighlighted);
				graphics.DrawLine(pen, Toolkit.TopLeft(rectangle), Toolkit.BottomLeft(rectangle));
			}
		}
		#endregion

		#region BeginUpdate/EndUpdate
		/// <summary>
		/// Reading Handle creates the window handle if it does not exist yet, which happens when
		/// the constructor rebuilds the grid.
		/// </summary>
		public void BeginUpdate()
		{
			if (updateLockCount <= 0)
			{
				updateLockCount++;
				tableLayoutPanel1.SuspendLayout();
				LockWindowUpdate(this.Handle);
			}
		}

		public void EndUpdate()
		{
			if (updateLockCount > 0)
			{
				updateLockCount--;
				if (updateLockCount == 0)
				{
					tableLayoutPanel1.ResumeLayout();
					LockWindowUpdate((IntPtr)0);
				}
			}
		}
		#endregion
		#region AddEvent RemoveEvent RemoveAllEvents
		/// <summary>
		/// The cell is looked up by the date returned from Toolkit.FloorDay. If no cell in the
		/// grid holds that date, nothing is added.
		/// </summary>
		public void AddEvent(DateTime eventDate, String text, Object data)
		{
			eventDate = Toolkit.FloorDay(eventDate);
			DayPanel dayPanel = FindDayPanel(eventDate);
			if (dayPanel != null)
			{
				// Finds the body by the name CreateDayPanel gave it.
				Panel body = (Panel)dayPanel.Controls["pnlBody"];
				if (body != null)
				{
					Label lbl = new Label();
					lbl.Visible = false;
					lbl.Parent = body;
					lbl.Dock = DockStyle.Top;
					lbl.BackColor = Color.Transparent;
					lbl.Text = text;
					lbl.AutoSize = true;
					lbl.Padding = new Padding(2, 0, 2, 1);
					lbl.Visible = true;
					lbl.Click += EventLabelClickEvent;
					EventInfo info = new EventInfo();
					info.Date = eventDate;
					info.Caption = text;
					info.Data = data;
					info.EventLabel = lbl;
					info.DayPanel = dayPanel;
					// Lets EventLabelClickEvent get from the clicked label back to its EventInfo.
					lbl.Tag = info;
					events.Add(info);
				}
			}
		}

		/// <summary>
		/// Disposing the label also takes it off its body panel. Only the first item holding the
		/// same data object is removed.
		/// </summary>
		public void RemoveEvent(object eventTagData)
		{
			EventInfo info = FindEventByData(eventTagData);
			if (info != null)
			{
				info.EventLabel.Dispose();
				info.EventLabel = null;
				events.Remove(info);
			}
		}

		/// <summary>
		/// Disposes every item label and empties the list; the cells themselves stay.
		/// </summary>
		public void RemoveAllEvents()
		{
			foreach (EventInfo info in events)
			{
				info.EventLabel.Dispose();
				info.EventLabel = null;
			}
			events.Clear();
		}
		#endregion
		#region IMonthCalendarViewer implementation

		/// <summary>
		/// Always null, because this viewer keeps no item selection.
		/// </summary>
		object IMonthCalendarViewer.SelectedItem => null;

		/// <summary>
		/// Goes through SetSelectedMonth, so every existing item is cleared.
		/// </summary>
		void IMonthCalendarViewer.SetMonth(int year, int month)
		{
			SetSelectedMonth(new DateTime(year, month, 1));
		}

		/// <summary>
		/// Both AddItem overloads forward to AddEvent, so an item dated outside the shown grid is
		/// dropped.
		/// </summary>
		void IMonthCalendarViewer.AddItem(MonthCalendarItem item)
		{
			AddEvent(item.ItemDate, item.ItemText, item.ItemData);
		}

		void IMonthCalendarViewer.AddItem(DateTime itemDate, string itemText, object itemData)
		{
			this.AddEvent(itemDate, itemText, itemData);
		}

		void IMonthCalendarViewer.RemoveItem(object itemData)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		void IMonthCalendarViewer.ClearItems()
		{
			RemoveAllEvents();
		}

		event ItemClickEventHandler IMonthCalendarViewer.ItemClick
		{
			add
			{
				throw new Exception("The method or operation is not implemented.");
			}
			remove
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}
		#endregion

		#region Dispose
		/// <summary>
		/// Disposes the designer container; the base class disposes the child controls.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Component Designer generated code
		private System.ComponentModel.IContainer components;

		private Panel pnlMain;
		private TableLayoutPanel tableLayoutPanel1;

		/// <summary>
		/// SetSelectedMonth replaces the column and row styles and the five-row count set here
		/// during construction; the 16-pixel top padding stays.
		/// </summary>
		private void InitializeComponent()
		{
			this.pnlMain = new System.Windows.Forms.Panel();
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.pnlMain.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlMain
			// 
			this.pnlMain.Controls.Add(this.tableLayoutPanel1);
			this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlMain.Location = new System.Drawing.Point(0, 0);
			this.pnlMain.Name = "pnlMain";
			this.pnlMain.Size = new System.Drawing.Size(528, 421);
			this.pnlMain.TabIndex = 2;
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.BackColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.tableLayoutPanel1.ColumnCount = 7;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 41.34615F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 58.65385F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 66F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 92F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 83F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 85F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 78F));
			this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.Padding = new System.Windows.Forms.Padding(0, 20 - 4, 0, 0);
			this.tableLayoutPanel1.RowCount = 5;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 49.18033F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50.81967F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 85F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 85F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 94F));
			this.tableLayoutPanel1.Size = new System.Drawing.Size(528, 421);
			this.tableLayoutPanel1.TabIndex = 0;
			// 
			// MonthCalendar
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.pnlMain);
			this.Name = "MonthCalendar";
			this.Size = new System.Drawing.Size(528, 421);
			this.pnlMain.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
