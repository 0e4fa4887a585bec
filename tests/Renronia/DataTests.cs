/*
 * Drives Renronia's data layer against RecordingConnection, which records each SQL text it runs
 * and serves the DataTables set in Results. Widget is a minimal DbObject with one length-limited
 * text field. It is used to check the SQL produced as a record is inserted, updated and deleted,
 * and how rows are read back. Further tests cover SQLUtils readers and their defaults, the
 * literals FieldValuesList writes, culture-proof date literals, quoted token splitting, connection
 * failure and lock strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using Renronia.Data;
using Xunit;

namespace Alravik.Tests.Renronia
{
    public class DataTests
    {
        private class Widget : DbObject
        {
            public string Name;

            public Widget()
            {
                TableName = "Widgets";
                RecordIDFieldName = "WidgetGuid";
            }

            /// <summary>
            /// The base part is cleared first, then Name is reset to an empty string rather than
            /// null.
            /// </summary>
            public override void Clear()
            {
                base.Clear();
                Name = "";
            }

            public override void SetPropertiesWithReader(DbDataReader reader)
            {
                // The base reads its own columns, such as the key, before Name is read.
                base.SetPropertiesWithReader(reader);
                Name = SQLUtils.ReadString(reader, "Name");
            }

            protected override void AddFieldValues(FieldValuesList values)
            {
                // The base adds the key column first, which is why WidgetGuid comes before Name in
                // the generated SQL.
                base.AddFieldValues(values);
                // The 5 is the field length, so longer names are cut to five characters on save.
                values.AddFieldValue("Name", Name, 5);
            }
        }

        /// <summary>
        /// Builds the table that a query on Widgets returns, with each row given as { key, name }
        /// in column order.
        /// </summary>
        private static DataTable Widgets(params object[][] rows)
        {
            DataTable table = new DataTable();
            table.Columns.Add("WidgetGuid", typeof(Guid));
            table.Columns.Add("Name");
            foreach (object[] row in rows)
                table.Rows.Add(row);
            return table;
        }

        [Fact]
        public void SaveInsertsThenUpdatesThenDeletes()
        {
            RecordingConnection connection = new RecordingConnection();
            Widget widget = new Widget { Name = "O'Neil" };
            // The first Save of a new object issues an INSERT and marks it as stored and
            // unmodified. For example, "O'Neil" is cut to "O'Nei", and the single quote is doubled
            // in the literal.
            widget.Save(connection);
            // The value is cut to the field length, then quoted with its quote doubled.
            Assert.Equal("INSERT INTO Widgets(WidgetGuid, Name)\r\nVALUES ('" + widget.RecordID + "', 'O''Nei')", connection.Executed[0]);
            Assert.True(widget.InDatabase);
            Assert.False(widget.IsModified);

            widget.Save(connection);
            // A second Save with nothing modified runs no SQL.
            Assert.Single(connection.Executed);

            widget.Name = "Ann";
            widget.SetModifiedFlag();
            widget.Save(connection, null, true);
            // The UPDATE sets the key column too, and selects the row through the @RecordID
            // parameter rather than a literal.
            Assert.Equal("UPDATE Widgets\r\nSET WidgetGuid = '" + widget.RecordID + "', Name = 'Ann'\r\nWHERE WidgetGuid = @RecordID", connection.Executed[1]);

            widget.IsDeleted = true;
            widget.Save(connection, null, true);
            Assert.Equal("DELETE FROM Widgets WHERE WidgetGuid = @RecordID", connection.Executed[2]);
            // After the DELETE, the object no longer counts as stored.
            Assert.False(widget.InDatabase);
        }

        [Fact]
        public void FetchAndGetListReadRows()
        {
            Guid first = Guid.NewGuid();
            RecordingConnection connection = new RecordingConnection();
            connection.Results = new[] { Widgets(new object[] { first, "A" }, new object[] { Guid.NewGuid(), DBNull.Value }) };

            Widget widget = new Widget();
            Assert.True(widget.Fetch(connection, null, first, "SELECT * FROM Widgets"));
            // Fetch keeps the given SELECT and appends a WHERE on the table-qualified key column.
            Assert.Equal("SELECT * FROM Widgets\r\nWHERE Widgets.WidgetGuid = @RecordID", connection.Executed[0]);
            Assert.Equal(first, widget.RecordID);
            Assert.Equal("A", widget.Name);
            Assert.True(widget.InDatabase);

            List<Widget> typed = DbObject.GetList<Widget>(connection, null, "SELECT * FROM Widgets");
            List<object> untyped = DbObject.GetList<Widget>(connection, null, "SELECT * FROM Widgets");
            // A DBNull name is read as an empty string.
            Assert.Equal("", typed[1].Name);
            Assert.Equal(2, untyped.Count);

            connection.Results = new[] { Widgets() };
            // With an empty result set, Fetch returns false.
            Assert.False(new Widget().Fetch(connection, "SELECT * FROM Widgets"));
        }

        [Fact]
        public void SqlUtilsReadersGiveValuesAndDefaults()
        {
            Guid guid = Guid.NewGuid();
            DataTable table = new DataTable();
            foreach (var column in new[] { ("I", typeof(int)), ("L", typeof(long)), ("S", typeof(string)), ("G", typeof(Guid)),
                ("GS", typeof(string)), ("D", typeof(DateTime)), ("B", typeof(bool)), ("Y", typeof(byte)), ("M", typeof(decimal)), ("F", typeof(double)) })
                table.Columns.Add(column.Item1, column.Item2);
            table.Rows.Add(7, 8L, "x", guid, guid.ToString(), new DateTime(2024, 2, 3), true, (byte)2, 1.5m, 2.5);
            table.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
            using (DbDataReader reader = table.CreateDataReader())
            {
                reader.Read();
                Assert.Equal(7, SQLUtils.ReadInt(reader, "I"));
                Assert.Equal(8L, SQLUtils.ReadInt64(reader, "L"));
                Assert.Equal("x", reader.ReadString("S", "default"));
                Assert.Equal(guid, SQLUtils.ReadGuid(reader, "G"));
                // ReadGuid also parses a Guid stored as text.
                Assert.Equal(guid, SQLUtils.ReadGuid(reader, "GS"));
                Assert.Equal(new DateTime(2024, 2, 3), SQLUtils.ReadDateTime(reader, "D"));
                // ReadLogicalInt treats both a true bool and a nonzero byte (2) as true.
                Assert.True(SQLUtils.ReadLogicalInt(reader, "B") && SQLUtils.ReadLogicalInt(reader, "Y"));
                Assert.Equal(1.5m, SQLUtils.ReadDecimal(reader, "M"));
                Assert.Equal(2.5, SQLUtils.ReadDouble(reader, "F"));

                reader.Read();
                Assert.True(SQLUtils.IsDBNull(reader, "I"));
                Assert.Equal(0, SQLUtils.ReadInt(reader, "I"));
                // The third argument replaces the default of 0 that is returned for NULL.
                Assert.Equal(-1, SQLUtils.ReadInt(reader, "I", -1));
                Assert.Null(SQLUtils.ReadNullableInt(reader, "I"));
                Assert.Equal("", SQLUtils.ReadString(reader, "S"));
                // The extension form returns its given default for NULL, whereas
                // SQLUtils.ReadString gives an empty string.
                Assert.Equal("default", reader.ReadString("S", "default"));
                Assert.Equal(Guid.Empty, SQLUtils.ReadGuid(reader, "G"));
                Assert.Equal(DateTime.MinValue, SQLUtils.ReadDateTime(reader, "D"));
                Assert.False(SQLUtils.ReadLogicalInt(reader, "B"));
                // A NULL blob is read as an empty array, not null.
                Assert.Equal(0, SQLUtils.ReadBlob(reader, "S").Length);
            }
        }

        [Fact]
        public void FieldValuesListWritesNullsAndLiterals()
        {
            FieldValuesList values = new FieldValuesList();
            values.AddFieldValue("G", Guid.Empty);
            values.AddFieldValue("D", DateTime.MinValue);
            values.AddFieldValue("T", new DateTime(2024, 5, 6, 13, 4, 5));
            values.AddInt32N("N", 0);
            values.AddFieldValue("B", true);
            values.AddFieldValue("M", 1.5m);
            values.AddFieldValue("S", (string)null);
            values.AddFieldValue("I", (int?)null);
            // The Guid, the minimum date and the zero given to AddInt32N are all written as NULL,
            // like the real nulls. true becomes 1, decimals use a dot, and dates use yyyyMMdd
            // HH:mm:ss.fff.
            Assert.Equal("INSERT INTO X(G, D, T, N, B, M, S, I)\r\nVALUES (NULL, NULL, '20240506 13:04:05.000', NULL, 1, 1.5, NULL, NULL)", values.GetInsertSql("X"));
            Assert.Equal("UPDATE X\r\nSET G = NULL, D = NULL, T = '20240506 13:04:05.000', N = NULL, B = 1, M = 1.5, S = NULL, I = NULL\r\nWHERE K = 1", values.GetUpdateSql("X", "K = 1"));
        }

        [Fact]
        public void DateLiteralsKeepTheGregorianYearUnderAThaiCulture()
        {
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The th-TH culture uses the Thai Buddhist calendar by default, so formatting that
            // follows the culture would show 2024 as 2567.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            try
            {
                FieldValuesList values = new FieldValuesList();
                values.AddFieldValue("T", new DateTime(2024, 5, 6, 13, 4, 5));
                Assert.Equal("INSERT INTO X(T)\r\nVALUES ('20240506 13:04:05.000')", values.GetInsertSql("X"));
                Assert.Equal("'20240506'", global::Renronia.Toolkit.DateToSQL(new DateTime(2024, 5, 6)));
                Assert.Equal("'20240506 13:04:05.000'", global::Renronia.Toolkit.DateTimeToSQL(new DateTime(2024, 5, 6, 13, 4, 5)));
            }
            finally
            {
                // The culture is restored in finally so other tests on this thread are not
                // affected.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void QuotedTokensAreSplitWithoutEmptyOnes()
        {
            string s = "\"Ann Lee\",Bob,\"C, D\"";
            // Each call takes one token off the front of s through ref. Quotes are stripped, and a
            // comma inside quotes stays part of the token.
            Assert.Equal("Ann Lee", global::Renronia.Toolkit.GetNextQuotedToken(ref s, ","));
            Assert.Equal("Bob", global::Renronia.Toolkit.GetNextQuotedToken(ref s, ","));
            Assert.Equal("C, D", global::Renronia.Toolkit.GetNextQuotedToken(ref s, ","));
            // Once the last token is taken, s is left empty.
            Assert.Equal("", s);
        }

        [Fact]
        public void ConnectSQLServerThrowsWhenTheServerCannotBeReached()
        {
            // The failure is logged to this folder before it is rethrown.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + "Alravik\\VisualCasino8\\logs");
            // Nothing answers on port 1 of the loopback address, and a one-second Connection
            // Timeout follows the database name, so the attempt fails quickly.
            Assert.ThrowsAny<SqlException>(() => ADOHelper.ConnectSQLServer("sa", "pw", "127.0.0.1,1", "VisualCasino;Connection Timeout=1"));
        }

        [Fact]
        public void LockStringsAreTaggedAndFailedLocksReportTheError()
        {
            string tagged = SqlLocker.GetTaggedLockString("CID Updater");
            Assert.Equal(tagged, SqlLocker.GetTaggedLockString("CID Updater"));
            // A tagged string is a 4-character prefix followed by the name. The same name always
            // gives the same prefix in these checks, while "Other" gets a different one.
            Assert.Equal(4 + "CID Updater".Length, tagged.Length);
            Assert.EndsWith("CID Updater", tagged);
            Assert.NotEqual(tagged.Substring(0, 4), SqlLocker.GetTaggedLockString("Other").Substring(0, 4));

            // A connection that is not SQL Server's cannot run sp_getapplock.
            LockResult result = LockResult.Granted;
            string message = null;
            // Lock reports failure through its return value and the two ref arguments, rather than
            // by throwing.
            Assert.False(new Widget().Lock(new RecordingConnection(), ref result, ref message));
            Assert.Equal(LockResult.OtherError, result);
            // The message is the standard text for the result code, as given by GetLockMessage.
            Assert.Equal(SqlLocker.GetLockMessage(LockResult.OtherError), message);
        }
    }
}
