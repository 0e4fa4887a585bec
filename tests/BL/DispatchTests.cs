/*
 * Tests the dispatch search criteria, the priority save and the dispatch HTML report. The criteria
 * test adds raw values of mixed types for several fields and checks how they are normalised into
 * stored values, display text and a WHERE clause whose values all go through a dictionary of named
 * parameters. The later tests check that a priority's Enabled flag reaches both the insert text
 * and the command parameters, and that the report encodes text and leaves unset times blank.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.SourceReporting;
using Xunit;

namespace Alravik.Tests.BL
{
    public class DispatchTests
    {
        [Fact]
        public void SearchCriteriaNormalisesValuesIntoParameterisedWhere()
        {
            DispatchSearchCriteriaNew criteria = new DispatchSearchCriteriaNew();
            Guid type = Guid.NewGuid();
            criteria.AddSearchValue(DispatchField.TypeGuid, type.ToString(), "Medical");
            criteria.AddSearchValue(DispatchField.TypeGuid, type, "Medical");        // the same guid once parsed
            criteria.AddSearchValue(DispatchField.TypeGuid, "not a guid", "x");
            criteria.AddSearchValue(DispatchField.Keyword, "", "");
            criteria.AddSearchValue(DispatchField.DispatchNumber, "12", "12");
            criteria.AddSearchValue(DispatchField.DispatchStatus, DispatchStatus.Completed, "Cleared Scene");
            // Of the three TypeGuid values only one Guid is expected to remain. The string form is
            // converted and merged with the parsed Guid, and the unparsable text is dropped. The
            // empty keyword is dropped too.
            Assert.Equal(new object[] { type }, criteria.GetSearchValues(DispatchField.TypeGuid));
            // The display joins each field's label and display text with " ~ ". It follows field
            // order rather than the order of adding, and it shows Type Name once despite two adds.
            Assert.Equal("Dispatch Number: 12 ~ Type Name: Medical ~ Daily Log Status: Cleared Scene", criteria.GetOptionsDisplay());

            Dictionary<string, object> parameters;
            // Each value becomes a parameter named by its field plus an index starting at 0, and
            // conditions are joined by " \r\nAND ".
            Assert.Equal("WHERE DispatchTypes.DispatchTypeGuid IN (@TypeGuid0) \r\nAND (ISNULL(Dispatches.DispatchNumber, '') LIKE @DispatchNumber0)"
                + " \r\nAND Dispatches.DispatchStatus IN (@DispatchStatus0)", criteria.GetWhereClause(out parameters));
            Assert.Equal(type, parameters["TypeGuid0"]);
            // The number typed as "12" is expected to be stored with the "DP-" prefix.
            Assert.Equal("DP-12", parameters["DispatchNumber0"]);
            // The status parameter holds the enum name, while the display text uses the label
            // passed in.
            Assert.Equal("Completed", parameters["DispatchStatus0"]);

            // A range with a MinValue end is ignored; the recently-completed filter adds its own pair.
            criteria.ClearSearchFields();
            // With the low end at MinValue the date range is expected to add neither a condition
            // nor parameters. Only CurrentLastDays = 7 contributes, with its own two parameters.
            criteria.StartDateLow = DateTime.MinValue;
            criteria.StartDateHigh = new DateTime(2024, 1, 2);
            criteria.CurrentLastDays = 7;
            string where = criteria.GetWhereClause(out parameters);
            Assert.StartsWith("WHERE  ((Dispatches.DispatchStatus <> @CurrentCompleted)", where);
            Assert.Equal(new[] { "CurrentCompleted", "CurrentLastDays" }, parameters.Keys);
            Assert.Equal("Completed", parameters["CurrentCompleted"]);
            criteria.StartDateLow = new DateTime(2024, 1, 1);
            // A negative CurrentLastDays is expected to drop that filter. With both date ends set,
            // the BETWEEN condition then leads the WHERE.
            criteria.CurrentLastDays = -1;
            Assert.StartsWith("WHERE (Dispatches.DispatchDateTime BETWEEN @StartLow AND @StartHigh", criteria.GetWhereClause(out parameters));
            Assert.Equal(new DateTime(2024, 1, 1), parameters["StartLow"]);

            // A person picked as personnel matches dispatches that person was sent to.
            Guid person = Guid.NewGuid();
            criteria = new DispatchSearchCriteriaNew();
            criteria.AddSearchValue(DispatchField.PersonnelGuid, person, "Sam Guard");
            where = criteria.GetWhereClause(out parameters);
            // A personnel guid is matched through the DispatchEmployees link.
            Assert.Contains("DispatchEmployees.EmployeeGUID IN (@PersonnelGuid0)", where);
            Assert.Equal(person, parameters["PersonnelGuid0"]);
        }

        [Fact]
        public void PriorityEnabledFlagIsSaved()
        {
            DispatchPriority priority = new DispatchPriority { Code = "P1", Name = "Urgent", Enabled = true };
            Assert.Contains("Enabled", priority.InsertQuery);
            using (SqlCommand command = new SqlCommand())
            {
                // The parameter is looked up as "Enabled" without an @ prefix and should hold the
                // bool itself.
                priority.SetParameters(command);
                Assert.Equal(true, command.Parameters["Enabled"].Value);
            }
        }

        [Fact]
        public void ReportWritesEncodedProfileAndBlanksUnsetTimes()
        {
            Dispatch dispatch = new Dispatch
            {
                DispatchNumber = "DP-3",
                DispatchStatus = DispatchStatus.CalledIn,
                DispatchTypeName = "Fight",
                Description = "Guest <A> & guest B",
                CallDateTime = new DateTime(2024, 5, 6, 7, 8, 9),
            };
            StringWriter writer = new StringWriter();
            new DispatchHtmlReport(dispatch).WritePartialHtml(writer, null);
            string html = writer.ToString();

            Assert.Contains(">DP-3</td>", html);
            Assert.Contains(">Called In</td>", html);
            Assert.Contains(">Guest &lt;A&gt; &amp; guest B</td>", html);
            // The expected cell is built with the same formatter the report is expected to use, so
            // the test does not fix a date format.
            Assert.Contains(">" + VisualCasinoToolkit.DateTimeFormatter(dispatch.CallDateTime) + "</td>", html);
            // ArrivalTime is never set, so its value cell must be empty, with the exact style and
            // indentation the report writes.
            Assert.Contains("Arrival Time:</td>\r\n        <td style='width:25%;text-align:left;vertical-align:top;padding-bottom: 8px;'></td>", html);
            Assert.EndsWith("</table>" + Environment.NewLine, html);
            // Creating an incident from the dispatch is expected to describe it by its number.
            Assert.Equal("Generated from Dispatch DP-3", dispatch.CreateIncident(Guid.Empty, null).BriefDescription);
        }
    }
}
