using System;
using System.IO;
using GalnoBex.Reporting;
using GalnoBex.HtmlList.Interfaces;
using GalnoBex.Threading;
using Alravik.VisualCasino.BL;

namespace Alravik.VisualCasino.SourceReporting
{
    /// <summary>
    /// Renders one dispatch call as an HTML table with its profile and description, for printing
    /// inside an incident report. Times that were never set (DateTime.MinValue) show as blank.
    /// </summary>
    class DispatchHtmlReport : IHtml
    {
        public Dispatch Dispatch { get; private set; }

        public DispatchHtmlReport(Dispatch dispatch)
        {
            this.Dispatch = dispatch;
        }

        public void WritePartialHtml(TextWriter writer, ThreadReporter threadReporter)
        {
            // Each cell is 25% wide, so the four cells of one field row fill the table width.
            string titleStyle = "width:25%;text-align:left;font-weight:bold;vertical-align:top;padding-bottom: 8px;";
            string valueStyle = "width:25%;text-align:left;vertical-align:top;padding-bottom: 8px;";

            // The outer table holds a header row and one cell that wraps the inner field table.
            // The closing tags written at the end finish both tables, so these two writes must
            // stay paired.
            writer.WriteLine(
                "\r\n<table style='" + HtmlReportGenerator.TableStyle + @"'>
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Dispatch
        </td>
    </tr>
    <tr>
        <td>
<table style='" + HtmlReportGenerator.TableStyle + "'>");

            // Each row holds two label/value pairs: even columns are labels and odd columns are
            // values, which the col % 2 style choice relies on. Every row needs exactly four
            // entries.
            string[,] fields =
            {
                { "Dispatch No.:", Dispatch.DispatchNumber, "Status:", DispatchEnums.ToDisplay(Dispatch.DispatchStatus) },
                { "Type:", Dispatch.DispatchTypeName, "Priority:", Dispatch.PriorityName },
                { "Call Time:", FormatDate(Dispatch.CallDateTime), "Dispatch Time:", FormatDate(Dispatch.DispatchDateTime) },
                { "Arrival Time:", FormatDate(Dispatch.ArrivalDateTime), "Completion Time:", FormatDate(Dispatch.CompletionDateTime) },
                { "General Location:", Dispatch.GeneralLocationName, "Specific Location:", Dispatch.SpecificLocationName },
                { "Location:", Dispatch.Location, "Personnel:", Dispatch.PersonnelSummary },
            };

            for (int row = 0; row < fields.GetLength(0); row++)
            {
                writer.Write("    <tr>\r\n");
                // Fixed at 4 to match the second dimension of fields.
                for (int col = 0; col < 4; col++)
                {
                    writer.Write("        <td style='" + (col % 2 == 0 ? titleStyle : valueStyle) + "'>" +
                        HtmlReportGenerator.SpecialHtmlEncode(fields[row, col]) + "</td>\r\n");
                }
                writer.Write("    </tr>\r\n");
            }

            writer.WriteLine(
                @"    <tr>
        <td style='" + titleStyle + @"'>Description:</td>
        <td style='" + valueStyle + @"' colspan='3'>" + HtmlReportGenerator.SpecialHtmlEncode(Dispatch.Description) + @"</td>
    </tr>
</table>
        </td>
    </tr>
</table>");
        }

        static string FormatDate(DateTime value)
        {
            return value == DateTime.MinValue ? "" : VisualCasinoToolkit.DateTimeFormatter(value);
        }
    }
}
