/*
 * Models rows of the CidWebUpdates table, where a Catalog row can have child rows that point back
 * to it through CatalogWebUpdateGuid. Persistence goes through the DbObject base: Clear sets
 * defaults, AddFieldValues lists the columns to write, and SetPropertiesWithReader loads a row.
 * The large MhtData text is handled apart from the other fields. ObtainMhtData decides whether it
 * is read and written, list queries leave the column out, and FetchMhtData loads it later for a
 * single record. CleanCidWebUpdates deletes old Catalog and Error rows together with their
 * children, bounded by a row count and a run time, and LastUpdate finds the newest Catalog row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using Renronia.Data;
using GalnoBex.Logging;
using GalnoBex.Data;
using Microsoft.Extensions.Logging;

namespace Alravik.VisualCasino.BL
{
    public class CidWebUpdate : DbObject
    {
        #region Properties

        private String personCreatedByCustomerCode;
        private Int32 personCreatedByCustomerId;
        private Int32 personId;
        private String personName;
        private String description;
        private DateTime downloadDate;
        private DateTime updateDate;
        private DateTime lastModified;
        private DateTime creationDate;
        private CidUpdateStatus status;
        private Boolean obtainMhtData;

        /// <summary>
        /// Only NotDownloaded gets a spaced display label; every other status shows its enum name
        /// unchanged.
        /// </summary>
        public static String ToString(CidUpdateStatus cidUpdateStatus)
        {
            if (cidUpdateStatus == CidUpdateStatus.NotDownloaded)
            {
                return "Not Downloaded";
            }
            else
            {
                return cidUpdateStatus.ToString();
            }
        }

        public Guid CidWebUpdateGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public String PersonCreatedByCustomerCode
        {
            get { return personCreatedByCustomerCode; }
            set { personCreatedByCustomerCode = value; }
        }

        public Int32 PersonCreatedByCustomerId
        {
            get { return personCreatedByCustomerId; }
            set { personCreatedByCustomerId = value; }
        }

        public Int32 PersonId
        {
            get { return personId; }
            set { personId = value; }
        }

        public String PersonName
        {
            get { return personName; }
            set { personName = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        public DateTime DownloadDate
        {
            get { return downloadDate; }
            set { downloadDate = value; }
        }

        public DateTime UpdateDate
        {
            get { return updateDate; }
            set { updateDate = value; }
        }

        public DateTime LastModified
        {
            get { return lastModified; }
            set { lastModified = value; }
        }

        public DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }

        public CidUpdateStatus Status
        {
            get { return status; }
            set { status = value; }
        }

        public Boolean ObtainMhtData
        {
            get { return obtainMhtData; }
            set { obtainMhtData = value; }
        }


        /// <summary>
        /// Kept in a StringBuilder and replaced, not appended to, by the load and fetch methods.
        /// </summary>
        private StringBuilder mhtData = new StringBuilder("");
        public StringBuilder MhtData
        {
            get { return mhtData; }
            set { mhtData = value; }
        }

        /// <summary>
        /// Empty for rows with no parent; the cleanup child delete and the ChildCount subquery both
        /// match on this column.
        /// </summary>
        private Guid catalogWebUpdateGuid;

        public Guid CatalogWebUpdateGuid
        {
            get { return catalogWebUpdateGuid; }
            set { catalogWebUpdateGuid = value; }
        }
        /// <summary>
        /// Computed by a subquery when loading and not listed in AddFieldValues, so it is never
        /// written back.
        /// </summary>
        private Int32 childCount;

        public Int32 ChildCount
        {
            get { return childCount; }
            set { childCount = value; }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CidWebUpdate"/> class.
        /// </summary>
        public CidWebUpdate()
        {
            // The new object is marked modified and not yet stored, and gets its table and key
            // column names for the base class.
            Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "CidWebUpdates";
            recordIDFieldName = "CidWebUpdateGuid";
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Clears the fields.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            personCreatedByCustomerCode = "CID";
            personCreatedByCustomerId = 1;
            personId = -1;
            personName = "";
            description = "";
            downloadDate = DateTime.MinValue;
            updateDate = DateTime.MinValue;
            lastModified = DateTime.MinValue;
            // Set to the local time on every Clear; AddFieldValues here does not list
            // CreationDate.
            creationDate = DateTime.Now;
            // New records start as Catalog with ObtainMhtData true, so by default the MHT text is
            // both read and written.
            status = CidUpdateStatus.Catalog;
            obtainMhtData = true;
            mhtData = new StringBuilder("");
            catalogWebUpdateGuid = Guid.Empty;
            childCount = 0;
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("PersonCreatedByCustomerCode", personCreatedByCustomerCode);
            values.AddFieldValue("PersonCreatedByCustomerId", personCreatedByCustomerId);
            values.AddFieldValue("PersonId", personId);
            values.AddFieldValue("PersonName", personName);
            values.AddFieldValue("Description", description);
            values.AddFieldValue("DownloadDate", downloadDate);
            values.AddFieldValue("UpdateDate", updateDate);
            values.AddFieldValue("LastModified", lastModified);
            values.AddFieldValue("Status", status.ToString());
            // Saving an Applied update replaces the MHT with empty text and forces ObtainMhtData
            // on, so the stored MhtData is blanked even for an object loaded without it. This
            // changes the object itself as a side effect of building the values.
            if (status == CidUpdateStatus.Applied)
            {
                obtainMhtData = true;
                mhtData = new StringBuilder("");
            }
            // When false, no MhtData value is added, so saving an object read by GetList does not
            // send the empty text it holds.
            if (obtainMhtData)
            {
                values.AddFieldValue("MhtData", mhtData.ToString());
            }
            values.AddFieldValue("CatalogWebUpdateGuid", catalogWebUpdateGuid);
        }

        #region CleanCidWebUpdates

        public static int CleanCidWebUpdates(IDbConnectionFactory factory)
        {
            // Runs without a transaction on a connection from the factory, which is returned in
            // the finally block.
            DbConnection connection = factory.CreateConnection();
            try
            {
                return CleanCidWebUpdates(connection, null);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        public static int CleanCidWebUpdates(DbConnection connection, DbTransaction trans)
        {
            // Defaults: keep 30 days of rows and stop after about one minute.
            return CleanCidWebUpdates(connection, trans, 30, new TimeSpan(0, 1, 0));
        }

        public static int CleanCidWebUpdates(DbConnection connection, DbTransaction trans, int daysToKeep, TimeSpan maxRunTime)
        {
            int cleaned = 0;
            // Start time for the maxRunTime check after each parent delete.
            DateTime start = DateTime.Now;
            try
            {
                List<Guid> cidWebUpdateGuids = new List<Guid>();
                using (DbCommand getCommand = connection.CreateCommand())
                {
                    getCommand.Transaction = trans;
                    // Picks at most 1000 Catalog or Error rows per call; with daysToKeep 30 the
                    // cutoff is now minus 30 days, and rows created at or before it qualify. Their
                    // children are removed whatever their own status or age.
                    getCommand.CommandText =
                    @"SELECT Top 1000 CidWebUpdates.CidWebUpdateGuid
    FROM CidWebUpdates
    WHERE CidWebUpdates.CreationDate <= @CreationDate
    AND CidWebUpdates.Status IN ('Catalog', 'Error')";
                    ConnectionUtils.AddParameter(getCommand, "CreationDate", DateTime.Now.AddDays(daysToKeep * -1));
                    using (DbDataReader reader = getCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            cidWebUpdateGuids.Add(ReaderUtils.ReadGuid(reader, "CidWebUpdateGuid"));
                        }
                    }
                }
                // Children are deleted before their parent on the same connection and transaction.
                foreach (Guid cidWebUpdateGuid in cidWebUpdateGuids)
                {
                    using (DbCommand deleteChildCommand = connection.CreateCommand())
                    {
                        deleteChildCommand.Transaction = trans;
                        deleteChildCommand.CommandText = @"DELETE CidWebUpdates
        WHERE CidWebUpdates.CatalogWebUpdateGuid = @CatalogWebUpdateGuid";
                        ConnectionUtils.AddParameter(deleteChildCommand, "CatalogWebUpdateGuid", cidWebUpdateGuid);
                        deleteChildCommand.ExecuteNonQuery();
                    }
                    using (DbCommand deleteCommand = connection.CreateCommand())
                    {
                        deleteCommand.Transaction = trans;
                        deleteCommand.CommandText = @"DELETE CidWebUpdates
        WHERE CidWebUpdates.CidWebUpdateGuid = @CidWebUpdateGuid";
                        ConnectionUtils.AddParameter(deleteCommand, "CidWebUpdateGuid", cidWebUpdateGuid);
                        deleteCommand.ExecuteNonQuery();
                    }
                    cleaned++;
                    // Time is checked only after a whole parent is done, so a call can run past
                    // maxRunTime by one parent's deletes. The returned count covers parents only,
                    // not children.
                    if (DateTime.Now.Subtract(start) > maxRunTime)
                    {
                        ApplicationLogs.AddLog("CidWebUpdate:CleanCidWebUpdates", "Cleaned " + cleaned.ToString() + " but time ran out: " + maxRunTime.TotalSeconds.ToString(), LogLevel.Debug);
                        return cleaned;
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("CidWebUpdate:CleanCidWebUpdates Error", ex.Message + ": " + ex.StackTrace, LogLevel.Debug);
            }
            ApplicationLogs.AddLog("CidWebUpdate:CleanCidWebUpdates", "Cleaned " + cleaned.ToString(), LogLevel.Debug);
            return cleaned;
        }

        /// <summary>
        /// Removes every row for the given person key pair; both values are integers written into
        /// the SQL as text.
        /// </summary>
        public static void DeleteById(DbConnection connection, DbTransaction trans, Int32 PersonCreatedByCustomerId, Int32 PersonId)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText =
                    @"DELETE CidWebUpdates
WHERE CidWebUpdates.PersonCreatedByCustomerID = " + PersonCreatedByCustomerId.ToString() + @"
AND CidWebUpdates.PersonID = " + PersonId.ToString();
                command.ExecuteNonQuery();
            }
        }

        #endregion CleanCidWebUpdates

        /// <summary>
        /// ChildCount counts the rows whose CatalogWebUpdateGuid points at each row. The LEFT JOIN
        /// keeps rows that have no matching person.
        /// </summary>
        public static string GetPropertiesSelectFrom(Boolean obtianMht)
        {
            string command = @"SELECT 
    (SELECT COUNT(*) AS Counter 
    FROM CidWebUpdates ChildCidWebUpdates
    WHERE ChildCidWebUpdates.CatalogWebUpdateGuid = CidWebUpdates.CidWebUpdateGuid) AS ChildCount,
CidWebUpdates.CidWebUpdateGuid, CidWebUpdates.PersonCreatedByCustomerCode, 
CidWebUpdates.PersonCreatedByCustomerId, CidWebUpdates.PersonId, 
CidWebUpdates.PersonName, CidWebUpdates.Description,
CidWebUpdates.DownloadDate, CidWebUpdates.UpdateDate, 
CidWebUpdates.LastModified, CidWebUpdates.Status, CidWebUpdates.MhtData, 
CidWebUpdates.CreationDate, CidWebUpdates.CatalogWebUpdateGuid
FROM CidWebUpdates
LEFT JOIN Persons
ON Persons.CreatedByCustomerID = cidWebUpdates.PersonCreatedByCustomerID
AND Persons.PersonID = cidWebUpdates.PersonID
";
            // Removes the column by exact text match, so this only works while the select list
            // contains "CidWebUpdates.MhtData," exactly as written above.
            if (!obtianMht)
            {
                command = command.Replace("CidWebUpdates.MhtData,", "");
            }
            return command;

        }

        /// <summary>
        /// Sets the properties with reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            personCreatedByCustomerCode = SQLUtils.ReadString(reader, "PersonCreatedByCustomerCode");
            personCreatedByCustomerId = SQLUtils.ReadInt(reader, "PersonCreatedByCustomerId");
            personId = SQLUtils.ReadInt(reader, "PersonId");
            personName = SQLUtils.ReadString(reader, "PersonName");
            description = SQLUtils.ReadString(reader, "Description");
            downloadDate = SQLUtils.ReadDateTime(reader, "DownloadDate");
            updateDate = SQLUtils.ReadDateTime(reader, "UpdateDate");
            lastModified = SQLUtils.ReadDateTime(reader, "LastModified");
            creationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
            // Enum.Parse throws if the stored Status is missing or is not a CidUpdateStatus name.
            status = (CidUpdateStatus)Enum.Parse(typeof(CidUpdateStatus), SQLUtils.ReadString(reader, "Status"));
            // ObtainMhtData must be set before this call: it is true after construction, so
            // GetList turns it off first because its query has no MhtData column.
            if (obtainMhtData)
            {
                mhtData = new StringBuilder(SQLUtils.ReadString(reader, "MhtData"));
            }
            else
            {
                mhtData = new StringBuilder("");
            }
            catalogWebUpdateGuid = SQLUtils.ReadGuid(reader, "CatalogWebUpdateGuid");
            // ChildCount exists only in queries built by GetPropertiesSelectFrom; a failure
            // reading it gives 0 instead of stopping the load.
            try
            {
                childCount = SQLUtils.ReadInt(reader, "ChildCount");
            }
            catch
            {
                childCount = 0;
            }
        }

        /// <summary>
        /// Turns ObtainMhtData on so a later save writes the fetched text back. The Guid is written
        /// into the SQL as a quoted literal, and if no row matches, mhtData is left as it was.
        /// </summary>
        public void FetchMhtData(DbConnection connection, DbTransaction trans)
        {
            obtainMhtData = true;
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = @"SELECT MhtData FROM " + TableName + @" WHERE " + recordIDFieldName + @" = " + SQLUtils.ToQuotedString(CidWebUpdateGuid);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        mhtData = new StringBuilder(SQLUtils.ReadString(reader, "MhtData"));
                    }
                }
            }
        }

        /// <summary>
        /// The where argument must be a complete clause including WHERE, or empty. A maxRows of 0
        /// or less means no limit, and results are sorted newest first.
        /// </summary>
        public static List<CidWebUpdate> GetList(DbConnection connection, DbTransaction trans, Int32 maxRows, String where)
        {
            List<CidWebUpdate> ret = new List<CidWebUpdate>();
            String strMaxRows = "";
            if (maxRows > 0)
            {
                strMaxRows = "TOP " + maxRows.ToString();
            }
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = CidWebUpdate.GetPropertiesSelectFrom(false) + @" 
" + where + @"
ORDER BY CidWebUpdates.CreationDate DESC";
                // Inserts TOP n after every "SELECT " in the text. For example, maxRows 50 also
                // reaches the ChildCount subquery, which returns one row anyway, and any subquery
                // inside where.
                command.CommandText = command.CommandText.Replace("SELECT ", "SELECT " + strMaxRows + " ");
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        CidWebUpdate cwu = new CidWebUpdate();
                        // Turned off before loading because the query built above leaves out the
                        // MhtData column.
                        cwu.ObtainMhtData = false;
                        cwu.SetPropertiesWithReader(reader);
                        ret.Add(cwu);
                    }
                }
            }
            return ret;
        }
        
        #region GetList

        /// <summary>
        /// The overloads below fill in a null transaction, 0 for no row limit, or an empty where
        /// for no filter.
        /// </summary>
        public static List<CidWebUpdate> GetList(DbConnection connection, Int32 maxRows, String where)
        {
            return GetList(connection, null, maxRows, where);
        }

        public static List<CidWebUpdate> GetList(DbConnection connection, DbTransaction trans, String where)
        {
            return GetList(connection, trans, 0, where);
        }

        public static List<CidWebUpdate> GetList(DbConnection connection, String where)
        {
            return GetList(connection, null, 0, where);
        }

        public static List<CidWebUpdate> GetList(DbConnection connection, DbTransaction trans, Int32 maxRows)
        {
            return GetList(connection, trans, maxRows, "");
        }

        public static List<CidWebUpdate> GetList(DbConnection connection, Int32 maxRows)
        {
            return GetList(connection, null, maxRows, "");
        }

        #endregion GetList


        /// <summary>
        /// Returns the creation date and Guid of the newest Catalog row, or DateTime.MinValue and
        /// Guid.Empty when there is none; Top 1 means the loop reads at most one row.
        /// </summary>
        public static DateTime LastUpdate(DbConnection connection, DbTransaction trans, out Guid catalogWebUpdateGuid)
        {
            DateTime ret = DateTime.MinValue;
            catalogWebUpdateGuid = Guid.Empty;
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText =
    @"SELECT Top 1 CidWebUpdates.CreationDate AS MaxLastModified,
CidWebUpdates.CidWebUpdateGUID
FROM CidWebUpdates
WHERE Status = 'Catalog'
ORDER BY CidWebUpdates.CreationDate DESC";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ret = SQLUtils.ReadDateTime(reader, "MaxLastModified");
                        catalogWebUpdateGuid = SQLUtils.ReadGuid(reader, "CidWebUpdateGUID");
                    }
                }
            }
            return ret;
        }

        #endregion Methods
    }
}
