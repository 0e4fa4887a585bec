using System.Windows.Forms;

namespace Renronia.Reporting
{
    /// <summary>
    /// A table that ReportGrid turns into a ListView for ListviewReportForm.
    /// </summary>
    public interface IReportGrid
    {
        int ColumnCount { get; }
        int RowCount { get; }
        string GetColumn(int column);
        int GetWidth(int column);
        string GetValue(int row, int column);
        bool IsBold(int row, int column);
    }

    /// <summary>
    /// One ListView row as a report row: the column headings of its ListView and the texts of its
    /// sub-items. Positions the row does not have read as "", as the report binds all 500.
    /// </summary>
    public class ListviewReport : GenericReport
    {
        private readonly ListViewItem item;

        public ListviewReport(ListViewItem item)
        {
            this.item = item;
        }

        public override int ColumnCount => item.SubItems.Count;

        public override string GetColumn(int index)
        {
            return index >= 0 && index < item.ListView.Columns.Count ? item.ListView.Columns[index].Text : "";
        }

        public override string GetValue(int index)
        {
            return index >= 0 && index < item.SubItems.Count ? item.SubItems[index].Text : "";
        }
    }
}
