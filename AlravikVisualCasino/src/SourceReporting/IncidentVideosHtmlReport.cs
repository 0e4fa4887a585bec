/*
 * Presents an incident's video records as a seven-column HtmlList for the incident report. The
 * caller takes the row count, each row by index, and the text for each column from GetDisplay.
 */
using System.Collections.Generic;
using Alravik.VisualCasino.BL;
using GalnoBex.HtmlList.Interfaces;
using System.Windows.Forms;
using GalnoBex.Utils;
using GalnoBex.Reporting;

namespace Alravik.VisualCasino.SourceReporting
{
    class IncidentVideosHtmlReport : IHtmlList
    {
        List<IncidentVideo> incidentVideos; 
        public IncidentVideosHtmlReport(List<IncidentVideo> incidentVideos)
        {
            this.incidentVideos = incidentVideos;
        }
        #region IHtmlList Members

        public List<HtmlColumn> GetColumns()
        {
            List<HtmlColumn> htmlColumns = new List<HtmlColumn>();

            htmlColumns.Add(new HtmlColumn("Date/Time", 160, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Video", 150, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Color", 150, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Release Date", 75, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Released By", 120, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Return Date", 75, 0, HorizontalAlignment.Left));
            htmlColumns.Add(new HtmlColumn("Released", 50, 0, HorizontalAlignment.Left));

            return htmlColumns;
        }

        public int GetRowCount()
        {
            return incidentVideos.Count;
        }

        public object GetRowObject(int rowIndex)
        {
            return incidentVideos[rowIndex];
        }

        /// <summary>
        /// A null row, or an index outside 0 to 6, gives an empty string. Column 0 is formatted
        /// with DateTimeFormatterDisplay, while the release and return dates use
        /// DateFormatterDisplay.
        /// </summary>
        public string GetDisplay(object rowObject, int columnIndex)
        {
            IncidentVideo incidentVideo = (IncidentVideo)rowObject;
            if (incidentVideo == null)
                return "";

            switch (columnIndex)
            {
                case 0:
                    return VisualCasinoToolkit.DateTimeFormatterDisplay(incidentVideo.VideoDate);
                case 1:
                    return incidentVideo.VideoIdentifier;
                case 2:
                    return incidentVideo.TapeColourName;
                case 3:
                    return VisualCasinoToolkit.DateFormatterDisplay(incidentVideo.ReleaseDate);
                case 4:
                    return incidentVideo.ReleasedBy;
                case 5:
                    return VisualCasinoToolkit.DateFormatterDisplay(incidentVideo.ReturnDate);
                case 6:
                    // The released flag is shown as a yes/no string.
                    return BooleanHelper.ToYesNoString(incidentVideo.IsReleased);
            }

            return ""; 
        }
        #endregion
    }

}
