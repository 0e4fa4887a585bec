/*
 * Presents a list of incident notes as a three-column HtmlList: date/time, creator and comments.
 * The caller asks for the row count, takes each row object by index, and calls GetDisplay for each
 * column index.
 */
using System.Collections.Generic;
using GalnoBex.HtmlList.Interfaces;
using System.Windows.Forms;
using Alravik.VisualCasino.BL;
using GalnoBex.Utils;
using GalnoBex.Reporting;

namespace Alravik.VisualCasino.SourceReporting
{
    class IncidentNotesHtmlReport : IHtmlList
    {
        List<IncidentNote> incidentNotes; 
        public IncidentNotesHtmlReport(List<IncidentNote> incidentNotes)
        {
            this.incidentNotes = incidentNotes; 
        }
        #region IHtmlList Members

        public List<HtmlColumn> GetColumns()
        {
            List<HtmlColumn> htmlColumns = new List<HtmlColumn>();

            htmlColumns.Add(new HtmlColumn("Date/Time", 200, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Created By", 300, 0, HorizontalAlignment.Left));
            // The comments column has an empty header.
            htmlColumns.Add(new HtmlColumn("", 500, 1, HorizontalAlignment.Left));

            return htmlColumns;
        }

        public int GetRowCount()
        {
            return incidentNotes.Count;
        }

        public object GetRowObject(int rowIndex)
        {
            return incidentNotes[rowIndex];
        }

        /// <summary>
        /// A null row, or a column index outside 0 to 2, yields an empty string.
        /// </summary>
        public string GetDisplay(object rowObject, int columnIndex)
        {
            IncidentNote incidentNote = (IncidentNote)rowObject;
            if (incidentNote == null)
                return "";

            switch (columnIndex)
            {
                case 0:
                    return VisualCasinoToolkit.DateTimeFormatterDisplay(incidentNote.NoteDate);
                case 1:
                    // The "Created By" column shows the creator's associate number.
                    return incidentNote.CreatedByUserAssociateNumber;
                case 2:
                    return incidentNote.Comments;
            }

            return ""; 
        }

        #endregion
    }

}
