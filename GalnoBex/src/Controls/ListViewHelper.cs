using System.Windows.Forms;

namespace GalnoBex.Controls
{
    public static class ListViewHelper
    {
        /// <summary>
        /// Sets one column to the list width minus all other columns, never below minAutoSizeWidth.
        /// At 500 wide with 300 in other columns this gives 200; with 450 it gives the minimum.
        /// Size.Width is the outer width, so borders are not subtracted.
        /// </summary>
        public static void SetAutoSizeColumn(this ListView listView, 
                                            int autoSizeColumnIndex,
                                            int minAutoSizeWidth)
        {
            // Get the width taken up by other columns
            int columnWidth = 0;
            foreach (ColumnHeader columnHeader in listView.Columns)
            {
                if (columnHeader.Index != autoSizeColumnIndex)
                {
                    columnWidth += columnHeader.Width;
                }
            }

            // Determine the remaining width available to the "fill" column
            int remainingWidth = System.Math.Max(listView.Size.Width - columnWidth,
                                          minAutoSizeWidth);

            // Set the width of the "fill" column
            listView.Columns[autoSizeColumnIndex].Width = remainingWidth;
        }
    }
}
