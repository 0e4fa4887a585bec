/*
 * Contracts a results list uses for columns, cell text, row colors, icons and sorting, plus two
 * ways for objects to give display text.
 */
namespace GalnoBex.Controls
{
    public interface IColumnController
    {
        #region Object creation

        int ColumnCount { get; }

        /// <summary>
        /// When the out tag is TreeListCellData, the results control puts that object in the cell
        /// instead of the text.
        /// </summary>
        string GetDisplay(object obj, int column, out object tag);

        System.Drawing.Color GetBackColor(object obj);

        string GetHeader(int column, out int width, out bool isVisible, out object tag);

        void InitImageList(System.Windows.Forms.ImageList imageList);

        #endregion
        
        ColumnSorter ColumnSorter { get; }
    }
    public interface IToDisplay
    {
        string ToDisplay(object obj);
    }
    public interface IDisplay
    {
        string ToDisplay();
    }

}
