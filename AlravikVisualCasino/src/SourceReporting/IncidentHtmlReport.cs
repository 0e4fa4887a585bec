/*
 * Renders one incident as a single outer HTML table written to a TextWriter. WritePartialHtml
 * opens the table with a Profile header row and then calls the section writers in a fixed order.
 * Between sections it reports progress as steps 0 to 10 of 10 and stops as soon as the
 * ThreadReporter reports cancellation. Most sections write a spacer row, a header row and one
 * content cell, render a nested IHtmlList through HtmlReportGenerator.WriteHtml, and skip
 * themselves when their list is empty. The dispatch and checklist sections are handed to the
 * supplied reports, and the profile hides descriptions that match the dispatch's text.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using GalnoBex.Utils;
using GalnoBex.Reporting;
using Alravik.VisualCasino.BL;
using GalnoBex.HtmlList.Interfaces;
using System.Collections.Generic;
using GalnoBex.Threading;
using System.Windows.Forms;
using Renronia.Data;
using Alravik.VisualCasino.BL.Reporting;

namespace Alravik.VisualCasino.SourceReporting
{
    /// <summary>
    /// Implements IHtml for one incident. All state comes from the constructor and is only read
    /// while the HTML is written.
    /// </summary>
    class IncidentHtmlReport : IHtml
    {
        /// <summary>
        /// Stores the references as given, with no checks. The writers later dereference incident,
        /// attachments, incidentNotifications and incidentPrintOptions without testing for null.
        /// dispatchReport and checklistReport may be null, and a null one leaves its section out.
        /// </summary>
        public IncidentHtmlReport(IDbConnectionFactory factory, Incident incident, List<IncidentPersonNotify> incidentNotifications, List<IncidentAttachment> attachments, DispatchHtmlReport dispatchReport, ChecklistHtmlReport checklistReport, IncidentPrintOptions incidentPrintOptions)
        {
            this.factory = factory;
            this.incident = incident;
            this.incidentNotifications = incidentNotifications;
            this.attachments = attachments;
            this.dispatchReport = dispatchReport;
            this.checklistReport = checklistReport;
            this.incidentPrintOptions = incidentPrintOptions;
        }

        Incident incident;
        List<IncidentAttachment> attachments;
        List<IncidentPersonNotify> incidentNotifications;
        DispatchHtmlReport dispatchReport;
        ChecklistHtmlReport checklistReport;
        IncidentPrintOptions incidentPrintOptions;
        IDbConnectionFactory factory;

        /// <summary>
        /// Attribute text placed inside a td tag. Zero padding lets a nested list table sit flush
        /// with the outer table's edges.
        /// </summary>
        string contentCellStyle = "style='padding:0px;'";
        /// <summary>
        /// Empty 10px row written before each optional section so that it stands apart from the
        /// previous one.
        /// </summary>
        string spacerRow = @"<tr style='height:10px;'>
        <td>&nbsp;</td>
    </tr>";

        #region IHtml Members

        /// <summary>
        /// Each section appends rows to the outer table opened here. The sections therefore have to
        /// run in this order, and each must leave its own rows closed.
        /// </summary>
        public void WritePartialHtml(TextWriter writer, ThreadReporter threadReporter )
        {
            // Step 0 of 10. Steps 1 to 9 follow the sections below, and step 10 comes just before
            // the closing tag.
            ThreadReporter.DoReport(threadReporter, 0, 10, "Incident Report");
            writer.Write(
@"
<table style='" + HtmlReportGenerator.TableStyle + @"'>
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Profile
        </td>
    </tr>
    <tr>
        <td>
");
            // Writes a nested table plus the narrative. The nested table is closed inside
            // WriteProfileHtml, so the outer cell can be closed next.
            WriteProfileHtml(writer);

            ThreadReporter.DoReport(threadReporter, 1, 10, "Incident Report");
            // Closes the Profile content cell and row. Every later section adds whole rows of its
            // own.
            writer.Write(
@"
        </td>
    </tr>    
");
            WritePersonInvolvedHtml(writer);

            ThreadReporter.DoReport(threadReporter, 2, 10, "Incident Report");
            // Each check comes after the progress report and before the next section. Once
            // cancelled, the method returns without writing any later section or the closing tag
            // below.
            if (ThreadReporter.GetIsCancelled(threadReporter) == true)
                return; 
            WriteNoteHtml(writer);

            ThreadReporter.DoReport(threadReporter, 3, 10, "Incident Report");
            if (ThreadReporter.GetIsCancelled(threadReporter) == true)
                return; 
            WriteVideoHtml(writer);

            ThreadReporter.DoReport(threadReporter, 4, 10, "Incident Report");
            if (ThreadReporter.GetIsCancelled(threadReporter) == true)
                return; 
            WriteInvestigationHtml(writer);

            ThreadReporter.DoReport(threadReporter, 5, 10, "Incident Report");
            if (ThreadReporter.GetIsCancelled(threadReporter) == true)
                return; 
            WriteCameraHtml(writer);

            ThreadReporter.DoReport(threadReporter, 6, 10, "Incident Report");
            if (ThreadReporter.GetIsCancelled(threadReporter) == true)
                return; 
            WriteAttachmentHtml(writer);

            ThreadReporter.DoReport(threadReporter, 7, 10, "Incident Report");
            if (ThreadReporter.GetIsCancelled(threadReporter) == true)
                return; 
            WriteNotificationHtml(writer);

            ThreadReporter.DoReport(threadReporter, 8, 10, "Incident Report");
            if (ThreadReporter.GetIsCancelled(threadReporter) == true)
                return; 
            WriteDispatchHtml(writer);

            ThreadReporter.DoReport(threadReporter, 9, 10, "Incident Report");
            if (ThreadReporter.GetIsCancelled(threadReporter) == true)
                return; 
            WriteChecklistHtml(writer);

            // final update
            ThreadReporter.DoReport(threadReporter, 10, 10, "Incident Report");
            // Closes the outer table opened at the top of this method.
            writer.Write(
@"
</table>"
);
        }

        /// <summary>
        /// Builds a four-column label/value grid as a nested table, followed by optional
        /// description rows and a full-width narrative block, and writes it in one call. Every
        /// incident value passes through HtmlReportGenerator.SpecialHtmlEncode before insertion.
        /// </summary>
        private void WriteProfileHtml(TextWriter writer)
        {
            string labelValueCellStyle = "width:25%;text-align:left;font-weight:bold;vertical-align:top;padding-bottom: 8px;";
            string fieldValueCellStyle = "width:25%;text-align:left;vertical-align:top;padding-bottom: 8px;";
            string fieldValueSpanStyle = "width:100%;text-align:left;vertical-align:top;padding-bottom: 8px;";
            // colspan='4' makes the description span the whole four-column grid.
            string hidebriefdesc =
@"<tr>
        <td style='" + labelValueCellStyle + @"'>
            Description:
        </td>
    </tr>
    <tr>
        <td style='" + fieldValueCellStyle + @"' colspan='4'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.BriefDescription) + @"                        
        </td>        
    </tr>";

            // A null or empty brief description drops both the label row and the value row.
            if (String.IsNullOrEmpty(incident.BriefDescription))
            {
                hidebriefdesc = "";
            }

            // Closes the nested grid table before the narrative div, so the narrative runs at full
            // width outside the grid. Both forms of longDesc contain this closing tag, and any new
            // form must keep it or the outer table's markup nests wrongly.
            string longDesc =
@"<tr>
        <td style='" + labelValueCellStyle + @"'>
            " + VisualCasinoDisplaySetting.IncidentNarrativeTitle + @":
        </td>
    </tr>
    </table>
<div style='" + fieldValueSpanStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.LargeDescription) + @"                        
</div>
";
            // With a dispatch attached, any incident description identical to the dispatch's own
            // is left out of the profile.
            if (dispatchReport != null && dispatchReport.Dispatch != null)
            {
                // Plain Equals, so the match is exact and case-sensitive.
                if (incident.BriefDescription.Equals(dispatchReport.Dispatch.GetIncidentBriefDescription()))
                {
                    hidebriefdesc = "";
                }

                // The length comparison is a quick pre-check before the full string comparison. On
                // a match only "</table>" remains, so the grid is still closed.
                if (incident.LargeDescription.Length == dispatchReport.Dispatch.Description.Length && incident.LargeDescription.Equals(dispatchReport.Dispatch.Description))
                {
                    longDesc = @"</table>";
                }
            }
            // Two cells with placeholders, filled or blanked below. Either way every grid row
            // keeps four cells.
            string operatoroperator =
                @"<td style='" + labelValueCellStyle + @"'>
            @Operator
        </td>
        <td style='" + fieldValueCellStyle + @"'>
            @OperatorValue
        </td>";

            string approvedby =
@"<td style='" + labelValueCellStyle + @"'>
            @ApprovedBy
        </td>
        <td style='" + fieldValueCellStyle + @"'>
            @ApprovedByValue
        </td>";
            // The value placeholder must be replaced before the label placeholder, because
            // "@Operator" is a prefix of "@OperatorValue". In the reverse order "@OperatorValue"
            // would become "Agent / Officer:Value". The same applies to "@ApprovedBy".
            if (incidentPrintOptions.IncludeOperator)
            {
                // The display text comes from the creator's associate number, full name and user
                // name. The approver line below uses the approver's three matching fields.
                operatoroperator = operatoroperator.Replace("@OperatorValue", HtmlReportGenerator.SpecialHtmlEncode(VisualCasinoDisplaySetting.AppIncidentOperatorDisplay.GetDisplay(incident.CreatedByUserAssociateNumber, incident.CreatedByUserFullNameDep, incident.CreatedByUserNameDep)));
                operatoroperator = operatoroperator.Replace("@Operator", "Agent / Officer:");
                approvedby = approvedby.Replace("@ApprovedByValue", HtmlReportGenerator.SpecialHtmlEncode(VisualCasinoDisplaySetting.AppIncidentOperatorDisplay.GetDisplay(incident.ApprovedByUserAssociateNumber, incident.ApprovedByUserFullName, incident.ApprovedByUserName)));
                approvedby = approvedby.Replace("@ApprovedBy", "Approved By:");
            }
            else
            {
                // When operators are excluded, the placeholders become empty strings, leaving two
                // blank cells rather than removing them.
                operatoroperator = operatoroperator.Replace("@OperatorValue", "");
                operatoroperator = operatoroperator.Replace("@Operator", "");
                approvedby = approvedby.Replace("@ApprovedByValue", "");
                approvedby = approvedby.Replace("@ApprovedBy", "");

            }
            // Rows with an empty first label/value pair keep the right-hand pair aligned under its
            // column. The last row carries the procedure-violation text in its label cell.
            string htmlToWrite =
@"
<table style='" + HtmlReportGenerator.TableStyle + @"'>
    <tr>
        " + operatoroperator + @"
        <td style='" + labelValueCellStyle + @"'>
            Report Status:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.IncidentStatusString) + @"            
        </td>
    </tr>
    <tr>
        " + approvedby + @"
        <td style='" + labelValueCellStyle + @"'>
            Date Reported:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(VisualCasinoToolkit.DateTimeFormatter(incident.ReportedDate)) + @"            
        </td>
    </tr>
    <tr>
        <td style='" + labelValueCellStyle + @"'>
            Approval Status:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.IncidentStageString) + @"            
        </td>
        <td style='" + labelValueCellStyle + @"'>
            Date of Incident:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(VisualCasinoToolkit.DateTimeFormatter(incident.IncidentDate)) + @"                     
        </td>
    </tr>
    <tr>
        <td style='" + labelValueCellStyle + @"'>
            Incident Type:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.IncidentTypeName) + @"                        
        </td>
        <td style='" + labelValueCellStyle + @"'>
            Recovery or Loss:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.RecoveryTypeName) + @"
        </td>
    </tr>
    <tr>
        <td style='" + labelValueCellStyle + @"'>
            Incident Sub Type:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.IncidentSubTypeName) + @"            
        </td>
        <td style='" + labelValueCellStyle + @"'>
            Amount:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.RecoveryAmountString) + @"            
        </td>
    </tr>
    <tr>
        <td style='" + labelValueCellStyle + @"'>
            Reported By Type:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.IncidentSourceName) + @"            
        </td>
        <td style='" + labelValueCellStyle + @"'>
            General Location:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.GeneralLocationName) + @"            
        </td>
    </tr>
    <tr>
        <td style='" + labelValueCellStyle + @"'>
            Source / Reported By:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.SourceDescription) + @"            
        </td>
        <td style='" + labelValueCellStyle + @"'>
            Specific Location:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.SpecificLocationName) + @"            
        </td>
    </tr>
    <tr>
        <td style='" + labelValueCellStyle + @"'>
            Last Updated:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(VisualCasinoToolkit.DateTimeFormatter(incident.LastModifiedDate)) + @"            
        </td>
        <td style='" + labelValueCellStyle + @"'>
            Police Involved:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(BooleanHelper.ToYesNoString(incident.IsPoliceInvolved)) + @"            
        </td>
    </tr>
    <tr>
        <td style='" + labelValueCellStyle + @"'>            
        </td>
        <td style='" + fieldValueCellStyle + @"'>
        </td>
        <td style='" + labelValueCellStyle + @"'>
            Police Details:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.PoliceInfo) + @"            
        </td>
    </tr>
    <tr>
        <td style='" + labelValueCellStyle + @"'>
            Reactive / Proactive:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.IsProactiveString) + @"                        
        </td>
        <td style='" + labelValueCellStyle + @"'>
            Gaming Comm. Notified:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(BooleanHelper.ToYesNoString(incident.IsGamingCommissionNotified)) + @"            
        </td>
    </tr>
    <tr>
        <td style='" + labelValueCellStyle + @"'>            
        </td>
        <td style='" + fieldValueCellStyle + @"'>
        </td>
        <td style='" + labelValueCellStyle + @"'>
            Gaming Details:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.GamingCommissionInfo) + @"            
        </td>
    </tr>
    <tr>
        <td style='" + labelValueCellStyle + @"'>            
" + HtmlReportGenerator.SpecialHtmlEncode(incident.ProcedureViolationString) + @"
        </td>
        <td style='" + fieldValueCellStyle + @"'>
        </td>
        <td style='" + labelValueCellStyle + @"'>
            Reference:
        </td>
        <td style='" + fieldValueCellStyle + @"'>
" + HtmlReportGenerator.SpecialHtmlEncode(incident.GamingCommissionReference) + @"                        
        </td>
    </tr>
" + hidebriefdesc + @"
" + longDesc + @"    
";

            writer.Write(htmlToWrite);
        }

        /// <summary>
        /// Nothing is written when there are no persons. The nested report gets the factory because
        /// it fetches person photos.
        /// </summary>
        private void WritePersonInvolvedHtml(TextWriter writer)
        {
            if (incident.Persons.Count <= 0)
                return;

            IncidentPersonsInvolvedHtmlReport htmlReport = new IncidentPersonsInvolvedHtmlReport(factory, incident.Persons);
            writer.Write(spacerRow + @"    
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Persons Involved
        </td>
    </tr>
    <tr>
        <td " + contentCellStyle + @">
");
            // Passing a null reporter means the nested list reports no progress of its own.
            HtmlReportGenerator.WriteHtml(htmlReport, writer, null);
            writer.Write(
@"
        </td>
    </tr>");
            return;
        }

        /// <summary>
        /// Same pattern as the persons section: skipped when empty, otherwise a header row and one
        /// content cell holding the rendered list.
        /// </summary>
        private void WriteNoteHtml(TextWriter writer)
        {
            if (incident.ReportNotes.Count <= 0)
                return;

            IncidentNotesHtmlReport htmlReport = new IncidentNotesHtmlReport(incident.ReportNotes);
            writer.Write(spacerRow + @"    
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Notes
        </td>
    </tr>
    <tr>
    <td " + contentCellStyle + @">
");
            HtmlReportGenerator.WriteHtml(htmlReport, writer, null);
            writer.Write(
@"
        </td>
    </tr>");
            return;
        }

        /// <summary>
        /// Renders the incident's video list under the "Video Release" header. It is skipped when
        /// the list is empty.
        /// </summary>
        private void WriteVideoHtml(TextWriter writer)
        {
            if (incident.Videos.Count <= 0)
                return;

            IncidentVideosHtmlReport htmlReport = new IncidentVideosHtmlReport(incident.Videos);
            writer.Write(spacerRow + @"    
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Video Release
        </td>
    </tr>
    <tr>
        <td " + contentCellStyle + @">
");
            HtmlReportGenerator.WriteHtml(htmlReport, writer, null);
            writer.Write(
@"
        </td>
    </tr>");
            return;
        }

        /// <summary>
        /// Renders the incident's investigations under "Investigation Results". It is skipped when
        /// the list is empty.
        /// </summary>
        private void WriteInvestigationHtml(TextWriter writer)
        {
            if (incident.Investigations.Count <= 0)
                return;

            IncidentInvestigationsHtmlReport htmlReport = new IncidentInvestigationsHtmlReport(incident.Investigations);
            writer.Write(spacerRow + @"    
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Investigation Results
        </td>
    </tr>
    <tr>
        <td " + contentCellStyle + @">
");
            HtmlReportGenerator.WriteHtml(htmlReport, writer, null);
            writer.Write(
@"
        </td>
    </tr>");
            return;
        }

        /// <summary>
        /// Renders the incident's cameras under "Cameras". It is skipped when the list is empty.
        /// </summary>
        private void WriteCameraHtml(TextWriter writer)
        {
            if (incident.Cameras.Count <= 0)
                return;

            IncidentCamerasHtmlReport htmlReport = new IncidentCamerasHtmlReport(incident.Cameras);
            writer.Write(spacerRow + @"    
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Cameras
        </td>
    </tr>
    <tr>
        <td " + contentCellStyle + @">
");
            HtmlReportGenerator.WriteHtml(htmlReport, writer, null);
            writer.Write(
@"
        </td>
    </tr>");
            return;
        }

        /// <summary>
        /// Writes each attachment inline as an image in its own row. The section is omitted when
        /// the list is empty, when the print options exclude attachments, or when SeparateFiles is
        /// set.
        /// </summary>
        private void WriteAttachmentHtml(TextWriter writer)
        {
            if (attachments.Count <= 0)
                return;

            if (!incidentPrintOptions.IncludeAttachments)
                return;

            if (incidentPrintOptions.SeparateFiles)
                return;

            writer.Write(spacerRow + @"    
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Attachments
        </td>
    </tr>    
");
            // Reassigned on every pass. It holds only the current attachment's markup.
            string imageHtml = "";

            // A single font is shared by all attachments and disposed once the loop ends.
            using (System.Drawing.Font titleFont = new System.Drawing.Font("Tahoma", 12.0f))
            {
                foreach (IncidentAttachment attachment in attachments)
                {
                    writer.Write(@"<tr><td " + contentCellStyle + @">");
                    // The caption passed in is the formatted creation date and the description, on
                    // two lines.
                    Thumbnail.SetThumbnailFromAttachmentNoBufferFullSize(attachment, attachment, titleFont, VisualCasinoToolkit.DateTimeFormatter(attachment.CreationDate) + Environment.NewLine + attachment.Description);
                    // page-break-inside: avoid keeps each image and its trailing line break
                    // together on one printed page.
                    imageHtml = "<div style='page-break-inside: avoid;'>" + HtmlReportGenerator.GetImageHtml(attachment.Thumbnail, "display:block;", "Attachment", ImageFormat.Png);
                    imageHtml += @"<br/></div>";
                    writer.Write(imageHtml);
                    // Both clean-up calls run for each attachment right after its image HTML is
                    // written, before the next attachment is processed.
                    Attachment.CleanFileStreamTemp(attachment);
                    Attachment.CleanThumbnail(attachment);
                    writer.Write(@"</td></tr>");
                }
                return;
            }
        }

        /// <summary>
        /// Lists the supplied notifications. This list comes from the constructor, not from the
        /// incident object.
        /// </summary>
        private void WriteNotificationHtml(TextWriter writer)
        {
            if (incidentNotifications.Count <= 0)
                return;

            IncidentPersonNotifysHtmlReport htmlReport = new IncidentPersonNotifysHtmlReport(incidentNotifications);
            writer.Write(spacerRow + @"    
    <tr style='" + HtmlReportGenerator.HeaderRowStyle + @"'>
        <td>
            Notifications
        </td>
    </tr>
    <tr>
        <td " + contentCellStyle + @">
");
            HtmlReportGenerator.WriteHtml(htmlReport, writer, null);
            writer.Write(
@"
        </td>
    </tr>");
            return;
        }

        /// <summary>
        /// A null dispatch report means no dispatch section. Otherwise it writes its own rows with
        /// no progress reporter.
        /// </summary>
        private void WriteDispatchHtml(TextWriter writer)
        {
            if (dispatchReport == null)
                return;
            dispatchReport.WritePartialHtml(writer, null);
        }

        /// <summary>
        /// A null checklist report means no checklist section. Otherwise it writes its own rows
        /// with no progress reporter.
        /// </summary>
        private void WriteChecklistHtml(TextWriter writer)
        {
            if (checklistReport == null)
                return;
            checklistReport.WritePartialHtml(writer, null);
        }

        #endregion IHtml Members
    }
}
