using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Web;
using Renronia;
using Renronia.Data;
using GalnoBex.Data;
using UserManagement;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// A row of ClearanceGroups keyed by RecordID. Its permission groups are ClearanceGroupGroup
    /// mappings held in ClearanceGroupGroups.
    /// </summary>
    public class ClearanceGroup : DbObject
    {
        #region Constants
        /// <summary>
        /// This is the maximum length passed with ClearanceGroupName when it is saved in
        /// AddFieldValues.
        /// </summary>
        public const int FLEN_ClearanceGroupName = 50;
        #endregion

        #region Static Fields
        /// <summary>
        /// This field gives access to VisualCasino to clearance group list
        /// Without this field set to the UserManagement domain, we would need
        /// an ugly dll cross-reference to get to this list
        /// </summary>
        public static Guid GlobalClearanceUserGuid = Guid.Empty;
        #endregion

        #region Private Fields
        private string clearanceGroupName;
        private bool isActive;
        private List<ClearanceGroupGroup> clearanceGroupGroups = new List<ClearanceGroupGroup>();
        #endregion

        #region Public Properties
        /// <summary>
        /// For a clearance group built from a system group, this GUID is the Group's own GUID. The
        /// SQL builders below tell system and non-system groups apart by that equality.
        /// </summary>
        public Guid ClearanceGroupGUID
        {
            get { return this.RecordID; }
            set { this.RecordID = value; }
        }

        public string ClearanceGroupName
        {
            get { return clearanceGroupName; }
            set { clearanceGroupName = value; }
        }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        /// <summary>
        /// Reference to the list of ClearanceGroupGroups
        /// </summary>
        public List<ClearanceGroupGroup> ClearanceGroupGroups
        {
            get { return clearanceGroupGroups; }
        }

        /// <summary>
        /// Returns a comma separated string of the group names
        /// </summary>
        public string ClearanceGroupGroupSummary
        {
            get 
            {
                string groups = "";
                foreach (ClearanceGroupGroup clearanceGroupGroup in ClearanceGroupGroups)
                {
                    // Mappings marked deleted are left out, so the result is an empty string when
                    // none remain.
                    if (!clearanceGroupGroup.IsDeleted)
                    {
                        groups = Toolkit.AddToken(groups, clearanceGroupGroup.GroupName, ", ");
                    }
                }
                return groups;
            }
        }
        #endregion

        #region Constructors
        public ClearanceGroup()
        {
            TableName = "ClearanceGroups";
            RecordIDFieldName = "ClearanceGroupGUID";
        }
        #endregion

        #region Overridden Functions
        /// <summary>
        /// Hydrate the object with input from ADO.Net reader.
        /// Do not fetch any members.  The TableName should be ClearanceGroups and the Reader must include
        /// at least all columns from the ClearanceGroups table.
        /// The Reader may also include all columns from additional tables you want to use to fill additional 
        /// non-database properties of the class. 
        /// </summary>
        /// <param name="reader"></param>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            ClearanceGroupName = SQLUtils.ReadString(reader, "ClearanceGroupName");
            IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
            ClearanceGroupGroups.Clear(); //clear the collection because fromReader only reads the top level of info
        }

        public override void Clear()
        {
            base.Clear();
            ClearanceGroupName = "";
            IsActive = true; // They should be active in most cases.
            ClearanceGroupGroups.Clear();
        }

        public override void FetchChildren(DbConnection con, DbTransaction tx)
        {
            base.FetchChildren(con, tx);
            // A group not yet in the database has no mappings to fetch, so the list is emptied
            // instead.
            if (this.InDatabase)
            {
                // This replaces the list instance, so a reference taken earlier from
                // ClearanceGroupGroups keeps the old list.
                clearanceGroupGroups = ClearanceGroupGroup.FetchClearanceGroupGroupList(con, tx, ClearanceGroupGUID);
            }
            else
            {
                ClearanceGroupGroups.Clear();
            }
        }

        /// <summary>
        /// This returns the first mapping for the group, including one marked deleted, or null when
        /// there is none.
        /// </summary>
        public ClearanceGroupGroup GetClearanceGroupGroupByGroupGUID(Guid groupGUID)
        {
            ClearanceGroupGroup clearanceGroupGroup = null;
            foreach (ClearanceGroupGroup cgg in ClearanceGroupGroups)
            {
                if (cgg.GroupGUID.Equals(groupGUID))
                {
                    clearanceGroupGroup = cgg;
                    break;
                }
            }
            return clearanceGroupGroup;
        }

        public string ToHtml()
        {
            string activeStr;

            if (IsActive == true) activeStr = "Yes"; else activeStr = "No";

            string writer = @"<html>
                <head>
                </head>
                <body>
                    <h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>Clearance Group</h1>

                    <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>General</h2>
                    <table style='font: 12pt arial;width: 100%;'>
                        <tr>
                            <td style='font-weight: bold;'>Clearance Group Name:</td>
                            <td>" + HttpUtility.HtmlEncode(ClearanceGroupName) + @"</td>
                        </tr>
                        <tr>
                            <td style='font-weight: bold;'>Active:</td>
                            <td>" + HttpUtility.HtmlEncode(activeStr) + @"</td>
                        </tr>
                    </table>

                    <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Permission Groups</h2>
                    <table style='border-collapse: collapse;font:12pt arial; width: 100%;'>
                    <tr>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;'>Permission Group Name</th>
                    </tr>";

            // Every mapping is listed here, including any marked deleted. Names are HTML-encoded.
            foreach (ClearanceGroupGroup clearanceGroupGroup in ClearanceGroupGroups)
            {
                writer += @"<tr>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;'>" + HttpUtility.HtmlEncode(clearanceGroupGroup.GroupName) + @"</td>
                            </tr>";
            }
            // End of rows
            writer += "</table>" +
            @"</body>
            </html>";
            return writer;
        }

        #endregion

        #region ClearanceGroupGroup Utilities

        // Return true if a user is part of a given groupGUID, searchDeleted causes the function to
        // ignore deleted group mappings
        public bool HasClearanceGroupGroup(Guid groupGUID, bool searchDeleted)
        {
            // With searchDeleted false, mappings marked deleted are skipped. With true, they count
            // as well.
            bool hasClearanceGroupGroup = false;
            if (ClearanceGroupGroups != null)
            {
                foreach (ClearanceGroupGroup clearanceGroupGroup in ClearanceGroupGroups)
                {
                    if ((!clearanceGroupGroup.IsDeleted) || searchDeleted)
                    {
                        if (clearanceGroupGroup.GroupGUID.Equals(groupGUID))
                        {
                            hasClearanceGroupGroup = true;
                            break;
                        }
                    }
                }
            }
            return hasClearanceGroupGroup;
        }

        #endregion

        #region Query Base SQL

        /// <summary>
        /// This function is designed to allow you to use
        /// the returned result as the FROM part of a query:
        /// for instance, if you wanted to select from an entity
        /// INNER JOINED to the ClearanceGroups table, you could
        /// call GetPropertiesSelectFrom and get a result that looks 
        /// something like this:
        /// 
        /// SELECT * FROM MyTable
        /// INNER JOIN 
        /// (SELECT * FROM ClearanceGroups
        ///  INNER JOIN ClearanceGroupGroups 
        ///  ON ClearanceGroupGroups.ClearanceGroupGUID = ClearanceGroups.ClearanceGroupGUID
        ///  INNER JOIN Groups
        ///  ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID) SearchClearanceGroups
        /// ON SearchClearanceGroups.ClearanceGroupGUID = MyTable.ClearanceGroupGUID
        /// </summary>
        /// <returns></returns>
        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            // This gives, e.g., "SELECT TOP 10 ClearanceGroups.*\nFROM ClearanceGroups\n". Callers
            // append their own WHERE and ORDER BY.
            return ClearanceGroup.GetPropertiesSelect(maxResults) + "\n" +
                ClearanceGroup.GetPropertiesFrom();
        }

        /// <summary>
        /// The RIGHT JOIN keeps every Group. A Group with no ClearanceGroups row comes back with a
        /// NULL ClearanceGroupGUID and IsActive 1. Its name gets the suffix, e.g. "Surveillance"
        /// becomes "Surveillance (System Group)".
        /// </summary>
        public static string GetPropertiesSelectFromSystemGroups()
        {
            // We fill in a default name that has (System Group) appended
            return @"SELECT 
ClearanceGroups.ClearanceGroupGUID,
ISNULL(Groups.GroupName + ' (System Group)', ClearanceGroups.ClearanceGroupName) AS ClearanceGroupName,
ISNULL(ClearanceGroups.IsActive, 1) AS IsActive,
Groups.GroupGUID
FROM ClearanceGroups
RIGHT JOIN Groups
ON Groups.GroupGUID = ClearanceGroups.ClearanceGroupGUID
";
        }

        /// <summary>
        /// The LEFT JOIN keeps every ClearanceGroups row. Groups.GroupGUID is NULL only when the
        /// clearance group does not share its GUID with a Group, and the WHERE clauses use that to
        /// pick non-system groups.
        /// </summary>
        public static string GetPropertiesSelectFromNonSystemGroups()
        {
            return @"SELECT 
ClearanceGroups.ClearanceGroupGUID,
ClearanceGroups.ClearanceGroupName,
ClearanceGroups.IsActive,
Groups.GroupGUID
FROM ClearanceGroups
LEFT JOIN Groups
ON Groups.GroupGUID = ClearanceGroups.ClearanceGroupGUID
";
        }

        public static string GetPropertiesSelect(int? maxResults)
        {
            string sql;
            if (maxResults.HasValue)
            {
                // A null maxResults means no TOP. A value of 25 gives "SELECT TOP 25
                // ClearanceGroups.*".
                sql = "SELECT TOP " + maxResults.Value.ToString();
            }
            else
            {
                sql = "SELECT";
            }
            sql += " ClearanceGroups.*\n";
            return sql;
        }

        public static string GetPropertiesFrom()
        {
            return "FROM ClearanceGroups\n";
        }

        #endregion

        #region Public Static Functions

        /// <summary>
        /// Return where clause for clearance checking
        /// this where clause can be used to filter a list
        /// of entities.
        /// For example:
        /// select * from MyEntity
        /// where 
        /// MyEntity.SomeOtherStuffInTheWhere
        /// and <CLEARANCEWHERECLAUSEHERE>
        ///
        /// The table specified in entityTable below MUST have a createdByUserGuid
        /// field
        /// </summary>
        /// <param name="entity">The name of the clearance entity, 
        /// entityGroup when talking about ClearanceGroups table 
        /// and entity when talking about EntityClearanceGroups 
        /// (e.g. entity = 'Generic' entityGroup = 'GenericGroup')</param>
        /// <param name="entityTable"> The name of the entity table (e.g. 'Certificates') </param>
        /// <returns></returns>
        public static string GetClearanceWhere(string entity, string entityTable, bool hasCreatedByUserGuid, Guid userGuid)
        {
            // An empty result means no filter. Callers that put this clause after AND must leave
            // it out when it is empty.
            if (userGuid.Equals(Guid.Empty))
            {
                // UserGuid is empty so we show everything
                return "";
            }
            else
            {
                string clearanceClause = "";
                if (hasCreatedByUserGuid)
                {
                    // The creator always sees their own records, but only for tables that have
                    // CreatedByUserGUID.
                    clearanceClause += "  (" + entityTable + ".CreatedByUserGUID = " + Toolkit.GuidToQuotedStr(userGuid)
                                    + ") OR \r\n";
                }
                // A record passes when IsPublicClearance is NULL or nonzero, or when any of its
                // clearance groups maps to a permission group the user belongs to. With entity
                // "Generic", the join is GenericClearanceGroups.GenericGUID =
                // entityTable.GenericGUID.
                clearanceClause += @" (ISNULL(" + entityTable + @".IsPublicClearance, 1) <> 0) OR
				EXISTS
				(   SELECT *
					FROM " + entity + @"ClearanceGroups
					  INNER JOIN ClearanceGroupGroups
						INNER JOIN Groups
						  INNER JOIN UserGroups
						  ON UserGroups.GroupGUID = Groups.GroupGUID
						ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID
					  ON ClearanceGroupGroups.ClearanceGroupGUID = " + entity + @"ClearanceGroups.ClearanceGroupGUID
					WHERE " + entity + @"ClearanceGroups." + entity + @"GUID = " + entityTable + @"." + entity + @"GUID
					AND UserGroups.UserGUID = " + Toolkit.GuidToQuotedStr(userGuid) + @")";
                // The outer parentheses stop these ORs from binding to an AND in the caller's
                // WHERE.
                return "(" + clearanceClause + ")";
            }
        }

        /// <summary>
        /// Return where clause for clearance checking
        /// this where clause can be used to filter a list
        /// of entities.
        /// For example:
        /// select * from MyEntity
        /// where 
        /// MyEntity.SomeOtherStuffInTheWhere
        /// and <CLEARANCEWHERECLAUSEHERE>
        ///
        /// The table specified in entityTable below MUST have a createdByUserGuid
        /// field
        /// </summary>
        /// <param name="entity">The name of the clearance entity, 
        /// entityGroup when talking about ClearanceGroups table 
        /// and entity when talking about EntityClearanceGroups 
        /// (e.g. entity = 'Generic' entityGroup = 'GenericGroup')</param>
        /// <param name="entityTable"> The name of the entity table (e.g. 'Certificates') </param>
        /// <returns></returns>
        public static string GetClearanceWhere(string entity, string entityTable, bool hasCreatedByUserGuid)
        {
            // This uses the static GlobalClearanceUserGuid. While that is Guid.Empty, the clause
            // is empty and nothing is filtered.
            return GetClearanceWhere(entity, entityTable, hasCreatedByUserGuid, GlobalClearanceUserGuid);
        }


        /// <summary>
        /// This returns true without querying when GlobalClearanceUserGuid is empty. Otherwise it
        /// is true only if a row with entityGuid exists and passes the clause, so a missing record
        /// gives false.
        /// </summary>
        public static bool HasClearance(DbConnection connection, DbTransaction trans, string entity, string entityTable,
            Guid entityGuid, bool hasCreatedByUserGuid)
        {
            bool hasClearance = true;
            // We short-circuit clearance checking if the clearance userGuid is 
            // not specified
            if (!GlobalClearanceUserGuid.Equals(Guid.Empty))
            {
                // GlobalClearanceUserGuid is non-empty here, so the clause is never empty inside
                // "AND ( )".
                string where = GetClearanceWhere(entity, entityTable, hasCreatedByUserGuid);
                string sql = @"SELECT Top 1 * FROM " + entityTable + @"
WHERE " + entityTable + "." + entity + "GUID = " + SQLUtils.ToQuotedString(entityGuid) + @"
AND (" + where + ")";

                using (DbCommand command = connection.CreateCommand())
                {
                    command.Transaction = trans;
                    command.CommandText = sql;
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        hasClearance = reader.Read();
                    }
                }
            }
            return hasClearance;
        }

        #endregion

        #region Child Save,Children Delete

        public override void CommitChildren()
        {
            base.CommitChildren();
            foreach (ClearanceGroupGroup clearanceGroupGroup in ClearanceGroupGroups)
            {
                clearanceGroupGroup.CommitChanges();
            }
        }
        #endregion

        #region Static Helper Utilities

        /// <summary>
        /// The answer comes from the first row of the stored procedure. No row throws, so
        /// noDeleteReason is assigned only when a result is returned.
        /// </summary>
        public static bool CanDelete(DbConnection connection, Guid ClearanceGroupGUID, out string noDeleteReason)
        {
            string clearanceGroupGUIDStr = Toolkit.GuidToQuotedStr(ClearanceGroupGUID);
            string sql = "EXECUTE dbo.CanDeleteClearanceGroup @ClearanceGroupGUID = ";
            sql += clearanceGroupGUIDStr;
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, sql))
            {
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else
                {
                    throw new Exception("No rows returned from CanDeleteClearanceGroup stored procedure");
                }
            }
        }

        /// <summary>
        /// Returns a list of all active system groups and clearance groups
        /// Any IGroups which are not used as ClearanceGroups yet
        /// will be added to the returned list
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        static public List<ClearanceGroup> FetchClearanceGroupList(DbConnection connection, DbTransaction tx, bool activeOnly, bool singleGroupOnly)
        {
            List<ClearanceGroup> clearanceGroupList = new List<ClearanceGroup>();
            string sql = ClearanceGroup.GetPropertiesSelectFromSystemGroups();

            // With singleGroupOnly, this returns system groups, one per Group. Otherwise it
            // returns only clearance groups that do not share a GUID with a Group.
            if (!singleGroupOnly)
            {
                sql = ClearanceGroup.GetPropertiesSelectFromNonSystemGroups();
            }

            using (DbCommand cm = connection.CreateCommand())
            {
                cm.Transaction = tx;
                if (singleGroupOnly)
                {
                    sql += @"WHERE (ClearanceGroups.ClearanceGroupGUID IS NULL OR ClearanceGroups.ClearanceGroupGUID = Groups.GroupGUID)
";
                }
                else
                {
                    sql += @"WHERE (Groups.GroupGUID IS NULL)
";
                }

                if (activeOnly)
                {
                    // ISNULL counts a Group that has no clearance row yet as active.
                    sql += @"AND ISNULL(ClearanceGroups.IsActive, 1) <> 0
";
                }

                // Rows sort by the plain group name, without the suffix, for system groups, and by
                // the clearance name otherwise.
                sql += @"ORDER BY ISNULL(Groups.GroupName, ClearanceGroups.ClearanceGroupName)";
                cm.CommandText = sql;
                using (DbDataReader reader = cm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ClearanceGroup clearanceGroup = new ClearanceGroup();
                        clearanceGroup.SetPropertiesWithReader(reader);
                        // An empty RecordID marks a Group that has no ClearanceGroups row yet.
                        // Both the clearance group and its single mapping are prepared with the
                        // Group's GUID so that saving creates them.
                        if (clearanceGroup.RecordID.Equals(Guid.Empty))
                        {
                            // The ClearanceGroup record doesn't exist yet, set it up so it does
                            clearanceGroup.RecordID = ReaderUtils.ReadGuid(reader, "GroupGUID");
                            clearanceGroup.SetModifiedFlag();
                            clearanceGroup.InDatabase = false;
                            //-- The Group exists but the ClearanceGroup doesn't, which means that
                            // we need to also add the ClearanceGroupGroup to the ClearanceGroup
                            ClearanceGroupGroup clearanceGroupGroup = new ClearanceGroupGroup();
                            // The mapping's ClearanceGroupGUID stays empty here. SaveChildren
                            // fills it from the parent when it saves.
                            clearanceGroupGroup.GroupGUID = clearanceGroup.ClearanceGroupGUID;
                            clearanceGroupGroup.GroupName = clearanceGroup.ClearanceGroupName;
                            clearanceGroupGroup.InDatabase = false;
                            clearanceGroupGroup.IsModified = true;
                            clearanceGroup.ClearanceGroupGroups.Add(clearanceGroupGroup);
                        }
                        clearanceGroupList.Add(clearanceGroup);
                    }
                }
            }
            return clearanceGroupList;
        }

        /// <summary>
        /// The row selection is left to the FetchClearanceGroups procedure. Mappings are not
        /// loaded, so ClearanceGroupGroups is empty for every returned item.
        /// </summary>
        static public List<ClearanceGroup> FetchClearanceGroupList(DbConnection connection, DbTransaction tx, bool activeOnly, Guid forceIncludeClearanceGroupGUID)
        {
            List<ClearanceGroup> clearanceGroupList = new List<ClearanceGroup>();
            using (DbCommand cm = connection.CreateCommand())
            {
                cm.Transaction = tx;
                cm.CommandType = CommandType.StoredProcedure;
                cm.CommandText = "FetchClearanceGroups";
                SQLUtils.AddParameter(cm, "@ActiveOnly", activeOnly);
                SQLUtils.AddParameter(cm, "@ForceIncludeClearanceGroupGUID", forceIncludeClearanceGroupGUID);

                using (DbDataReader reader = cm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ClearanceGroup clearanceGroup = new ClearanceGroup();
                        clearanceGroup.SetPropertiesWithReader(reader);
                        clearanceGroupList.Add(clearanceGroup);
                    }
                }
            }
            return clearanceGroupList;
        }

        /// <summary>
        /// This returns one unsaved clearance group for each Group that has no ClearanceGroups row.
        /// Each is named plainly, without the suffix, is active, and holds one mapping to its own
        /// Group.
        /// </summary>
        static public List<ClearanceGroup> FetchUncreatedClearanceGroupList(DbConnection connection, DbTransaction tx)
        {
            List<ClearanceGroup> clearanceGroupList = new List<ClearanceGroup>();
            string sql = @"SELECT 
Groups.GroupGuid as ClearanceGroupGUID,
Groups.GroupName as ClearanceGroupName,
1 as IsActive
FROM Groups
WHERE NOT Exists
(SELECT * FROM ClearanceGroups WHERE ClearanceGroups.ClearanceGroupGUID = Groups.GroupGuid)
";

            using (DbCommand cm = connection.CreateCommand())
            {
                cm.Transaction = tx;
                cm.CommandText = sql;
                using (DbDataReader reader = cm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ClearanceGroup clearanceGroup = new ClearanceGroup();
                        clearanceGroup.SetPropertiesWithReader(reader);
                        clearanceGroup.SetModifiedFlag();
                        clearanceGroup.InDatabase = false;

                        //-- The Group exists but the ClearanceGroup doesn't, which means that
                        // we need to also add the ClearanceGroupGroup to the ClearanceGroup
                        ClearanceGroupGroup clearanceGroupGroup = new ClearanceGroupGroup();
                        clearanceGroupGroup.GroupGUID = clearanceGroup.ClearanceGroupGUID;
                        clearanceGroupGroup.GroupName = clearanceGroup.ClearanceGroupName;
                        clearanceGroupGroup.InDatabase = false;
                        clearanceGroupGroup.IsModified = true;
                        clearanceGroup.ClearanceGroupGroups.Add(clearanceGroupGroup);

                        clearanceGroupList.Add(clearanceGroup);
                    }
                }
            }
            return clearanceGroupList;
        }

        #endregion

        #region Overridden DbObject implementation

        /// <summary>
        /// Add my field / value pairs to collection
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("ClearanceGroupName", ClearanceGroupName, FLEN_ClearanceGroupName);
            values.AddFieldValue("IsActive", IsActive);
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
            // The parent is saved before its children, so any child without
            // a parent reference gets this clearance group's GUID first.

            foreach (ClearanceGroupGroup clearanceGroupGroup in ClearanceGroupGroups)
            {
                // The mappings built by both FetchClearanceGroupList and
                // FetchUncreatedClearanceGroupList depend on this step to get their parent GUID.
                if (clearanceGroupGroup.ClearanceGroupGUID == Guid.Empty)
                {
                    clearanceGroupGroup.ClearanceGroupGUID = this.ClearanceGroupGUID;
                }
                clearanceGroupGroup.Save(con, tx, commitChanges);
            }
        }

        /// <summary>
        /// Delete any modified child objects
        /// </summary>
        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.DeleteChildren(con, tx, commitChanges);
            // Always take the first child so we can remove children along the way
            while (ClearanceGroupGroups.Count > 0)
            {
                ClearanceGroupGroup del = ClearanceGroupGroups[0];
                del.IsDeleted = true;
                // If Save throws, the mapping stays in the list with IsDeleted already set.
                del.Save(con, tx, commitChanges);

                // At this point it is deleted so we can remove it from the list
                ClearanceGroupGroups.Remove(del);
            }
        }

        #endregion
    }
}
