/*
 * Tests the checklist business objects by building their input in memory and checking what they
 * produce. The tests cover reading a checklist from a data row, the SQL text a recording
 * connection captures when a checklist is updated, inserted and deleted, the WHERE text search
 * criteria build, and the HTML a report writes for checkbox answers. The first test runs in order:
 * each save adds statements to the same connection's list, so later assertions index further into
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Alravik.Tests.Renronia;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.SourceReporting;
using Xunit;

namespace Alravik.Tests.BL
{
    public class ChecklistTests
    {
        [Fact]
        public void ChecklistReadsRowThenSavesUpdateAndNewChildren()
        {
            Guid guid = Guid.NewGuid(), typeGuid = Guid.NewGuid();
            DataTable table = new DataTable();
            // Each pair holds a column name and a sample value. The value's runtime type becomes
            // the column's type, and the same value fills the single row.
            object[,] columns =
            {
                { "ChecklistGUID", guid }, { "ChecklistTypeGUID", typeGuid }, { "ChecklistNumber", "CL-7" },
                { "ChecklistDate", new DateTime(2024, 3, 1) }, { "ChecklistStatus", "Void" }, { "CreatedByUserGUID", DBNull.Value },
                { "IsPublicClearance", 0 }, { "LastModifiedDate", new DateTime(2024, 3, 2) }, { "ChecklistTypeName", "Cage count" },
                { "CreatedByUserName", "jdoe" }, { "CreatedByUserFullName", "Jane Doe" }, { "CreatedByUserAssociateNumber", "A1" },
            };
            // DBNull carries no useful type, so the CreatedByUserGUID column is typed as Guid and
            // its cell holds DBNull. The test expects that null to read back as Guid.Empty.
            for (int i = 0; i < columns.GetLength(0); i++)
                table.Columns.Add((string)columns[i, 0], columns[i, 1] is DBNull ? typeof(Guid) : columns[i, 1].GetType());
            DataRow row = table.NewRow();
            for (int i = 0; i < columns.GetLength(0); i++)
                row[i] = columns[i, 1];
            table.Rows.Add(row);

            Checklist checklist = new Checklist();
            // A DataTableReader starts before the first row, so Read must come before
            // SetPropertiesWithReader or no row would be current.
            using (DataTableReader reader = table.CreateDataReader())
            {
                reader.Read();
                checklist.SetPropertiesWithReader(reader);
            }
            Assert.Equal(guid, checklist.RecordID);
            // The stored text "Void" is expected to parse into the enum value and also to come
            // back unchanged as the string property.
            Assert.Equal(ChecklistStatus.Void, checklist.ChecklistStatus);
            Assert.Equal("Void", checklist.ChecklistStatusString);
            Assert.Equal(Guid.Empty, checklist.CreatedByUserGUID);
            // The int 0 in IsPublicClearance is expected to read as false.
            Assert.False(checklist.IsPublicClearance);
            Assert.Equal("Cage count", checklist.ChecklistTypeName);
            // A checklist loaded from a row counts as already stored, which is why the later save
            // is expected to produce an UPDATE rather than an INSERT.
            Assert.True(checklist.InDatabase);
            // The argument is expected to become the TOP count of the select.
            Assert.StartsWith("SELECT TOP 5 Checklists.*", Checklist.GetPropertiesSelectFrom(5));

            // An update stamps the server time, then inserts the new note under this checklist.
            DataTable now = new DataTable();
            now.Columns.Add("CurrentDate", typeof(DateTime));
            now.Rows.Add(new DateTime(2024, 4, 5, 6, 7, 8));
            // The one-row CurrentDate table holds the time the test later expects in
            // LastModifiedDate.
            RecordingConnection connection = new RecordingConnection { Results = new[] { now } };
            ChecklistNote note = new ChecklistNote { Comments = "Recount" };
            checklist.ChecklistNotes.Add(note);
            checklist.ChecklistStatus = ChecklistStatus.Closed;
            checklist.SetModifiedFlag();
            checklist.Save(connection);

            // The update save is expected to execute three statements in all. The UPDATE is at
            // index 1 and the note INSERT at index 2; index 0 precedes them and is not inspected.
            Assert.Equal(3, connection.Executed.Count);
            // Index 1 should be the UPDATE, with SET values written inline as quoted literals in
            // column order.
            Assert.StartsWith("UPDATE Checklists\r\nSET ChecklistGUID = '" + guid + "', ChecklistTypeGUID = '" + typeGuid + "', ChecklistNumber = 'CL-7'", connection.Executed[1]);
            Assert.Contains("ChecklistStatus = 'Closed'", connection.Executed[1]);
            // Only the row key goes through a parameter, @RecordID.
            Assert.EndsWith("\r\nWHERE ChecklistGUID = @RecordID", connection.Executed[1]);
            Assert.Equal(new DateTime(2024, 4, 5, 6, 7, 8), checklist.LastModifiedDate);
            Assert.StartsWith("INSERT INTO ChecklistNotes(ChecklistNoteGUID, ChecklistGUID,", connection.Executed[2]);
            // Saving the parent is expected to give the new note the checklist's guid and to mark
            // the note as stored.
            Assert.Equal(guid, note.ChecklistGUID);
            Assert.True(note.InDatabase);

            // A new checklist is inserted; deleting removes its notes before the row.
            Checklist fresh = new Checklist { ChecklistTypeGUID = typeGuid };
            fresh.Save(connection);
            // The fresh checklist's save adds two statements, at indices 3 and 4. Only the second,
            // the INSERT, is checked.
            Assert.StartsWith("INSERT INTO Checklists(ChecklistGUID, ChecklistTypeGUID, ChecklistNumber,", connection.Executed[4]);
            checklist.IsDeleted = true;
            checklist.Save(connection);
            // Exactly two statements are expected for the delete, note rows before the checklist
            // row, each keyed by @RecordID.
            Assert.Equal(new[] { "DELETE FROM ChecklistNotes WHERE ChecklistNoteGUID = @RecordID", "DELETE FROM Checklists WHERE ChecklistGUID = @RecordID" },
                connection.Executed.GetRange(5, 2));
        }

        [Fact]
        public void SearchCriteriaLetsComplianceFormsMatchUnsetModuleAndWrapsClearance()
        {
            // For ComplianceAVS the module condition also accepts a NULL module. For IRChecklist
            // below it must match exactly.
            ChecklistSearchCriteria criteria = new ChecklistSearchCriteria { ChecklistModule = ChecklistModule.ComplianceAVS };
            criteria.ChecklistStatuses.Add(ChecklistStatus.Open);
            criteria.ChecklistStatuses.Add(ChecklistStatus.Closed);
            // Statuses become a quoted IN list in the order they were added, and the display text
            // lists them in the same order.
            Assert.Equal("WHERE ChecklistStatus IN ('Open', 'Closed') AND (ChecklistTypes.ChecklistModule IS NULL OR ChecklistTypes.ChecklistModule = 'ComplianceAVS')",
                criteria.WhereClauseSQL);
            Assert.Equal("Custom Form Status: (Open, Closed)", criteria.OptionsDisplay);

            criteria.ChecklistModule = ChecklistModule.IRChecklist;
            criteria.ChecklistStatuses.Clear();
            // With statuses cleared and a clearance user set, the WHERE is expected to open with a
            // parenthesised group of user conditions, the first comparing the creator's guid
            // quoted by the toolkit helper. No empty "()" group should be left behind.
            criteria.ClearanceUserGUID = Guid.NewGuid();
            string where = criteria.WhereClauseSQL;
            Assert.StartsWith("WHERE (  (CreatedByUsers.UserGUID = " + global::Renronia.Toolkit.GuidToQuotedStr(criteria.ClearanceUserGUID) + ") OR", where);
            Assert.DoesNotContain("()", where);
            Assert.EndsWith(") AND ChecklistTypes.ChecklistModule = 'IRChecklist'", where);
        }

        [Fact]
        public void ReportShowsUnansweredCheckboxAsBlank()
        {
            Checklist checklist = new Checklist { ChecklistTypeName = "Cage count" };
            // One checkbox is answered "True" and the other holds an empty string, to compare how
            // each renders.
            checklist.ChecklistFields.Add(new ChecklistField { ChecklistFieldDataType = ChecklistFieldDataType.Checkbox, ChecklistTypeFieldName = "Door locked", FieldValue = "True" });
            checklist.ChecklistFields.Add(new ChecklistField { ChecklistFieldDataType = ChecklistFieldDataType.Checkbox, ChecklistTypeFieldName = "Seal intact", FieldValue = "" });
            StringWriter writer = new StringWriter();
            // The report is given no connection or extra object and an empty attachment list, so
            // only the checklist's own fields feed the partial HTML.
            new ChecklistHtmlReport(null, checklist, new List<Alravik.VisualCasino.ChecklistAttachment>(), null).WriteIRPartialHtml(writer);
            string html = writer.ToString();

            // An answered box shows Yes; an unanswered one shows an empty value cell.
            Assert.Matches(@"Door locked\s*</td>\s*<td[^>]*>\s*Yes\s*</td>", html);
            // The value cell after the label may contain only whitespace.
            Assert.Matches(@"Seal intact\s*</td>\s*<td[^>]*>\s*</td>", html);
        }
    }
}
