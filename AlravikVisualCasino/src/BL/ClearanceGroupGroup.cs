using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Renronia;
using Renronia.Data;
using GalnoBex.Data;
using UserManagement;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// A row of ClearanceGroupGroups that links a clearance group to one permission group.
    /// GroupName is read for display but is never written, since AddFieldValues saves only the two
    /// GUIDs.
    /// </summary>
    public class ClearanceGroupGroup : DbObject
    {
        #region Private Fields
        private Guid clearanceGroupGUID;
        private Guid groupGUID;
        private string groupName;       
        #endregion

        #region Public Properties
        public Guid ClearanceGroupGroupGUID
        {
            get { return this.RecordID; }
            set { this.RecordID = value; }
        }

        public Guid ClearanceGroupGUID
        {
            get { return clearanceGroupGUID; }
            set { clearanceGroupGUID = value; }
        }

        public Guid GroupGUID
        {
            get { return groupGUID; }
            set { groupGUID = value; }
        }

        public string GroupName
        {
            get { return groupName; }
            set { groupName = value; }
        }
        #endregion

        #region Constructors
        public ClearanceGroupGroup()
        {
            TableName = "ClearanceGroupGroups";
            RecordIDFieldName = "ClearanceGroupGroupGUID";
        }
        #endregion
        
        #region Overridden Functions
        /// <summary>
        /// Hydrate the object with input from ADO.Net reader.
        /// Do not fetch any members.  The TableName should be ClearanceGroupGroups and the Reader must include
        /// at least all columns from the ClearanceGroupGroups table.
        /// The Reader may also include all columns from additional tables you want to use to fill additional 
        /// non-database properties of the class. 
        /// </summary>
        /// <param name="reader"></param>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            ClearanceGroupGUID = SQLUtils.ReadGuid(reader, "ClearanceGroupGUID");
            GroupGUID = SQLUtils.ReadGuid(reader, "GroupGUID");
            // GroupName is not a column of ClearanceGroupGroups, so the reader must also carry it
            // from a join, as FetchClearanceGroupGroups rows do.
            GroupName = SQLUtils.ReadString(reader, "GroupName");
        }

        /// <summary>
        /// Only the GUIDs are reset, and GroupName keeps its last value.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            ClearanceGroupGUID = Guid.Empty;
            GroupGUID = Guid.Empty;
        }

        public override void FetchChildren(DbConnection con, DbTransaction tx)
        {
            base.FetchChildren(con, tx);
            // No Children
        }
        #endregion

        #region Child Save,Children Delete

        public override void CommitChildren()
        {
            base.CommitChildren();
        }
        #endregion

        #region Query Base SQL

        /// <summary>
        /// This function is designed to allow you to use
        /// the returned result as the FROM part of a query:
        /// for instance, if you wanted to select from an entity
        /// INNER JOINED to the ClearanceGroupGroups table, you could
        /// call GetPropertiesSelectFrom and get a result that looks 
        /// something like this:
        /// 
        /// SELECT * FROM MyEntity
        /// INNER JOIN 
        /// (SELECT * FROM ClearanceGroupGroups
        ///  INNER JOIN Groups
        ///  ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID) SearchClearanceGroupGroups
        /// ON SearchClearanceGroupGroups.GroupGUID = MyEntity.GroupGUID
        /// </summary>
        /// <returns></returns>
        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            // This gives, e.g., "SELECT TOP 5 ClearanceGroupGroups.*\nFROM
            // SearchClearanceGroupGroups AS ClearanceGroupGroups\n".
            return ClearanceGroupGroup.GetPropertiesSelect(maxResults) + "\n" +
                ClearanceGroupGroup.GetPropertiesFrom();
        }

        public static string GetPropertiesSelect(int? maxResults)
        {
            string sql;
            if (maxResults.HasValue)
            {
                sql = "SELECT TOP " + maxResults.Value.ToString();
            }
            else
            {
                sql = "SELECT";
            }
            sql += " ClearanceGroupGroups.*\n";
            return sql;
        }

        public static string GetPropertiesFrom()
        {
            // The alias lets the ClearanceGroupGroups.* from GetPropertiesSelect resolve against
            // SearchClearanceGroupGroups.
            return "FROM SearchClearanceGroupGroups AS ClearanceGroupGroups\n";
        }
        #endregion
       
        #region Static Helper Utilities

        /// <summary>
        /// The answer comes from the first row of the stored procedure. No row throws, so
        /// noDeleteReason is assigned only when a result is returned.
        /// </summary>
        public static bool CanDelete(DbConnection connection, Guid ClearanceGroupGroupGUID, out string noDeleteReason)
        {
            string clearanceGroupGroupGUIDStr = Toolkit.GuidToQuotedStr(ClearanceGroupGroupGUID);
            string sql = "EXECUTE dbo.CanDeleteClearanceGroupGroup @ClearanceGroupGroupGUID = ";
            sql += clearanceGroupGroupGUIDStr;
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, sql))
            {
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else
                {
                    throw new Exception("No rows returned from CanDeleteClearanceGroupGroup stored procedure");
                }
            }
        }

        /// <summary>
        /// This holds whatever rows the procedure returns for the GUID, and an unknown GUID gives
        /// an empty list. Each item carries GroupName from the procedure's result.
        /// </summary>
        static public List<ClearanceGroupGroup> FetchClearanceGroupGroupList(DbConnection connection, DbTransaction tx, Guid ClearanceGroupGUID)
        {
            List<ClearanceGroupGroup> clearanceGroupGroupList = new List<ClearanceGroupGroup>();
            using (DbCommand cm = connection.CreateCommand())
            {
                cm.Transaction = tx;
                cm.CommandType = CommandType.StoredProcedure;
                cm.CommandText = "FetchClearanceGroupGroups";
                SQLUtils.AddParameter(cm, "@ClearanceGroupGUID", ClearanceGroupGUID);

                using (DbDataReader reader = cm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ClearanceGroupGroup clearanceGroupGroup = new ClearanceGroupGroup();
                        clearanceGroupGroup.SetPropertiesWithReader(reader);
                        clearanceGroupGroupList.Add(clearanceGroupGroup);
                    }
                }
            }
            return clearanceGroupGroupList;
        }

        #endregion

        #region Overridden DbObject implementation

        /// <summary>
        /// Add my field / value pairs to collection
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            // ClearanceGroupGUID must already be set before saving. ClearanceGroup.SaveChildren
            // fills it when it is empty.
            values.AddFieldValue("ClearanceGroupGUID", ClearanceGroupGUID);
            values.AddFieldValue("GroupGUID", GroupGUID);
        }

        /// <summary>
        /// perform and work before the InsertRecord, UpdateRecord functions
        /// by default this function doesn't do anything
        /// but can be overridden for logic at the object type level
        /// </summary>
        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {
        }

        /// <summary>
        /// Save any modified child objects
        /// </summary>
        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.SaveChildren(con, tx, commitChanges);
            // No Savable Children
        }

        /// <summary>
        /// Delete any modified child objects
        /// </summary>
        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.DeleteChildren(con, tx, commitChanges);
            // No Deletable Children
        }

        #endregion
    }
}
