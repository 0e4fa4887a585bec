/*
 * Owner-drawn ListView that paints selected rows with a horizontal gradient from HighlightColor to
 * the item's back color, draws 16x16 images from SmallImageList, and can filter rows by column
 * values. WndProc turns scroll, wheel and key messages into the Scroll event. It maps context-menu
 * messages, received while the mouse is outside the items area, to a column and raises
 * ColumnContextMenuClicked. With EnableColumnFilter on, that event opens a panel listing a
 * column's distinct values with checkboxes; checking or unchecking one moves rows between Items
 * and removedItems. itemsInColumn keeps each column's check states across openings, selectedColumn
 * names the column the panel edits, and ColumnFilterClear drops all of this and restores hidden
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using static System.Windows.Forms.ListView;
using Image = System.Drawing.Image;
using System.Collections;
using System.ComponentModel;

namespace GalnoBex.Controls
{
    public class ListViewColor : ListView
    {
        /// <summary>
        /// Signature of ColumnContextMenuClicked; p is the cursor position in this control's client
        /// coordinates, not shifted for horizontal scrolling.
        /// </summary>
        public delegate void ColumnContextMenuHandler(object sender, ColumnHeader columnHeader, Point p);

        /// <summary>
        /// Set at the start of every WndProc call to the name Win32Helper.GetWMName gives for the
        /// message; protected, so subclasses can read it.
        /// </summary>
        protected string lastMessage = "";
        /// <summary>
        /// Cache for FirstVisibleColumnIndex; -1 forces a recompute and is set back whenever a
        /// column width changes.
        /// </summary>
        private int firstVisibleColumnIndex = -1;
        /// <summary>
        /// Bounds of the sub-item found by the last FirstVisibleColumnIndex search; X starts at
        /// int.MinValue so it cannot match a real item position.
        /// </summary>
        private Rectangle prevBounds = new(int.MinValue, 0, 0, 0);

        /// <summary>
        /// Per-column filter state: each distinct cell text maps to whether its checkbox is
        /// checked.
        /// </summary>
        private class StringBoolList
        {
            private Dictionary<string, bool> StringBools = [];

            /// <summary>
            /// Keeps an existing value untouched, so reopening the panel preserves earlier check
            /// states; only new texts get defaultValue.
            /// </summary>
            public void AddValue(string stringValue, bool defaultValue)
            {
                if (!StringBools.ContainsKey(stringValue))
                {
                    StringBools.Add(stringValue, defaultValue);
                }
            }

            /// <summary>
            /// Inserts or overwrites, so it works whether or not the text was listed before.
            /// </summary>
            public void ModifyValue(string stringValue, bool newValue)
            {
                if (!StringBools.ContainsKey(stringValue))
                {
                    StringBools.Add(stringValue, newValue);
                }
                else
                {
                    StringBools[stringValue] = newValue;
                }
            }

            public int Count
            {
                get { return StringBools.Count; }
            }

            public Dictionary<string, bool>.KeyCollection GetKeys()
            {
                return StringBools.Keys;
            }

            /// <summary>
            /// Texts never stored count as checked unless null or empty, e.g. GetValue("") gives
            /// false while an unlisted "abc" gives true; rows with empty cells are therefore hidden
            /// whenever a filter is active on that column.
            /// </summary>
            public bool GetValue(string stringValue)
            {
                if (!StringBools.ContainsKey(stringValue))
                {
                    return (string.IsNullOrEmpty(stringValue) ? false : true);
                }
                else
                {
                    return StringBools[stringValue];
                }
            }

            /// <summary>
            /// True only when the stored values are not all equal, e.g. {a:true, b:false} gives
            /// true, while {a:false, b:false}, a single entry or an empty list gives false, so
            /// all-unchecked is treated the same as all-checked.
            /// </summary>
            public bool HasCustomValue()
            {
                int index = 0;
                bool prevValue = false;

                foreach (bool newValue in StringBools.Values)
                {
                    if (index == 0)
                    {
                        prevValue = newValue;
                    }
                    else if (prevValue != newValue)
                    {
                        return true;
                    }

                    index += 1;
                }

                return false;
            }
        }

        /// <summary>
        /// Left-hand color of the selection gradient drawn in ListViewColor_DrawItem; the
        /// constructor sets the default.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Color HighlightColor { get; set; }

        /// <summary>
        /// Raised from WndProc with the column under the cursor; InitFilterControls subscribes the
        /// filter panel to it.
        /// </summary>
        public event ColumnContextMenuHandler ColumnContextMenuClicked;

        /// <summary>
        /// Marks the pointer as over the items area; WndProc ignores context-menu messages while
        /// this is true.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _OnItemsArea = true;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _OnItemsArea = false;
        }

        /// <summary>
        /// Raised from WndProc for scroll, wheel and key messages.
        /// </summary>
        public event ScrollEventHandler Scroll;

        protected virtual void OnScroll(ScrollEventArgs e)
        {
            ScrollEventHandler handler = Scroll;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Win32 message numbers checked in WndProc.
        /// </summary>
        const int WM_CONTEXTMENU = 0x7B;
        const int WM_VSCROLL = 0x115;
        const int WM_MOUSEWHEEL = 0x020A; // or 522
        const int WM_KEYUP = 0x101;
        const int WM_KEYDOWN = 0x100;

        private bool _OnItemsArea;

        /// <summary>
        /// Every message is still passed to base.WndProc at the end, so this override only observes
        /// and raises events.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            lastMessage = Win32.Win32Helper.GetWMName((uint)m.Msg);
            
            if (m.Msg == WM_VSCROLL || m.Msg == WM_MOUSEWHEEL || m.Msg == WM_KEYUP || m.Msg == WM_KEYDOWN)
            {
                // For WM_VSCROLL the low word of wParam is the scroll request code; for the wheel
                // and key messages the same bits carry their own data and are cast unchanged.
                // NewValue is always 0.
                int LoWord = (int)(m.WParam.ToInt64() & 0xFFFF);
                OnScroll(new ScrollEventArgs((ScrollEventType)LoWord, 0));
            }
            else if (m.Msg == WM_CONTEXTMENU)
            {
                if (!_OnItemsArea)
                {
                    // Client-coordinate cursor position; this unshifted point is what handlers
                    // receive.
                    Point temp = PointToClient(Cursor.Position);
                    Point p;
                    if (Items.Count > 0)
                    {
                        // When scrolled horizontally the first item's X is negative, so
                        // subtracting it gives a position along the columns, e.g. Position.X -120
                        // and cursor X 50 give p.X 170.
                        int offSetX = Items[0].Position.X;
                        p = new Point(temp.X + (offSetX * -1), temp.Y);
                    }
                    else if (VirtualMode)
                    {
                        // A virtual list cannot take a temporary item, so no scroll offset is
                        // applied here.
                        p = temp;
                    }
                    else
                    {
                        // With no items, a throwaway item is added just to read its X and then
                        // removed; BeginUpdate/EndUpdate in try/finally keep it from being painted
                        // and restore the update count even if something throws.
                        BeginUpdate();
                        try
                        {
                            ListViewItem lvTest = Items.Add("test");
                            int offSetX = Items[0].Position.X;
                            p = new Point(temp.X + (offSetX * -1), temp.Y);
                            Items.Remove(lvTest);
                        }
                        finally
                        {
                            EndUpdate();
                        }
                    }

                    // The first column whose running right edge passes p.X is hit, walking Columns
                    // in collection order, e.g. widths 100, 80, 60 and p.X 150 select the second
                    // column; a point past all columns raises nothing.
                    int accumulatedColumnWidth = 0;
                    foreach (ColumnHeader columnHeader in Columns)
                    {
                        accumulatedColumnWidth += columnHeader.Width;
                        if (p.X < accumulatedColumnWidth)
                        {
                            if (ColumnContextMenuClicked == null)
                                break;

                            ColumnContextMenuClicked(this, columnHeader, temp);

                            break;
                        }
                    }
                }
            }
    
            base.WndProc(ref m);
        }

        public ListViewColor()
            : base()
        {
            // OwnerDraw must be true for the DrawItem, DrawSubItem and DrawColumnHeader handlers
            // below to be called.
            OwnerDraw = true;
            // comment this line to disable highlighting
            DrawItem += new DrawListViewItemEventHandler(ListViewColor_DrawItem);
            DrawSubItem += new DrawListViewSubItemEventHandler(ListViewColor_DrawSubItem);
            DrawColumnHeader += new DrawListViewColumnHeaderEventHandler(ListViewColor_DrawColumnHeader);
            ItemMouseHover += new ListViewItemMouseHoverEventHandler(ListViewColor_ItemMouseHover);
            ColumnWidthChanged += new ColumnWidthChangedEventHandler(ListViewColor_ColumnWidthChanged);
            // default highlight
            HighlightColor = Color.FromArgb(87, 168, 250);
        }

        /// <summary>
        /// Column layout changed, so the cached first visible column is dropped and the control
        /// repainted.
        /// </summary>
        private void ListViewColor_ColumnWidthChanged(object sender, ColumnWidthChangedEventArgs e)
        {
            firstVisibleColumnIndex = -1;
            Invalidate();
        }

        /// <summary>
        /// Repaints a selected item immediately (invalidateOnly false) when the mouse hovers over
        /// it.
        /// </summary>
        private void ListViewColor_ItemMouseHover(object sender, ListViewItemMouseHoverEventArgs e)
        {
            if (e.Item == null)
                return;

            if (e.Item.Selected)
            {
                RedrawItems(e.Item.Index, e.Item.Index, false);
            }
        }

        private int columnHeight = 0;

        /// <summary>
        /// Headers keep the default look; the header height is recorded so the filter panel can be
        /// placed just below it.
        /// </summary>
        private void ListViewColor_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
            columnHeight = e.Bounds.Height;
        }

        /// <summary>
        /// Index of the last selected item drawn and when; DrawItem updates them when the index
        /// changes or five seconds have passed.
        /// </summary>
        private int lastItemRedrawIndex = -1;
        private DateTime lastItemRedrawTime = DateTime.MinValue;

        /// <summary>
        /// Leftmost column after column 0 whose cell on the first item reaches past x = 0 with a
        /// positive width, e.g. no scrolling and a visible column 1 give 1. Column 0 is always
        /// skipped; an empty list gives 0, and if nothing qualifies the result equals the column
        /// count. The cached value is reused while it is non-negative and Items[0].Bounds.X equals
        /// the X stored in prevBounds.
        /// </summary>
        private int FirstVisibleColumnIndex
        {
            get
            {
                if (Items.Count == 0)
                {
                    return 0;
                }

                if ((prevBounds.X == Items[0].Bounds.X) && (firstVisibleColumnIndex >= 0))
                {
                    return firstVisibleColumnIndex;
                }

                firstVisibleColumnIndex = 0;

                foreach (ColumnHeader column in Columns)
                {
                    if (column.Index == 0)
                    {
                        firstVisibleColumnIndex += 1;
                        continue;
                    }
                    
                    // The counter doubles as the sub-item index, matching column.Index because
                    // Columns is walked in order.
                    Rectangle sub = Items[0].SubItems[firstVisibleColumnIndex].Bounds;
                    if (((sub.X + sub.Width) > 0) && (column.Width > 0))
                    {
                        prevBounds = new Rectangle(sub.Location, sub.Size);
                        return firstVisibleColumnIndex;
                    }

                    firstVisibleColumnIndex += 1;
                }

                return firstVisibleColumnIndex;
            }
        }

        private void ListViewColor_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // Only unselected rows get a background fill, so on selected rows the gradient painted
            // by DrawItem stays visible under every cell.
            if (!e.Item.Selected || (e.ColumnIndex != FirstVisibleColumnIndex))
                if (!e.Item.Selected)
                    using (SolidBrush brush = new(e.Item.BackColor))
                        e.Graphics.FillRectangle(brush, e.Bounds);
        
            // Column Image?
            if ((e.SubItem.Tag is int) && (SmallImageList != null))
            {
                // An int Tag on a sub-item is an image index; index 0 is never drawn, so slot 0 of
                // SmallImageList acts as no image.
                int imageIndex = (int)e.SubItem.Tag;
                if ((imageIndex > 0) && (imageIndex < SmallImageList.Images.Count))
                {
                    Rectangle rect = new(e.Bounds.X, e.Bounds.Y, 16, 16);
                    e.Graphics.DrawImage(SmallImageList.Images[imageIndex], rect);
                }
            }

            // Default text drawing runs after the image, inside the same cell bounds.
            e.DrawText();

            return;
        }

        private void ListViewColor_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            // Draw the selector bar
            if (e.Item.Selected)
            {
                // The bar spans the client width, or the item width when narrower, e.g. client 500
                // and item 400 give a 400-wide bar.
                Rectangle r = new(0, e.Item.Bounds.Y, ClientRectangle.Width, e.Item.Bounds.Height);

                if (e.Item.Bounds.Width < ClientRectangle.Width)
                {
                    r.Width = e.Item.Bounds.Width;
                }

                // Horizontal gradient from HighlightColor at the left to the item's own back color
                // at the right.
                using (LinearGradientBrush brush = new(r, HighlightColor, e.Item.BackColor, LinearGradientMode.Horizontal))
                    e.Graphics.FillRectangle(brush, r);

                // Records the selected item index and time when the index changes or five seconds
                // have passed since the last record.
                if ((lastItemRedrawIndex != e.ItemIndex) || (DateTime.Now.Subtract(lastItemRedrawTime).TotalSeconds >= 5))
                {
                    lastItemRedrawIndex = e.ItemIndex;
                    lastItemRedrawTime = DateTime.Now;
                }
            }

            if (SmallImageList != null)
            {
                // Same rule as sub-item images: only indexes from 1 to Count - 1 are drawn, at the
                // item's top-left.
                int imageIndex = e.Item.ImageIndex;
                if ((imageIndex > 0) && (imageIndex < SmallImageList.Images.Count))
                {
                    Rectangle rect = new(e.Bounds.X, e.Bounds.Y, 16, 16);
                    e.Graphics.DrawImage(SmallImageList.Images[imageIndex], rect);
                }
            }

            // Draw the item text for views other than the Details view.
            if (View != View.Details)
            {
                e.DrawText();
            }
        }

        /// <summary>
        /// Read only when InitFilterControls creates the cancel button, so it must be set before
        /// EnableColumnFilter becomes true.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Image CancelButtonImage { get; set; }

        private bool enableColumnFilter = false;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool EnableColumnFilter
        {
            get { return enableColumnFilter; }
            // Turning the filter off restores all hidden rows; turning it on builds the panel
            // controls once.
            set
            {
                enableColumnFilter = value;

                if (!enableColumnFilter)
                {
                    ColumnFilterClear();
                }
                else
                {
                    InitFilterControls();
                }
            }
        }

        /// <summary>
        /// Forgets every column's check states and appends the hidden rows back at the end of
        /// Items, so their earlier order is not kept unless the list sorts.
        /// </summary>
        public void ColumnFilterClear()
        {
            itemsInColumn.Clear();
            if (removedItems.Count > 0)
                Items.AddRange(removedItems.ToArray());
            removedItems.Clear();
            selectedColumn = null;

            if (checkedListViewPanel != null)
                checkedListViewPanel.Visible = false;
        }

        /// <summary>
        /// Guarded by the panel being null, so the event handler is subscribed and the controls
        /// created only once. The cancel button sits 2 px inside the panel's top-right corner, e.g.
        /// 400 - 24 - 2 = 374 for X.
        /// </summary>
        private void InitFilterControls()
        {
            if (checkedListViewPanel == null)
            {
                ColumnContextMenuClicked += new ColumnContextMenuHandler(lvResults_ColumnContextMenuClicked);

                checkedListViewPanel = new Panel() {Size = new Size(400, 400), Visible = false };

                this.Controls.Add(checkedListViewPanel);

                checkedListView = new ListView() { View = System.Windows.Forms.View.List, Dock = DockStyle.Fill };

                checkedListView.ItemChecked += new ItemCheckedEventHandler(checkedListView_ItemChecked);
                checkedListView.LostFocus += new EventHandler(checkedListView_LostFocus);

                checkedListViewPanel.Controls.Add(checkedListView);

                cancelButton = new Button() { Text = "", Image = CancelButtonImage, TextImageRelation = TextImageRelation.Overlay, Size = new Size(24, 24) };
                cancelButton.Location = new Point(checkedListViewPanel.Width - cancelButton.Width - 2, 2);

                checkedListViewPanel.Controls.Add(cancelButton);
                cancelButton.BringToFront();
            }
        }

        /// <summary>
        /// Disposes the lazily created filter controls when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            
            if (disposing)
            {
                if (checkedListViewPanel != null)
                    checkedListViewPanel.Dispose();

                if (checkedListView != null)
                    checkedListView.Dispose();

                if (cancelButton != null)
                    cancelButton.Dispose();
            }
        }

        /// <summary>
        /// Raises RetrieveVirtualItem directly to get the item at index; the result is whatever a
        /// handler set, or null if none did.
        /// </summary>
        private ListViewItem GetVirtualListItem(int index)
        {
            RetrieveVirtualItemEventArgs rvie = new(index);
            OnRetrieveVirtualItem(rvie);
            return rvie.Item;
        }

        /// <summary>
        /// Check states per column, kept across panel openings until ColumnFilterClear.
        /// </summary>
        private Dictionary<ColumnHeader, StringBoolList> itemsInColumn = [];
        /// <summary>
        /// Column the panel currently edits; while null, checkbox changes are ignored.
        /// </summary>
        private ColumnHeader selectedColumn = null;
        /// <summary>
        /// Rows filtered out of Items, kept so they can be re-added.
        /// </summary>
        private List<ListViewItem> removedItems = [];

        /// <summary>
        /// Collects the distinct non-blank values of the column from shown rows and from hidden
        /// rows, so filtered-out values stay listed, then opens the panel below the header.
        /// </summary>
        private void lvResults_ColumnContextMenuClicked(object sender, ColumnHeader columnHeader, Point p)
        {
            if (!enableColumnFilter)
                return;

            // Cleared first so the ItemChecked events raised while the checkbox list is cleared
            // and refilled do not refilter rows.
            selectedColumn = null;

            InitFilterControls();

            checkedListView.Items.Clear();

            if (!itemsInColumn.ContainsKey(columnHeader))
            {
                itemsInColumn.Add(columnHeader, new StringBoolList());
            }

            StringBoolList stringBoolList = itemsInColumn[columnHeader];

            if (VirtualMode)
            {
                for (int i = 0; i < VirtualListSize; i++)
                {
                    ListViewItem item = GetVirtualListItem(i);
                    if (columnHeader.Index == 0)
                    {
                        // Whitespace-only cells are skipped, but the stored key is the untrimmed
                        // text.
                        if (!string.IsNullOrEmpty(item.Text.Trim()))
                        {
                            stringBoolList.AddValue(item.Text, false);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(item.SubItems[columnHeader.Index].Text.Trim()))
                        {
                            stringBoolList.AddValue(item.SubItems[columnHeader.Index].Text, false);
                        }
                    }
                }

                foreach (ListViewItem item in removedItems)
                {
                    if (columnHeader.Index == 0)
                    {
                        if (!string.IsNullOrEmpty(item.Text.Trim()))
                        {
                            stringBoolList.AddValue(item.Text, false);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(item.SubItems[columnHeader.Index].Text.Trim()))
                        {
                            stringBoolList.AddValue(item.SubItems[columnHeader.Index].Text, false);
                        }
                    }
                }
            }
            else
            {
                foreach (ListViewItem item in Items)
                {
                    if (columnHeader.Index == 0)
                    {
                        if (!string.IsNullOrEmpty(item.Text.Trim()))
                        {
                            stringBoolList.AddValue(item.Text, false);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(item.SubItems[columnHeader.Index].Text.Trim()))
                        {
                            stringBoolList.AddValue(item.SubItems[columnHeader.Index].Text, false);
                        }
                    }
                }

                foreach (ListViewItem item in removedItems)
                {
                    if (columnHeader.Index == 0)
                    {
                        if (!string.IsNullOrEmpty(item.Text.Trim()))
                        {
                            stringBoolList.AddValue(item.Text, false);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(item.SubItems[columnHeader.Index].Text.Trim()))
                        {
                            stringBoolList.AddValue(item.SubItems[columnHeader.Index].Text, false);
                        }
                    }
                }
            }

            // With one value or none there is nothing to choose, so the panel is hidden instead.
            if (stringBoolList.Count > 1)
            {
                checkedListView.CheckBoxes = true;

                IEnumerable<string> keys = stringBoolList.GetKeys();
                foreach (string key in keys)
                {
                    bool selected = stringBoolList.GetValue(key);

                    // New values start unchecked; since all-unchecked counts as no filter, the
                    // first opening shows every row.
                    ListViewItem item = new(key) { Checked = selected };
                    checkedListView.Items.Add(item);
                }

                // Set only after the list is filled, which enables filtering on later checkbox
                // changes.
                selectedColumn = columnHeader;
                // Placed at p first so Right and Bottom reflect the requested position.
                checkedListViewPanel.Location = p;

                // The panel's bottom-right in screen coordinates is tested against the screen
                // bounds and moved back inside, e.g. list at the screen origin, p (1700, 50),
                // 400-wide panel and a 1920-wide screen give a bottom-right X of 2100, shifted to
                // 1700, so the panel's left becomes 1300.
                Point clientAreaBotRight = PointToScreen(new Point(checkedListViewPanel.Right, checkedListViewPanel.Bottom));
                System.Drawing.Rectangle workingArea = Screen.FromControl(this).Bounds;

                if (workingArea.Right < clientAreaBotRight.X)
                {
                    clientAreaBotRight = new Point(clientAreaBotRight.X - checkedListViewPanel.Width, clientAreaBotRight.Y);
                }

                if (workingArea.Bottom < clientAreaBotRight.Y)
                {
                    clientAreaBotRight = new Point(clientAreaBotRight.X, workingArea.Bottom - checkedListViewPanel.Height);
                }

                Point desiredLoc = new(clientAreaBotRight.X - checkedListViewPanel.Width, clientAreaBotRight.Y - checkedListViewPanel.Height);

                desiredLoc = PointToClient(desiredLoc);

                // The vertical result is replaced by the header height, so the panel always opens
                // right under the column headers.
                desiredLoc = new Point(desiredLoc.X, columnHeight); 

                checkedListViewPanel.Location = desiredLoc;
                checkedListViewPanel.Visible = true;
                checkedListViewPanel.BringToFront();

                // Focus is moved so the panel hides itself through LostFocus when the user clicks
                // elsewhere.
                if (checkedListView.CanFocus)
                    checkedListView.Focus();
            }
            else
            {
                checkedListViewPanel.Visible = false;
            }
        }

        /// <summary>
        /// Hiding keeps all filter state; reopening shows the same checks.
        /// </summary>
        private void checkedListView_LostFocus(object sender, EventArgs e)
        {
            checkedListViewPanel.Visible = false;
        }

        /// <summary>
        /// Applies one checkbox change: rows in Items that now fail the selected column are hidden,
        /// and hidden rows are re-added when they pass this column and every other column with a
        /// custom filter.
        /// </summary>
        private void checkedListView_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (selectedColumn == null)
                return;

            List<ListViewItem> currentItemsToRetainInXX = [];
            List<ListViewItem> currentItemsForXXColumn = [];

            BeginUpdate();

            try
            {
                if (itemsInColumn.ContainsKey(selectedColumn))
                {
                    StringBoolList stringBoolList = itemsInColumn[selectedColumn];
                    
                    stringBoolList.ModifyValue(e.Item.Text, e.Item.Checked);
                    bool allSelected = !stringBoolList.HasCustomValue();

                    foreach (ListViewItem item in Items)
                    {
                        // When allSelected, no row is removed. Example: a checked and b unchecked
                        // hides rows with b or an empty cell and keeps rows with a.
                        if (!allSelected && !stringBoolList.GetValue(item.SubItems[selectedColumn.Index].Text))
                        {
                            currentItemsToRetainInXX.Add(item);
                            item.Remove();
                        }
                    }


                    foreach (ListViewItem item in removedItems)
                    {
                        // A hidden row can return only if this column accepts it first.
                        bool newState = allSelected || stringBoolList.GetValue(item.SubItems[selectedColumn.Index].Text);

                        if (newState)
                        {
                            // Other columns veto only when they have a custom filter; the first
                            // rejecting column stops the check.
                            foreach (ColumnHeader columnKey in itemsInColumn.Keys)
                            {
                                if (!columnKey.Equals(selectedColumn))
                                {
                                    StringBoolList otherStringBoolList = itemsInColumn[columnKey];
                                    if (otherStringBoolList.HasCustomValue())
                                        newState = otherStringBoolList.GetValue(item.SubItems[columnKey.Index].Text);
                                    if (!newState)
                                        break;
                                }
                            }

                            if (newState)
                            {
                                // Restored rows are appended at the end of Items.
                                Items.Add(item);
                                currentItemsForXXColumn.Add(item);
                            }
                        }
                    }

                    // Newly hidden rows are added only after the restore loop so they are not
                    // re-added in the same pass, and restored rows are removed here because
                    // removedItems cannot change while it is being enumerated.
                    removedItems.AddRange(currentItemsToRetainInXX);

                    foreach (ListViewItem item in currentItemsForXXColumn)
                    {
                        _ = removedItems.Remove(item);
                    }
                }
            }
            finally
            {
                EndUpdate();
            }
        }

        /// <summary>
        /// Filter controls stay null until InitFilterControls runs.
        /// </summary>
        private Panel checkedListViewPanel;
        private ListView checkedListView;
        private Button cancelButton;
    }
}
