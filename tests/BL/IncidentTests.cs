/*
 * Checks the incident business layer: the WHERE text of IncidentSearchCriteria and its mapping of
 * a reader row to an Incident, the parameterized clause of IncidentSearchCriteriaNew, the names
 * GenerateNew gives setup types, the statement order when an incident and its notes are saved or
 * deleted, and the HTML list and report output. Row builds one reader row over the fixed Columns
 * list. RecordingConnection records the SQL in order and returns its Results tables to the code
 * under test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Alravik.Tests.Renronia;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.BL.Reporting;
using Alravik.VisualCasino.SourceReporting;
using Xunit;

namespace Alravik.Tests.BL
{
    public class IncidentTests
    {
        /// <summary>
        /// Every column Row creates, in order; a test names only those it checks and the rest are
        /// NULL.
        /// </summary>
        private static readonly string[] Columns =
        {
            "IncidentGUID", "IncidentNumber", "IncidentDate", "ReportedDate", "LastModifiedDate", "CreatedByUserGUID", "OwnerUserGUID",
            "ApprovedByUserGUID", "IncidentTypeGUID", "IncidentSubTypeGUID", "IncidentSourceGUID", "RecoveryTypeGUID", "GeneralLocationGUID",
            "SpecificLocationGUID", "BriefDescription", "Description", "SourceDescription", "PoliceInfo", "GamingCommissionInfo",
            "GamingCommissionReference", "IncidentStatus", "IncidentStage", "IsPublicClearance", "IsProactive", "IsProcedureViolation",
            "IsPoliceInvolved", "IsGamingCommissionNotified", "RecoveryAmount", "ClearanceSummaryCache", "PersonsInvolvedSummary",
            "IncidentTypeName", "IncidentSubTypeName", "IncidentSourceName", "RecoveryTypeName", "GeneralLocationName", "SpecificLocationName",
            "CreatedByUserName", "CreatedByUserFullName", "CreatedByUserAssociateNumber", "ApprovedByUserName", "ApprovedByUserFullName",
            "ApprovedByUserAssociateNumber",
        };

        /// <summary>
        /// One row as Incident.GetPropertiesSelectFrom returns it; unnamed columns are NULL.
        /// </summary>
        private static DataTable Row(Dictionary<string, object> values)
        {
            DataTable table = new DataTable();
            foreach (string column in Columns)
                table.Columns.Add(column, values.ContainsKey(column) ? values[column].GetType() : typeof(string));
            DataRow row = table.NewRow();
            foreach (string column in Columns)
                row[column] = values.ContainsKey(column) ? values[column] : DBNull.Value;
            table.Rows.Add(row);
            return table;
        }

        [Fact]
        public void SearchCriteriaBuildsFilterAndLoadsIncidents()
        {
            // IncidentStatuses is filled by a collection initializer, so the values are added to
            // the list the criteria already holds.
            IncidentSearchCriteria criteria = new IncidentSearchCriteria
            {
                IncidentStatuses = { IncidentStatus.Open, IncidentStatus.Void },
                PoliceInvolved = true,
                ProactiveOnly = true,
                StartDateLow = new DateTime(2024, 1, 1),
            };
            // A date range with one end only is ignored.
            Assert.Equal("WHERE IncidentStatus IN ('Open', 'Void') AND Incidents.IsPoliceInvolved <> 0 AND Incidents.IsProactive <> 0", criteria.WhereClauseSQL);
            // With a keyword set, an exact IncidentNumber match is ORed after the rest of the
            // filter.
            criteria.Keyword = "IN-5";
            Assert.EndsWith(") OR\n(Incidents.IncidentNumber = 'IN-5')", criteria.WhereClauseSQL);
            // GetSQL puts the select in front of the WHERE clause.
            Assert.StartsWith("SELECT Incidents.*", criteria.GetSQL());

            Guid guid = Guid.NewGuid();
            DataTable table = Row(new Dictionary<string, object>
            {
                { "IncidentGUID", guid }, { "IncidentNumber", "IN-5" }, { "Description", "Narrative" }, { "IncidentStatus", "Void" },
                { "IncidentStage", "PendingApproval" }, { "IsProactive", 1 }, { "RecoveryAmount", 12.5m }, { "CreatedByUserName", "jdoe" },
            });
            using (DataTableReader reader = table.CreateDataReader())
            {
                reader.Read();
                // GetObjectFromReader reads the current row and returns an object, cast here to
                // Incident.
                Incident incident = (Incident)criteria.GetObjectFromReader(reader);
                Assert.Equal(guid, incident.IncidentGUID);
                // The Description column fills LargeDescription.
                Assert.Equal("Narrative", incident.LargeDescription);
                Assert.Equal("Void", incident.IncidentStatusString);
                // Stage names are spaced for display: PendingApproval reads "Pending Approval",
                // and IsProactive 1 reads "Proactive".
                Assert.Equal("Pending Approval", incident.IncidentStageString);
                Assert.Equal("Proactive", incident.IsProactiveString);
                Assert.Equal(12.5m, incident.RecoveryAmount);
                Assert.Equal("jdoe", incident.CreatedByUserNameDep);
                Assert.True(incident.InDatabase);
                // A second Incident carrying only the same GUID counts as equal.
                Assert.True(criteria.IsEqual(incident, new Incident { IncidentGUID = guid }));
            }
        }

        [Fact]
        public void SearchCriteriaBuildValidFiltersForBlankNameTokensTypeNamesAndPersons()
        {
            // A keyword of separators only gives no name test, not empty parentheses.
            Assert.DoesNotContain("()", new IncidentSearchCriteria { Keyword = " , " }.WhereClauseSQL);

            Guid person = Guid.NewGuid();
            IncidentSearchCriteriaNew criteria = new IncidentSearchCriteriaNew();
            // A name field is matched with LIKE and a GUID field with IN; each value gets its own
            // numbered parameter.
            criteria.AddSearchValue(IncidentField.TypeName, "Slot", "Slot");
            criteria.AddSearchValue(IncidentField.PersonGuid, person, "Ann");
            Dictionary<string, object> parameters;
            string where = criteria.GetWhereClause(out parameters);
            Assert.Contains("IncidentTypes.IncidentTypeName LIKE @TypeName0", where);
            // The % signs are in the parameter value, not in the SQL text.
            Assert.Equal("%Slot%", parameters["TypeName0"]);
            Assert.Contains("IncidentPersons.PersonGUID IN (@PersonGuid0)", where);
            Assert.Equal(person, parameters["PersonGuid0"]);
        }

        [Fact]
        public void GenerateNewCapsNumberAfterLongNonNumericName()
        {
            // The longest name ends in ten letters; the next number stays within an int.
            DataTable table = new DataTable();
            table.Columns.Add("TypeNumber", typeof(string));
            // One row holds the largest existing TypeNumber.
            table.Rows.Add("abcdefghij");
            RecordingConnection connection = new RecordingConnection { Results = new[] { table } };
            // 1000000000 is 10^9, the largest power of ten under int.MaxValue (2147483647); both
            // generators read the same table and reach the same number.
            Assert.Equal("New Incident Source 1000000000", IncidentSource.GenerateNew(connection, null).IncidentSourceName);
            Assert.Equal("New Incident Sub Type 1000000000", IncidentSubType.GenerateNew(connection, null, Guid.NewGuid()).IncidentSubTypeName);
        }

        [Fact]
        public void NoteWithoutCommentsSaves()
        {
            RecordingConnection connection = new RecordingConnection();
            // Comments is null on purpose; the insert is still written.
            IncidentNote note = new IncidentNote { Comments = null };
            note.Save(connection);
            Assert.StartsWith("INSERT INTO IncidentNotes(", connection.Executed[0]);
        }

        [Fact]
        public void SaveWritesIncidentThenChildrenAndDeletesChildrenFirst()
        {
            RecordingConnection connection = new RecordingConnection();
            // The angle brackets in BriefDescription check HTML escaping in the list output below.
            Incident incident = new Incident { IncidentNumber = "IN-9", BriefDescription = "<Fight>", IncidentStatus = IncidentStatus.Closed };
            IncidentNote note = new IncidentNote { Comments = "Seen" };
            // The note is attached before the first save so it is written along with the incident.
            incident.ReportNotes.Add(note);

            incident.Save(connection);
            Assert.StartsWith("INSERT INTO Incidents(IncidentGUID, IncidentNumber,", connection.Executed[0]);
            Assert.Contains("'Closed'", connection.Executed[0]);
            // The incident row is inserted first and the note second, and the save copies the
            // incident's GUID onto the note.
            Assert.StartsWith("INSERT INTO IncidentNotes(IncidentNoteGUID, IncidentGUID,", connection.Executed[1]);
            Assert.Equal(incident.IncidentGUID, note.IncidentGUID);
            Assert.True(note.InDatabase);

            incident.IsPoliceInvolved = true;
            incident.SetModifiedFlag();
            incident.Save(connection);
            // Only one statement is added: the modified incident is updated and the unchanged note
            // is not written again.
            Assert.Equal(3, connection.Executed.Count);
            Assert.StartsWith("UPDATE Incidents\r\nSET IncidentGUID = '" + incident.IncidentGUID + "'", connection.Executed[2]);

            // Saving a deleted incident removes the note before the incident, both by @RecordID,
            // and then clears ReportNotes.
            incident.IsDeleted = true;
            incident.Save(connection);
            Assert.Equal(new[] { "DELETE FROM IncidentNotes WHERE IncidentNoteGUID = @RecordID", "DELETE FROM Incidents WHERE IncidentGUID = @RecordID" },
                connection.Executed.GetRange(3, 2));
            Assert.Empty(incident.ReportNotes);

            // The list HTML escapes <Fight> as &lt;Fight&gt; inside a styled table cell.
            string html = Incident.ToHtml(new List<object> { incident }, true);
            Assert.Contains("<td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;vertical-align: top;'>&lt;Fight&gt;</td>", html);
            Assert.StartsWith("<html>", html);
        }

        [Fact]
        public void ReportShowsTheLastModifiedDateAsLastUpdated()
        {
            // The two dates differ, so the assertion can tell LastModifiedDate from IncidentDate.
            Incident incident = new Incident { IncidentDate = new DateTime(2024, 5, 6, 7, 8, 9), LastModifiedDate = new DateTime(2024, 6, 1, 10, 11, 12) };
            StringWriter writer = new StringWriter();
            // Most inputs are null or empty lists; the report still writes its partial HTML for
            // the incident.
            new IncidentHtmlReport(null, incident, new List<IncidentPersonNotify>(), new List<IncidentAttachment>(), null, null, new IncidentPrintOptions()).WritePartialHtml(writer, null);
            // The pattern allows whitespace and cell attributes between the label and the value,
            // and escapes the formatted date so its characters match literally.
            Assert.Matches(@"Last Updated:\s*</td>\s*<td[^>]*>\s*" + Regex.Escape(VisualCasinoToolkit.DateTimeFormatter(incident.LastModifiedDate)), writer.ToString());
        }

        [Fact]
        public void GeneratedSetupNamesAfterATenLetterTailStillFitAnInt()
        {
            // The highest name found has ten letters where its number would be, so the new
            // number is the largest power of ten that fits an int.
            RecordingConnection Found(string column)
            {
                DataTable table = new DataTable();
                table.Columns.Add(column);
                // sAndOthers is ten letters, the length a ten-digit number would take.
                table.Rows.Add("sAndOthers");
                return new RecordingConnection { Results = new[] { table } };
            }

            // Each generator reads its own column: TypeNumber, GeneralNumber or SpecificNumber.
            Assert.Equal("New Recovery or Loss Type 1000000000", RecoveryType.GenerateNew(Found("TypeNumber"), null).RecoveryTypeName);
            Assert.Equal("New General Location 1000000000", GeneralLocation.GenerateNew(Found("GeneralNumber"), null).GeneralLocationName);
            // SpecificLocation also takes a parent GUID, empty here.
            Assert.Equal("New Specific Location 1000000000", SpecificLocation.GenerateNew(Found("SpecificNumber"), null, Guid.Empty).SpecificLocationName);
        }
    }
}
