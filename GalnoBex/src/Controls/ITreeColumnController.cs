namespace GalnoBex.Controls
{

    /// <summary>
    /// Used to specify the formula for displaying or creating a tree list.
    /// </summary>
    public interface ITreeColumnController : IColumnController
    {
        #region Object creation

        /// <summary>
        /// AllowExpand gives every new row an expander. AutoExpand only takes effect when
        /// AllowExpand is true.
        /// </summary>
        bool AllowExpand { get; }

        bool AutoExpand { get; }

        System.Drawing.ContentAlignment GetAlignment(int column);

        /// <summary>
        /// DoSort orders nodes with this sorter and data with ColumnSorter, so the two must agree.
        /// </summary>
        TreeColumnSorter TreeColumnSorter { get; }

        #endregion
    }
}
