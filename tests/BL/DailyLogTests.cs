/*
 * Exercises the daily-log business classes against prepared rows and a RecordingConnection. Row
 * turns name/value pairs into a one-row DataTable whose reader feeds SetPropertiesWithReader.
 * RecordingConnection keeps each executed statement in Executed, in call order, so a save is
 * checked by indexing the text it produced; its Results carries the tables the code reads. The
 * search tests read the built WHERE text and, for the new criteria, the parameter dictionary
 * returned beside it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Alravik.Tests.Renronia;
using Alravik.VisualCasino.BL;
using Xunit;

namespace Alravik.Tests.BL
{
    public class DailyLogTests
    {
        /// <summary>
        /// One row as DailyLog.GetPropertiesSelectFrom returns it: the DailyLogs columns, the
        /// joined names and the DailyLogsExt columns (flags as tinyint).
        /// </summary>
        internal static DataTable Row(params (string Name, object Value)[] columns)
        {
            DataTable table = new DataTable();
            // Each column takes its value's runtime type, so (byte)1 gives a byte column like the
            // tinyint flags and 0 an int column; a DBNull value has no useful type and gets a
            // string column.
            foreach (var column in columns)
                table.Columns.Add(column.Name, column.Value is DBNull ? typeof(string) : column.Value.GetType());
            // The row is made only after all columns are added, so it has a slot for each one.
            DataRow row = table.NewRow();
            foreach (var column in columns)
                row[column.Name] = column.Value;
            table.Rows.Add(row);
            return table;
        }

        [Fact]
        public void ReadsJoinedRowAndSavesInsertThenUpdate()
        {
            Guid guid = Guid.NewGuid(), location = Guid.NewGuid();
            // Flags come as bytes, IsPublicClearance as an int 0 and several columns as NULL, so
            // reading is checked against mixed types and missing values.
            DataTable table = Row(("DailyLogGUID", guid), ("DailyLogNumber", "DL-7"), ("StartDate", new DateTime(2024, 5, 1, 8, 0, 0)),
                ("EndDate", new DateTime(2024, 5, 1, 9, 0, 0)), ("LastModifiedDate", DBNull.Value), ("CreatedByUserGUID", Guid.NewGuid()),
                ("DailyLogTypeGUID", Guid.NewGuid()), ("DailyLogTypeName", "Floor"), ("IncidentGuid", DBNull.Value),
                ("Description", "Long text"), ("BriefDescription", "Short"), ("IsPublicClearance", 0), ("ClearanceSummaryCache", "Security"),
                ("PersonsInvolvedSummary", DBNull.Value), ("DailyLogExtGUID", guid), ("DailyLogSubTypeGuid", DBNull.Value),
                ("DailyLogSubTypeName", DBNull.Value), ("GeneralLocationGuid", location), ("GeneralLocationName", "Pit 4"),
                ("SpecificLocationGuid", DBNull.Value), ("SpecificLocationName", DBNull.Value), ("Source", "Camera"),
                ("HighPriority", (byte)1), ("ProceduralViolation", (byte)0), ("Continuous", (byte)0), ("CreationDate", DateTime.Now),
                ("CameraSummaryCache", "C1"), ("MonitorSummaryCache", ""), ("DailyLogStatus", "Closed"), ("IsExecutiveSummary", (byte)0));

            DailyLog log = new DailyLog();
            using (DataTableReader reader = table.CreateDataReader())
            {
                // Read moves onto the single row; SetPropertiesWithReader reads the current row.
                reader.Read();
                log.SetPropertiesWithReader(reader);
            }
            Assert.True(log.InDatabase);
            Assert.Equal(guid, log.DailyLogGUID);
            Assert.Equal("Floor", log.DailyLogTypeName);
            Assert.False(log.IsPublicClearance);
            // A NULL PersonsInvolvedSummary comes back as an empty string, not null.
            Assert.Equal("", log.PersonsInvolvedSummary);
            Assert.Equal(location, log.GeneralLocationGuid);
            Assert.True(log.HighPriority);
            Assert.Equal(DailyLogStatus.Closed, log.DailyLogStatus);

            // A new log is inserted with its extension row, then both are updated.
            RecordingConnection connection = new RecordingConnection();
            DailyLog created = new DailyLog { DailyLogNumber = "DL-8", BriefDescription = "It's new", Source = "Radio" };
            created.Save(connection);
            Assert.StartsWith("INSERT INTO DailyLogs(DailyLogGUID, DailyLogNumber,", connection.Executed[0]);
            // The single quote is doubled inside the SQL literal: It's becomes 'It''s new'.
            Assert.Contains("'It''s new'", connection.Executed[0]);
            Assert.StartsWith("INSERT INTO [dbo].[DailyLogsExt]", connection.Executed[1]);
            // The first save writes exactly two statements: the DailyLogs row, then its
            // DailyLogsExt row.
            Assert.Equal(2, connection.Executed.Count);

            created.HighPriority = true;
            // SetModifiedFlag comes after the change and before the second save, which then issues
            // updates rather than inserts.
            created.SetModifiedFlag();
            created.Save(connection);
            // The update repeats the GUID as a literal in its SET list, joins lines with \r\n and
            // selects the row through the @RecordID parameter.
            Assert.StartsWith("UPDATE DailyLogs\r\nSET DailyLogGUID = '" + created.DailyLogGUID + "'", connection.Executed[2]);
            Assert.EndsWith("WHERE DailyLogGUID = @RecordID", connection.Executed[2]);
            Assert.StartsWith("UPDATE DailyLogsExt", connection.Executed[3]);
            Assert.DoesNotContain(connection.Executed, sql => sql.Contains("INSERT INTO [dbo].[DailyLogsExt]") && sql != connection.Executed[1]);
        }

        [Fact]
        public void SearchCriteriaKeepsNumberMatchAndClearanceAroundFilter()
        {
            Guid user = Guid.NewGuid();
            // The number holds a space, and HighPriority is false rather than unset, so both turn
            // into SQL.
            DailyLogSearchCriteria criteria = new DailyLogSearchCriteria
            {
                DailyLogNumber = "AB 12",
                HighPriority = false,
                DailyLogStatus = DailyLogStatus.Closed,
                ClearanceUserGUID = user,
            };
            string where = criteria.WhereClauseSQL;

            // Spaces in the number become % wildcards ("AB 12" gives '%AB%12%'), HighPriority
            // false becomes "<> 1", and the number LIKE is repeated alone as an OR alternative to
            // the whole filter.
            Assert.StartsWith("WHERE ((DailyLogs.DailyLogNumber LIKE '%AB%12%' AND\nDailyLogsExt.DailyLogStatus = 'Closed' AND\nDailyLogsExt.HighPriority  <> 1) OR\n(DailyLogs.DailyLogNumber LIKE '%AB%12%'))", where);
            // Clearance is ANDed around everything, so the number alternative cannot bypass it.
            Assert.Contains(") AND\n(  (DailyLogs.CreatedByUserGUID = '" + user.ToString("B") + "') OR", where);
            // Criteria with nothing set give an empty string, with no WHERE keyword.
            Assert.Equal("", new DailyLogSearchCriteria().WhereClauseSQL);
        }

        [Fact]
        public void NewExtensionRowInsertsTheExecutiveSummaryFlag()
        {
            DailyLogExt ext = new DailyLogExt(Guid.NewGuid(), "DL-9") { IsExecutiveSummary = true };
            Assert.Contains("[IsExecutiveSummary]", ext.SelectQuery);
            using (SqlCommand command = new SqlCommand())
            {
                // SetParameters only fills the command's parameter collection, so no connection is
                // needed.
                ext.SetParameters(command);
                Assert.True(command.Parameters.Contains("IsExecutiveSummary"));
                // Every value sent with the insert has its place in the statement.
                foreach (SqlParameter parameter in command.Parameters)
                    Assert.Contains("@" + parameter.ParameterName, ext.InsertQuery, StringComparison.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void NewSearchCriteriaMatchPickedCamerasMonitorsAndPublicClearance()
        {
            Guid camera = Guid.NewGuid(), monitor = Guid.NewGuid(), group = Guid.NewGuid();
            DailyLogSearchCriteriaNew criteria = new DailyLogSearchCriteriaNew();
            // Each call takes a field, a value and a display text; values for one field collect
            // into one IN list.
            criteria.AddSearchValue(DailyLogField.CameraGuid, camera, "Cam 1");
            criteria.AddSearchValue(DailyLogField.MonitorGuid, monitor, "Monitor 1");
            criteria.AddSearchValue(DailyLogField.ClearanceGroupGuid, group, "Security");
            criteria.AddSearchValue(DailyLogField.ClearanceGroupGuid, Guid.Empty, "Public (All Users)");

            Dictionary<string, object> parameters;
            // Parameter names are the field name plus an index within that field, so the two
            // clearance groups become @ClearanceGroupGuid0 and @ClearanceGroupGuid1; the
            // dictionary keys drop the @.
            string where = criteria.GetWhereClause(out parameters);
            Assert.Contains("DailyLogCameras.CameraGUID IN (@CameraGuid0)", where);
            Assert.Contains("DailyLogMonitors.MonitorGUID IN (@MonitorGuid0)", where);
            Assert.Contains("DailyLogClearanceGroups.ClearanceGroupGuid IN (@ClearanceGroupGuid0, @ClearanceGroupGuid1)", where);
            // Guid.Empty among the clearance groups adds the IsPublicClearance alternative.
            Assert.Contains(" OR DailyLogs.IsPublicClearance <> 0 )", where);
            Assert.Equal(camera, parameters["CameraGuid0"]);
            Assert.Equal(monitor, parameters["MonitorGuid0"]);
        }

        [Fact]
        public void SinLogEmptiesAMonthOldTableBeforeAddingTheNewLog()
        {
            DateTime now = new DateTime(2024, 5, 6);
            // The oldest SinLogs entry is 40 days before the current date the query returns.
            RecordingConnection connection = new RecordingConnection { Results = new[] { Row(("MinSinLogDate", now.AddDays(-40)), ("CurrentDate", now)) } };
            SinLog.AddLog(connection, "x");
            // With the oldest entry over a month old, the table is truncated after the first
            // statement and before the new log is inserted.
            Assert.Equal("TRUNCATE TABLE SinLogs", connection.Executed[1]);
            Assert.StartsWith("INSERT INTO SinLogs", connection.Executed[2]);
        }
    }
}
