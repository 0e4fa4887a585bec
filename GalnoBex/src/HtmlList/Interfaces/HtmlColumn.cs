/*
 * Describes one output column of an HTML list: its header text, width, alignment, optional cell
 * style, and the inner row it belongs to. Row 0 is the main row; higher numbers are extra rows
 * laid out beneath it. Static and comparer helpers find the highest row number and sort columns by
 * row.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace GalnoBex.HtmlList.Interfaces
{
    public class HtmlColumn
    {
        public string ColumnDisplay { get; set; }

        public int Width { get; set; }

        public HorizontalAlignment Alignment { get; set; }

        public int InnerRowNumber { get; set; }

        public string CellStyle { get; set; }

        public HtmlColumn(string columnDisplay, int width, int innerRowNumber, HorizontalAlignment alignment)
        {
            this.ColumnDisplay = columnDisplay;

            this.Width = width;

            this.InnerRowNumber = innerRowNumber;

            this.Alignment = alignment;
        }

        /// <summary>
        /// Any nonzero row number counts as a full row, including negative ones.
        /// </summary>
        public bool GetIsFullRow()
        {
            return (this.InnerRowNumber != 0);
        }

        /// <summary>
        /// Returns 0 for an empty list or when no column has a positive row number.
        /// </summary>
        public static int GetMaxRow(List<HtmlColumn> columns)
        {
            int ret = 0;

            foreach (HtmlColumn col in columns)
            {
                if (col.InnerRowNumber > ret)
                {
                    ret = col.InnerRowNumber;
                }
            }

            return ret;
        }        

        /// <summary>
        /// -1 means the count has not been computed yet. After the first call the cached value is
        /// returned, even if a different list is passed later.
        /// </summary>
        int itemsInRowCache = -1;

        public int GetItemsInRow(List<HtmlColumn> fullRowColumns)
        {
            if (this.itemsInRowCache >= 0)
            {
                return this.itemsInRowCache;
            }

            this.itemsInRowCache = 0;

            foreach (HtmlColumn hc in fullRowColumns)
            {
                if (hc.InnerRowNumber == this.InnerRowNumber)
                {
                    this.itemsInRowCache++;
                }
            }

            return this.itemsInRowCache;
        }
    }

    public class HtmlColumnCompareRowNumber : IComparer<HtmlColumn>
    {
        /// <summary>
        /// A negative result puts x first. Ties return 0, and List.Sort is not stable, so columns
        /// within one row may change order.
        /// </summary>
        public int Compare(HtmlColumn x, HtmlColumn y)
        {
            return x.InnerRowNumber - y.InnerRowNumber;
        }
    }
}
