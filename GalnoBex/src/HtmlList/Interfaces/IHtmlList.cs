using System.Collections.Generic;
using System.IO;
using GalnoBex.Threading;

namespace GalnoBex.HtmlList.Interfaces
{
    /// <summary>
    /// A list report: columns, rows and the display text of each cell.
    /// </summary>
    public interface IHtmlList
    {
        List<HtmlColumn> GetColumns();
        int GetRowCount();
        object GetRowObject(int rowIndex);
        string GetDisplay(object rowObject, int columnIndex);
    }

    public interface IHtmlListTotals
    {
        Dictionary<string, string> GetTotals();
    }

    /// <summary>
    /// isRaw true: the display is written as HTML, not encoded.
    /// </summary>
    public interface IHtmlListWithRawHtmlDisplay
    {
        string GetDisplay(object rowObject, int columnIndex, out bool isRaw);
    }

    /// <summary>
    /// A report that writes its own HTML body.
    /// </summary>
    public interface IHtml
    {
        void WritePartialHtml(TextWriter writer, ThreadReporter threadReporter);
    }
}
