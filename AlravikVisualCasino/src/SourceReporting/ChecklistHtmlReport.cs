/*
 * Builds HTML fragments for one checklist and writes them to a TextWriter as rows of a single
 * outer table. WritePartialHtml writes a Profile section (number, type, status, dates, optional
 * operator), then a Custom Form section with one row per checklist field, then optional Notes and
 * Attachments sections. WriteIRPartialHtml writes the same sequence without the profile and puts
 * the checklist type name in the header instead. Each section writer closes the rows and cells it
 * opens, so the outer table stays well formed. CreateReport loads the checklist's attachments from
 * the control database and pairs them with default print options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using GalnoBex.Reporting;
using GalnoBex.HtmlList.Interfaces;
using GalnoBex.Threading;
using Renronia.Data;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.BL.Reporting;

namespace Alravik.VisualCasino.SourceReporting
{
    class ChecklistHtmlReport : IHtml
    {
        Checklist checklist;
        List<ChecklistAttachment> attachments;
        IDbConnectionFactory factory;
        /// <summary>
        /// Decides whether the operator cells are filled and whether attachments are embedded in
        /// this HTML.
        /// </summary>
        IncidentPrintOptions incidentPrintOptions;
        /// <summary>
        /// Zero padding for the cells that hold the nested notes list and the attachment images, so
        /// they line up with the outer table edges.
        /// </summary>
        string contentCellStyle = "style='padding:0px;'";
        /// <summary>
        /// A blank 10px row written before the Notes and Attachments sections to separate them from
        /// the row above.
        /// </summary>
        string spacerRow = @"<tr style='height:10px;'>
        <td>&nbsp;</td>
    </tr>";

        public ChecklistHtmlReport(IDbConnectionFactory factory, Checklist checklist, List<ChecklistAttachment> attachments, IncidentPrintOptions incidentPrintOptions)
        {
            this.factory = factory;
            this.checklist = checklist;
            this.attachments = attachments;
            this.incidentPrintOptions = incidentPrintOptions;
        }

        public void WritePartialHtml(TextWriter writer, ThreadReporter threadReporter)
        {
            // Opens the outer table, the Profile header row and an open cell; WriteProfileHtml
            // fills that cell and the next WriteLine closes it.
            writer.WriteLine(
                    "\r\n<table style='" + HtmlReportGenerator.TableStyle + @"'>
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Profile
        </td>
    </tr>
    <tr>
        <td>");

            WriteProfileHtml(writer);

            // Closes the profile cell and opens the Custom Form header row and content cell in one
            // string.
            writer.WriteLine(
                    "</td>\r\n    </tr>    \r\n    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Custom Form
        </td>
    </tr>
    <tr>
        <td>");

            WriteCustomFormHtml(writer);

            writer.WriteLine(
                    @"
        </td>
    </tr>");

            // Notes and attachments write whole rows of their own, or nothing, so they must come
            // after the custom form cell is closed and before the outer table is closed.
            WriteNoteHtml(writer);
            WriteAttachmentHtml(writer);

            writer.WriteLine("\r\n</table>");
        }

        public void WriteIRPartialHtml(TextWriter writer)
        {
            // The header row shows the HTML-encoded checklist type name; there is no Profile
            // section in this variant.
            writer.Write(
                    "\r\n<table style='" + HtmlReportGenerator.TableStyle + @"'>
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            IR Checklist: " + HtmlReportGenerator.SpecialHtmlEncode(checklist.ChecklistTypeName) +
            @"            
        </td>
    </tr>
    <tr>
        <td>
");

            WriteCustomFormHtml(writer);

            writer.Write(
                    @"
        </td>
    </tr>   
");
            WriteNoteHtml(writer);
            WriteAttachmentHtml(writer);

            writer.Write(
                "\r\n</table>");
        }

        void WriteProfileHtml(TextWriter writer)
        {
            string titleStyle = "width:25%;text-align:left;font-weight:bold;vertical-align:top;padding-bottom: 8px;";
            string valueStyle = "width:25%;text-align:left;vertical-align:top;padding-bottom: 8px;";
            // Template with two placeholders that are replaced below, depending on the print
            // options.
            string operatorTds = @"<td style='" + titleStyle + @"'>
            @Operator
        </td>
        <td style='" + valueStyle + @"'>
            @OperatorValue
        </td>";
            if(incidentPrintOptions.IncludeOperator)
            {
                // "@OperatorValue" must be replaced before "@Operator", because "@Operator" is a
                // prefix of it; in the other order the value cell would read "Agent /
                // Officer:Value".
                operatorTds = operatorTds.Replace("@OperatorValue", HtmlReportGenerator.SpecialHtmlEncode(VisualCasinoDisplaySetting.AppIncidentOperatorDisplay.GetDisplay(checklist.CreatedByUserAssociateNumber, checklist.CreatedByUserFullName, checklist.CreatedByUserName)));
                operatorTds = operatorTds.Replace("@Operator", "Agent / Officer:");
            }   //include operator
            else
            {
                // Empty cells keep four cells in the first row even when the operator is hidden.
                operatorTds = operatorTds.Replace("@OperatorValue", "");
                operatorTds = operatorTds.Replace("@Operator", "");
            }

                
            // Each row holds two title/value pairs at 25% width each, and every value from the
            // checklist is HTML-encoded before it is inserted.
            writer.WriteLine(
                "\r\n<table style='" + HtmlReportGenerator.TableStyle + @"'>
    <tr>        
        <td style='" + titleStyle + @"'>
            Custom Form No.:
        </td>
        <td style='" + valueStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(checklist.ChecklistNumber) +
@"            
        </td>
" + operatorTds +
@"
    </tr>    
    <tr>
        <td style='" + titleStyle + @"'>
            Type:
        </td>
        <td style='" + valueStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(checklist.ChecklistTypeName) +
@"            
        </td>
        <td style='" + titleStyle + @"'>
            Status:
        </td>
        <td style='" + valueStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(checklist.ChecklistStatusString) +
@"                        
        </td>
    </tr>    
    <tr>
        <td style='" + titleStyle + @"'>
            Start Date:
        </td>
        <td style='" + valueStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(VisualCasinoToolkit.DateTimeFormatter(checklist.ChecklistDate)) +
@"                     
        </td>
        <td style='" + titleStyle + @"'>
            Last Updated:
        </td>
        <td style='" + valueStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(VisualCasinoToolkit.DateTimeFormatter(checklist.LastModifiedDate)) +
@"                     
        </td>
    </tr>       
</table>
"
                );
        }

        void WriteCustomFormHtml(TextWriter writer)
        {
            string titleStyle = "width:25%;text-align:left;font-weight:bold;vertical-align:top;padding-bottom: 8px;";
            // Section headers span the full width with black top and bottom borders.
            string sectionTitleStyle = "width:100%;text-align:left;font-weight:bold;vertical-align:top;padding-bottom: 8px;font: 18px;border-bottom-style: solid; border-bottom-width:2px; border-bottom-color:black;border-top-style: solid; border-top-width:2px; border-top-color:black;";
            string valueStyle = "width:75%;text-align:left;vertical-align:top;padding-bottom: 8px;";

            writer.WriteLine(
                "\r\n<table style='" + HtmlReportGenerator.TableStyle + "'>");

            // Rows follow the order of ChecklistFields, with Column1 as the label and Column2 as
            // the value.
            foreach (ChecklistField cf in checklist.ChecklistFields)
            {
                switch (cf.ChecklistFieldDataType)
                {
                    // A header field spans both columns and has no value cell.
                    case ChecklistFieldDataType.Header:
                    {
                        writer.WriteLine(
                                @"<tr>
        <td style='" + sectionTitleStyle + @"' colspan='2'>
" + HtmlReportGenerator.SpecialHtmlEncode(cf.Column1) + @"            
        </td>
    </tr>");
                        break;
                    }

                    // A label field is bold text spanning both columns with no value.
                    case ChecklistFieldDataType.Label:
                    {
                        writer.WriteLine(
                                @"<tr>
        <td style='" + titleStyle + @"' colspan='2'>
" + HtmlReportGenerator.SpecialHtmlEncode(cf.Column1) + @"            
        </td>
    </tr>");
                        break;
                    }

                    // All value-bearing types are written the same way: Column2 appears as its
                    // stored text, with no per-type formatting. A data type not listed here writes
                    // no row at all.
                    case ChecklistFieldDataType.Checkbox:
                    case ChecklistFieldDataType.SingleLineText:
                    case ChecklistFieldDataType.MultiLineText:
                    case ChecklistFieldDataType.WholeNumber:
                    case ChecklistFieldDataType.DecimalNumber:
                    case ChecklistFieldDataType.DollarAmount:
                    case ChecklistFieldDataType.Patron:
                    case ChecklistFieldDataType.Employee:                    
                    case ChecklistFieldDataType.Date:
                    case ChecklistFieldDataType.Time:
                    case ChecklistFieldDataType.DateTime:
                    {
                        writer.WriteLine(
                                @"
    <tr>
        <td style='" + titleStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(cf.Column1) + @"            
        </td>
        <td style='" + valueStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(cf.Column2) + @"            
        </td>
    </tr>");
                        break;
                    }
                }//switch
            }

            writer.WriteLine("</table>");
        }

        private void WriteNoteHtml(TextWriter writer)
        {
            // With no notes, not even the Notes header row is written.
            if (checklist.ChecklistNotes.Count <= 0)
                return;

            // The notes are rendered as a nested list table through HtmlReportGenerator.WriteHtml,
            // using the IHtmlList adapter.
            ChecklistNotesHtmlReport chnHtmlReport = new ChecklistNotesHtmlReport(checklist.ChecklistNotes);

            writer.WriteLine(
                    spacerRow + @"    
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Notes
        </td>
    </tr>
    <tr>
    <td " + contentCellStyle + @">"
                    );
            HtmlReportGenerator.WriteHtml(chnHtmlReport, writer, null);
            writer.WriteLine(
                    @"</td>
    </tr>"
                    );
        }

        private void WriteAttachmentHtml(TextWriter writer)
        {
            // Attachments are embedded only when there are some, the print options include them,
            // and separate files are not requested.
            if (attachments.Count <= 0)
                return;

            if (!incidentPrintOptions.IncludeAttachments)
                return;

            if (incidentPrintOptions.SeparateFiles)
                return;

            writer.WriteLine(
                    spacerRow + @"    
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Attachments
        </td>
    </tr>
    <tr>
        <td " + contentCellStyle + @">"
                    );

            // One font is used for every thumbnail caption and is disposed after the loop.
            using (Font thumbnailFont = new Font("Tahoma", 12))
            {

                foreach (var att in attachments)
                {
                    // Renders a full-size thumbnail captioned with the creation date and the
                    // description on separate lines; it is then written inline as a PNG image.
                    Thumbnail.SetThumbnailFromAttachmentNoBufferFullSize(att, att, thumbnailFont,
                            VisualCasinoToolkit.DateTimeFormatter(att.CreationDate)
                            + Environment.NewLine + att.Description);

                    writer.WriteLine(
                        "<div>" + HtmlReportGenerator.GetImageHtml(att.Thumbnail, "display:block;", "Attachment",
                            ImageFormat.Png));

                    // Each attachment's temporary stream and thumbnail are released as soon as its
                    // HTML is written, before the next attachment is processed.
                    Attachment.CleanFileStreamTemp(att);
                    Attachment.CleanThumbnail(att);

                    writer.WriteLine(
                        "<br/></div>"
                        );
                }//foreach
            }//using font

            writer.WriteLine(
                    @"</td>
    </tr>"
                    );
        }

        /// <summary>
        /// Returns null for a null checklist. Otherwise the connection is opened only to read the
        /// attachment list, and it is disposed in the finally block even if the query throws.
        /// </summary>
        internal static ChecklistHtmlReport CreateReport(Checklist checklist)
        {
            if (checklist == null)
                return null;

            List<ChecklistAttachment> lstChecklistAttachments;

            var db = Database2.ControlDbFactory.CreateConnection();
            try
            {
                lstChecklistAttachments = ChecklistAttachmentDb.GetList(db, null, checklist.RecordID);
            }
            finally
            {
                Database2.ControlDbFactory.DisposeConnection(db);
            }

            // The options are default-constructed, so operator and attachment output depend on
            // IncidentPrintOptions' defaults.
            IncidentPrintOptions incidentPrintOptions = new IncidentPrintOptions();

            return new ChecklistHtmlReport(Database2.ControlDbFactory, checklist, 
                lstChecklistAttachments, incidentPrintOptions);
        }
    }
}
