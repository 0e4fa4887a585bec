/*
 * Orders SpaceUsedList rows by one column, comparing the TableSpaceUsed stored in each row's Tag
 * instead of the row text, so counts and sizes compare as numbers. The caller sets SortColumn and
 * Order and then asks the list view to sort.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Renronia.Data
{
    class SpaceUsedListViewColumnSorter : IComparer
    {
        // Specify the columns to sort by
        public const int COL_Name = 0;
        public const int COL_Rows = 1;
        public const int COL_Reserved = 2;
        public const int COL_Data = 3;
        public const int COL_Index = 4;
        public const int COL_Unused = 5;

        /// <summary>
        /// Index of the compared column. A value matching none of the COL_ constants leaves result
        /// at 0, so every pair compares equal.
        /// </summary>
        private int ColumnToSort;
        /// <summary>
        /// None, the initial value, makes every pair compare equal.
        /// </summary>
        private SortOrder OrderOfSort;
        private IComparer ObjectCompare;

        public int SortColumn
        {
            get { return ColumnToSort; }
            set { ColumnToSort = value; }
        }

        public SortOrder Order
        {
            get { return OrderOfSort; }
            set { OrderOfSort = value; }
        }

        public SpaceUsedListViewColumnSorter()
        {
            ColumnToSort = 0;

            OrderOfSort = SortOrder.None;

            ObjectCompare = new CaseInsensitiveComparer();
        }

        /// <summary>
        /// Casts both arguments to ListViewItem and their Tags to TableSpaceUsed, and a pair where
        /// either Tag is null compares equal. Example: sorting Rows descending with counts 10 and
        /// 20 gives 10.CompareTo(20) = -1, negated to 1, so the larger count comes first.
        /// </summary>
        public int Compare(object x, object y)
        {
            int result = 0;
            TableSpaceUsed tsu1 = (TableSpaceUsed)((ListViewItem)x).Tag;
            TableSpaceUsed tsu2 = (TableSpaceUsed)((ListViewItem)y).Tag;
            if (tsu1 != null && tsu2 != null)
            {
                switch (ColumnToSort)
                {
                    case COL_Name:
                        // Table names use string.CompareTo, which is a culture-sensitive
                        // comparison.
                        result = tsu1.TableName.CompareTo(tsu2.TableName);
                        break;
                    case COL_Rows:
                        result = tsu1.RowCount.CompareTo(tsu2.RowCount);
                        break;
                    case COL_Reserved:
                        result = tsu1.Reserved.CompareTo(tsu2.Reserved);
                        break;
                    case COL_Data:
                        result = tsu1.Data.CompareTo(tsu2.Data);
                        break;
                    case COL_Index:
                        result = tsu1.Index.CompareTo(tsu2.Index);
                        break;
                    case COL_Unused:
                        result = tsu1.Unused.CompareTo(tsu2.Unused);
                        break;
                }
                if (OrderOfSort == SortOrder.Ascending)
                {
                    // Ascending sort is selected, return normal result of compare operation
                    return result;
                }
                else if (OrderOfSort == SortOrder.Descending)
                {
                    // Descending sort is selected, return negative result of compare operation
                    return (-result);
                }
                else
                {
                    // Return '0' to indicate they are equal
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }
    }

}
