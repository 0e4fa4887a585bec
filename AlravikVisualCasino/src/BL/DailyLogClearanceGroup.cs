using Renronia.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Resources;


namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Link row between a daily log entry and a clearance group. The constructor names the table
    /// and key column that the base class reads and writes through RecordID.
    /// </summary>
    public class DailyLogClearanceGroup : DbObject, IClearanceGroup
    {
        private Guid dailyLogGUID;
        private Guid clearanceGroupGUID;
        private string clearanceGroupName;

        #region Properties
        /// <summary>
        /// Gets or sets the DailyLogClearanceGroupGUID.
        /// </summary>
        public Guid DailyLogClearanceGroupGUID
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        /// <summary>
        /// Gets or sets DailyLogGUID.
        /// </summary>
        public Guid DailyLogGUID
        {
            get { return dailyLogGUID; }
            set { dailyLogGUID = value; }
        }

        /// <summary>
        /// Gets the Parent Unique ID.
        /// </summary>
        public Guid ParentGuid
        {
            // ParentGuid and DailyLogGUID share one field, so setting either one changes both.
            get { return this.dailyLogGUID; }
            set { this.dailyLogGUID = value; }
        }

        /// <summary>
        /// Gets or sets ClearanceGroupGUID.
        /// </summary>
        public Guid ClearanceGroupGUID
        {
            get { return clearanceGroupGUID; }
            set { clearanceGroupGUID = value; }
        }

        /// <summary>
        /// Gets or sets ClearanceGroupName.
        /// </summary>
        public string ClearanceGroupName
        {
            get { return clearanceGroupName; }
            set { clearanceGroupName = value; }
        }
        #endregion // Properties

        #region Constructor
        public DailyLogClearanceGroup() : base()
        {
            TableName = "DailyLogClearanceGroups";
            RecordIDFieldName = "DailyLogClearanceGroupGUID";
        }
        #endregion

        #region Data Access
        #region SetPropertiesWithReader

        /// <summary>
        /// Sets the objects properties from a DbDataReader.
        /// </summary>
        /// <param name="reader">DbDataReader to read the properties from.</param>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            DailyLogGUID = SQLUtils.ReadGuid(reader, "DailyLogGUID");
            ClearanceGroupGUID = SQLUtils.ReadGuid(reader, "ClearanceGroupGUID");
            // The reader must carry a ClearanceGroupName column. Readers over the base table alone
            // would lack it.
            ClearanceGroupName = SQLUtils.ReadString(reader, "ClearanceGroupName");
        }
        #endregion // SetPropertiesWithReader

        #region Clear
        /// <summary>
        /// Resets all the properties to their defaults.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            DailyLogGUID = Guid.Empty;
            ClearanceGroupGUID = Guid.Empty;
            // Clear sets the name to an empty string rather than null, matching what the property
            // holds after a reset.
            ClearanceGroupName = "";
        }
        #endregion // Clear

        #region FetchChildren

        /// <exclude/>
        public override void FetchChildren(DbConnection con, DbTransaction tx)
        {
            base.FetchChildren(con, tx);
        }
        #endregion // FetchChildren

        #region GetPropertiesSelectFrom

        /// <summary>
        /// Gets the select statement including columns these need to be passed to SetPropertiesWithReader
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            // The newline between the parts keeps the SELECT and FROM clauses apart once they are
            // joined.
            return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
        }

        public static string GetPropertiesSelect(int? maxResults)
        {
            string sql;
            if (maxResults.HasValue)
            {
                // For example, maxResults = 50 gives "SELECT TOP 50 DailyLogClearanceGroups.*". A
                // null value returns all rows.
                sql = "SELECT TOP " + maxResults.Value.ToString();
            }
            else
            {
                sql = "SELECT";
            }
            sql += " DailyLogClearanceGroups.*\n";
            return sql;
        }

        public static string GetPropertiesFrom()
        {
            // The alias lets the "DailyLogClearanceGroups.*" select list resolve against the
            // search source, which must supply every column that SetPropertiesWithReader reads,
            // ClearanceGroupName included.
            return "FROM SearchDailyLogClearanceGroups AS DailyLogClearanceGroups\n";
        }
        #endregion // GetPropertiesSelectFrom

        #region CommitChildren

        /// <exclude/>
        public override void CommitChildren()
        {
            base.CommitChildren();
        }
        #endregion // CommitChildren

        #region SP methods

        #region CanDelete

        /// <summary>
        /// Checks if a DailyLogClearanceGroup can be deleted.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="DailyLogClearanceGroupGUID">DailyLogClearanceGroupGUID.</param>
        /// <param name="noDeleteReason">Outputs a string explaining why the row cannot be deleted</param>
        public static bool CanDelete(DbConnection connection, Guid DailyLogClearanceGroupGUID, out string noDeleteReason)
        {
            // The GUID is quoted straight into the statement text rather than passed as a
            // parameter.
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, "EXECUTE dbo.CanDeleteDailyLogClearanceGroup " +
                @"@DailyLogClearanceGroupGUID = " + Renronia.Toolkit.GuidToQuotedStr(DailyLogClearanceGroupGUID)))
            {
                // The procedure is expected to return a row, and only the first row is read. No
                // row at all is treated as an error, not as "cannot delete".
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    // The reason is read even when deletion is allowed, so callers should check
                    // the return value before showing it.
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else
                    throw new Exception("No rows returned from CanDeleteDailyLogClearanceGroup stored procedure");
            }
        }
        #endregion

        #region FetchDailyLogClearanceGroupList

        /// <summary>
        /// Fetches a list of DailyLogClearanceGroup objects.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="tx">The DbTransaction, if any.</param>
        /// <param name="DailyLogGUID">DailyLogGUID.</param>
        public static List<DailyLogClearanceGroup> FetchDailyLogClearanceGroupList(DbConnection connection, DbTransaction tx, Guid DailyLogGUID)
        {
            // The list comes back empty, never null, when the log entry has no groups.
            List<DailyLogClearanceGroup> DailyLogClearanceGroupList = new List<DailyLogClearanceGroup>();
            using (DbCommand cmd = connection.CreateCommand())
            {
                // tx may be null. When it is set, the read runs inside the caller's transaction
                // and sees rows it has not yet committed.
                cmd.Transaction = tx;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "FetchDailyLogClearanceGroups";
                SQLUtils.AddParameter(cmd, "@DailyLogGUID", DailyLogGUID);

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A new object is built for each row, so the list entries never share
                        // state.
                        DailyLogClearanceGroup DailyLogClearanceGroup = new DailyLogClearanceGroup();
                        DailyLogClearanceGroup.SetPropertiesWithReader(reader);
                        DailyLogClearanceGroupList.Add(DailyLogClearanceGroup);
                    }
                }
            }
            return DailyLogClearanceGroupList;
        }

        #endregion // FetchDailyLogClearanceGroupList
        #endregion // SP methods

        #region Update methods

        #region AddFieldValues
        /// <summary>
        /// Adds fields and values to FieldValuesList.
        /// </summary>
        /// <param name="values">The FieldValuesList object.</param>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            // Only the two foreign keys are written. ClearanceGroupName comes back on reads but is
            // never saved, so changing it on this object has no effect in the database.
            values.AddFieldValue("DailyLogGUID", DailyLogGUID);
            values.AddFieldValue("ClearanceGroupGUID", ClearanceGroupGUID);
        }
        #endregion // AddFieldValues

        #region BeforeSave
        /// <summary>
        /// Called before the object is committed to the database.
        /// Derived classes can override this method to implement default
        /// property settings etc.
        /// </summary>
        /// <param name="con">The connection.</param>
        /// <param name="tx">The DbTransaction, if any.</param>
        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {
        }
        #endregion // BeforeSave

        #region SaveChildren
        /// <exclude/>
        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.SaveChildren(con, tx, commitChanges);
        }
        #endregion // SaveChildren

        #region DeleteChildren
        /// <exclude/>
        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.DeleteChildren(con, tx, commitChanges);
        }
        #endregion // DeleteChildren

        #endregion // Update methods

        #endregion // Data Access
    }
}
