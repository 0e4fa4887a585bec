using System.Data.Common;

namespace Renronia.Data
{
    /// <summary>
    /// Handles the output of the sp_spaceused stored procedure.
    /// </summary>
    public class DatabaseSpaceUsed
    {
        #region Private Members

        private string databaseName; // maps to "database_name" type nvarchar(128)
        private float databaseSize; // maps to "database_size" type nvarchar(18) - measured in KB
        private float unallocatedSpace; // maps to "unallocated space" type nvarchar(18) - measured in KB
        private float reserved; // maps to "reserved" type nvarchar(18) - measured in KB
        private float data; // maps to "data" type nvarchar(18) - measured in KB
        private float indexSize; // maps to "index_size" type nvarchar(18) - measured in KB
        private float unused; // maps to "unused" type nvarchar(18) - measured in KB

        #endregion Private Members

        #region Public Properties

        public string DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }
        public float DatabaseSize
        {
            get { return databaseSize; }
            set { databaseSize = value; }
        }
        public float UnallocatedSpace
        {
            get { return unallocatedSpace; }
            set { unallocatedSpace = value; }
        }
        public float Reserved
        {
            get { return reserved; }
            set { reserved = value; }
        }
        public float Data
        {
            get { return data; }
            set { data = value; }
        }
        public float IndexSize
        {
            get { return indexSize; }
            set { indexSize = value; }
        }
        public float Unused
        {
            get { return unused; }
            set { unused = value; }
        }

        #endregion Public Properties

        /// <summary>
        /// Gets the information about the current database in use on a given connection
        /// </summary>
        /// <param name="command">command owns its connection and transaction</param>
        /// <returns></returns>
        public static DatabaseSpaceUsed GetDatabaseSpaceUsed(DbCommand command)
        {
            // With no arguments sp_spaceused reports the current database and returns two result
            // sets: database totals first, then reserved, data, index_size and unused.
            // SetPropertiesWithReader depends on that order.
            command.CommandText = "EXEC sp_spaceused";
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    return null;

                DatabaseSpaceUsed databaseSpaceUsed = new DatabaseSpaceUsed();
                // Leaves the reader on the second result set; disposing it then discards anything
                // left.
                databaseSpaceUsed.SetPropertiesWithReader(reader);

                return databaseSpaceUsed;
            }
        }

        /// <summary>
        /// Sets the properties of this object with the current row of the supplied reader.
        /// </summary>
        public void SetPropertiesWithReader(DbDataReader reader)
        {
            databaseName = SQLUtils.ReadString(reader, "database_name");
            // sp_spaceused returns sizes as text with a unit, such as "2.50 MB"; ToKB turns that
            // text into the kilobyte float these fields hold.
            databaseSize = TableSpaceUsed.ToKB(SQLUtils.ReadString(reader, "database_size"));
            unallocatedSpace = TableSpaceUsed.ToKB(SQLUtils.ReadString(reader, "unallocated space"));

            // The reader must be on the first result set's row when this is called. Moving to the
            // next result set discards the first, so its columns must be read before this.
            reader.NextResult();
            reader.Read();
            reserved = TableSpaceUsed.ToKB(SQLUtils.ReadString(reader, "reserved"));
            data = TableSpaceUsed.ToKB(SQLUtils.ReadString(reader, "data"));
            indexSize = TableSpaceUsed.ToKB(SQLUtils.ReadString(reader, "index_size"));
            unused = TableSpaceUsed.ToKB(SQLUtils.ReadString(reader, "unused"));
        }
    }

}
