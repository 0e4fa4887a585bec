/*
 * Lets data code run against no server: commands made from this connection add their text to
 * Executed, and readers are served from the Results tables. State always reports Open, and Open,
 * Close and ChangeDatabase do nothing, so the code under test can open and close freely.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Alravik.Tests.Renronia
{
    /// <summary>
    /// A connection with no database: it records each command text run on it and answers
    /// readers from the tables it is given.
    /// </summary>
    internal class RecordingConnection : DbConnection
    {
        /// <summary>
        /// ExecuteNonQuery, ExecuteScalar and reader calls each append their CommandText here, in
        /// call order.
        /// </summary>
        public readonly List<string> Executed = new List<string>();
        /// <summary>
        /// Tables handed to every reader from this connection; set it before running a query.
        /// </summary>
        public DataTable[] Results = new DataTable[0];

        public override string ConnectionString { get; set; } = "";
        public override string Database => "Test";
        public override string DataSource => "127.0.0.1";
        public override string ServerVersion => "0";
        public override ConnectionState State => ConnectionState.Open;
        public override void ChangeDatabase(string databaseName) { }
        public override void Close() { }
        public override void Open() { }
        /// <summary>
        /// BeginTransaction gives a null transaction.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => null;
        /// <summary>
        /// Each command keeps a back reference so its execute calls can log to this connection.
        /// </summary>
        protected override DbCommand CreateDbCommand() => new RecordingCommand { Owner = this };

        private class RecordingCommand : DbCommand
        {
            public RecordingConnection Owner;
            /// <summary>
            /// A SqlCommand is held only for its parameter collection, so parameters added here are
            /// SqlParameter objects.
            /// </summary>
            private readonly SqlCommand parameters = new SqlCommand();

            public override string CommandText { get; set; }
            public override int CommandTimeout { get; set; }
            public override CommandType CommandType { get; set; }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get; set; }
            /// <summary>
            /// Assigning a connection of another type fails on the cast.
            /// </summary>
            protected override DbConnection DbConnection { get => Owner; set => Owner = (RecordingConnection)value; }
            protected override DbParameterCollection DbParameterCollection => parameters.Parameters;
            protected override DbTransaction DbTransaction { get; set; }
            public override void Cancel() { }
            public override void Prepare() { }
            protected override DbParameter CreateDbParameter() => new SqlParameter();

            public override int ExecuteNonQuery()
            {
                Owner.Executed.Add(CommandText);
                // Reports one affected row and runs nothing.
                return 1;
            }

            public override object ExecuteScalar()
            {
                Owner.Executed.Add(CommandText);
                return null;
            }

            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
            {
                Owner.Executed.Add(CommandText);
                // Each call builds a new reader over the same Results, so repeated queries see the
                // same rows from the start.
                return new DataTableReader(Owner.Results);
            }
        }
    }
}
