/*
 * Adapts a list of checklist notes to IHtmlList so that a generic list writer can render them as a
 * three-column table of date/time, creator and comment text. Rows are read by index straight from
 * the list passed to the constructor.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using GalnoBex.HtmlList.Interfaces;
using Alravik.VisualCasino.BL;

namespace Alravik.VisualCasino.SourceReporting
{
    class ChecklistNotesHtmlReport : IHtmlList
    {
        List<ChecklistNote> checklistNotes;

        public ChecklistNotesHtmlReport(List<ChecklistNote> checklistNotes)
        {
            this.checklistNotes = checklistNotes;
        }

        #region IHtmlList Members

        public List<HtmlColumn> GetColumns()
        {
            // The third column has empty header text and holds the note's comments.
            return new List<HtmlColumn>()
            {
                new HtmlColumn("Date/Time", 200, 0, HorizontalAlignment.Left),
                new HtmlColumn("Created By", 300, 0, HorizontalAlignment.Left),
                new HtmlColumn("", 500, 1, HorizontalAlignment.Left)
            };
        }

        public int GetRowCount()
        {
            return checklistNotes.Count;
        }

        public object GetRowObject(int rowIndex)
        {
            // rowIndex must be between 0 and Count − 1; the list indexer throws otherwise.
            return checklistNotes[rowIndex];
        }

        public string GetDisplay(object rowObject, int columnIndex)
        {
            // The cast throws for an object that is not a ChecklistNote; a null row gives an empty
            // string.
            ChecklistNote cn = (ChecklistNote)rowObject;
            if (cn == null)
                return "";

            switch (columnIndex)
            {
                case 0:
                {
                    return VisualCasinoToolkit.DateTimeFormatterDisplay(cn.CreationDate);
                }

                case 1:
                {
                    // The "Created By" column shows the associate number, not a name.
                    return cn.CreatedByUserAssociateNumber;
                }

                case 2:
                {
                    return cn.Comments;
                }
            }

            // Any column index other than 0, 1 or 2 yields an empty string.
            return "";
        }

        #endregion IHtmlList Members
    }
}
