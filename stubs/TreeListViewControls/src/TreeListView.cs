// Stand-in for the TreeListViewControls library: a tree whose rows have columns. Holds nodes,
// columns and a selection, draws them, expands on the +/- box (raising the expand events),
// selects on click, raises ColumnClick on a header click and sorts nodes. Only what GalnoBex calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TreeListViewControls
{
    /// <summary>
    /// Shown in a cell in place of a string.
    /// </summary>
    public class TreeListCellData
    {
        public string Text { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }

    public class TreeListColumn
    {
        public string Header { get; set; }
        public int Width { get; set; }
        public ContentAlignment Alignment { get; set; }
        public object Tag { get; set; }
    }

    public class TreeListColumnCollection : List<TreeListColumn>
    {
        private readonly TreeListView owner;

        internal TreeListColumnCollection(TreeListView owner)
        {
            this.owner = owner;
        }

        public TreeListColumn Add(string header, int width, ContentAlignment alignment)
        {
            TreeListColumn column = new TreeListColumn { Header = header, Width = width, Alignment = alignment };
            Add(column);
            owner.Invalidate();
            return column;
        }
    }

    public class NodeCollection : List<Node>
    {
        private readonly Node owner;
        private readonly TreeListView tree;

        internal NodeCollection(Node owner, TreeListView tree)
        {
            this.owner = owner;
            this.tree = tree;
        }

        public new void Add(Node node)
        {
            Adopt(node);
            base.Add(node);
        }

        public new void Insert(int index, Node node)
        {
            Adopt(node);
            base.Insert(index, node);
        }

        private void Adopt(Node node)
        {
            node.Parent = owner;
            node.RootTree = tree;
        }
    }

    public class Node
    {
        private readonly Dictionary<int, object> cells = new Dictionary<int, object>();

        public Node()
        {
            Nodes = new NodeCollection(this, null);
        }

        public NodeCollection Nodes { get; private set; }
        public Node Parent { get; internal set; }
        internal TreeListView RootTree { get; set; }
        public TreeListView TreeListView { get { return Parent != null ? Parent.TreeListView : RootTree; } }
        public object Tag { get; set; }
        public bool HasChildren { get; set; }
        public bool IsExpanded { get; private set; }
        public Color BackColor { get; set; }

        /// <summary>
        /// A cell: a string or a TreeListCellData.
        /// </summary>
        public object this[int column]
        {
            get
            {
                object value;
                return cells.TryGetValue(column, out value) ? value : null;
            }
            set { cells[column] = value; }
        }

        public int Level { get { return Parent == null ? 0 : Parent.Level + 1; } }

        public void Expand()
        {
            IsExpanded = true;
            TreeListView?.Invalidate();
        }

        public void Collapse()
        {
            IsExpanded = false;
            TreeListView?.Invalidate();
        }
    }

    public class TreeListView : Control
    {
        public delegate void NotifyBeforeExpandHandler(Node node, bool isExpanding);
        public delegate void NotifyAfterHandler(Node node, bool isExpanding);

        public event NotifyBeforeExpandHandler NotifyBeforeExpand;
        public event NotifyAfterHandler NotifyAfterExpand;
        public event TreeViewEventHandler AfterSelect;
        public event ColumnClickEventHandler ColumnClick;

        private const int RowHeight = 18, Indent = 16;
        private int topRow;

        public TreeListView()
        {
            Nodes = new NodeCollection(null, this);
            NodesSelection = new List<Node>();
            Columns = new TreeListColumnCollection(this);
            BackColor = SystemColors.Window;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        }

        public NodeCollection Nodes { get; private set; }
        public List<Node> NodesSelection { get; private set; }
        public TreeListColumnCollection Columns { get; private set; }
        public bool MultiSelect { get; set; }

        public void OnNotifyBeforeExpand(Node node, bool isExpanding)
        {
            NotifyBeforeExpand?.Invoke(node, isExpanding);
        }

        protected virtual void OnNotifyAfterExpand(Node node, bool isExpanding)
        {
            NotifyAfterExpand?.Invoke(node, isExpanding);
        }

        /// <summary>
        /// The rows on show: every root node, and the children of expanded nodes.
        /// </summary>
        public List<Node> GetVisibleNodes()
        {
            List<Node> rows = new List<Node>();
            AddVisible(Nodes, rows);
            return rows;
        }

        private static void AddVisible(List<Node> nodes, List<Node> rows)
        {
            foreach (Node node in nodes)
            {
                rows.Add(node);
                if (node.IsExpanded)
                    AddVisible(node.Nodes, rows);
            }
        }

        /// <summary>
        /// Expands or collapses the node, raising NotifyBeforeExpand first and NotifyAfterExpand
        /// after.
        /// </summary>
        public void Toggle(Node node)
        {
            bool expanding = !node.IsExpanded;
            OnNotifyBeforeExpand(node, expanding);
            if (expanding)
                node.Expand();
            else
                node.Collapse();
            OnNotifyAfterExpand(node, expanding);
        }

        /// <summary>
        /// Selects the node: it alone, or added to / taken from the selection with MultiSelect
        /// and add.
        /// </summary>
        public void SelectNode(Node node, bool add)
        {
            if (MultiSelect && add)
            {
                if (!NodesSelection.Remove(node))
                    NodesSelection.Add(node);
            }
            else
            {
                NodesSelection.Clear();
                NodesSelection.Add(node);
            }
            Invalidate();
            AfterSelect?.Invoke(this, new TreeViewEventArgs(null, TreeViewAction.ByMouse));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Y < RowHeight)
            {
                int x = 0;
                for (int i = 0; i < Columns.Count; i++)
                {
                    x += Columns[i].Width;
                    if (e.X < x)
                    {
                        ColumnClick?.Invoke(this, new ColumnClickEventArgs(i));
                        return;
                    }
                }
                return;
            }
            List<Node> rows = GetVisibleNodes();
            int index = topRow + (e.Y - RowHeight) / RowHeight;
            if (index >= rows.Count)
                return;
            Node node = rows[index];
            int boxLeft = node.Level * Indent;
            if (node.HasChildren && e.X >= boxLeft && e.X < boxLeft + Indent)
                Toggle(node);
            else
                SelectNode(node, (ModifierKeys & Keys.Control) == Keys.Control);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int rows = GetVisibleNodes().Count;
            topRow = Math.Max(0, Math.Min(Math.Max(0, rows - 1), topRow - Math.Sign(e.Delta) * 3));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int x = 0;
            foreach (TreeListColumn column in Columns)
            {
                Rectangle cell = new Rectangle(x, 0, column.Width, RowHeight);
                g.FillRectangle(SystemBrushes.Control, cell);
                TextRenderer.DrawText(g, column.Header, Font, cell, SystemColors.ControlText, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                x += column.Width;
            }
            List<Node> rows = GetVisibleNodes();
            for (int r = topRow, y = RowHeight; r < rows.Count && y < Height; r++, y += RowHeight)
            {
                Node node = rows[r];
                bool selected = NodesSelection.Contains(node);
                Color back = selected ? SystemColors.Highlight : (node.BackColor.IsEmpty ? BackColor : node.BackColor);
                Color fore = selected ? SystemColors.HighlightText : ForeColor;
                using (Brush brush = new SolidBrush(back))
                    g.FillRectangle(brush, 0, y, Width, RowHeight);
                x = 0;
                for (int c = 0; c < Columns.Count; c++)
                {
                    int left = x + (c == 0 ? node.Level * Indent + Indent : 0);
                    if (c == 0 && node.HasChildren)
                        TextRenderer.DrawText(g, node.IsExpanded ? "-" : "+", Font, new Rectangle(node.Level * Indent, y, Indent, RowHeight), fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    Rectangle cell = new Rectangle(left, y, Math.Max(0, x + Columns[c].Width - left), RowHeight);
                    TextRenderer.DrawText(g, Convert.ToString(node[c]), Font, cell, fore, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | Align(Columns[c].Alignment));
                    x += Columns[c].Width;
                }
            }
        }

        private static TextFormatFlags Align(ContentAlignment alignment)
        {
            switch (alignment)
            {
                case ContentAlignment.TopRight:
                case ContentAlignment.MiddleRight:
                case ContentAlignment.BottomRight:
                    return TextFormatFlags.Right;
                case ContentAlignment.TopCenter:
                case ContentAlignment.MiddleCenter:
                case ContentAlignment.BottomCenter:
                    return TextFormatFlags.HorizontalCenter;
                default:
                    return TextFormatFlags.Left;
            }
        }
    }
}
