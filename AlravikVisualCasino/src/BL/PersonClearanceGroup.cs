/*
 * Maps one row linking a person to a clearance group onto the DbObject base. The constructor names
 * the table and key column. The overrides add this type's three fields to the base reading,
 * clearing and field-value steps. Rows are read either through the query text from
 * GetPropertiesSelectFrom, which uses the SearchPersonClearanceGroups view, or through the
 * FetchPersonClearanceGroups stored procedure. Both paths end in SetPropertiesWithReader.
 * CanDelete asks a separate stored procedure whether a row may be removed.
 */
namespace Alravik.VisualCasino.BL
{
    using Renronia.Data;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;

    /// <summary>
    /// Manage person clearancegroups.
    /// </summary>
    public class PersonClearanceGroup : DbObject
    {
        private Guid personGUID;
        private Guid clearanceGroupGUID;
        /// <summary>
        /// Filled only from the reader. AddFieldValues here does not add it, so setting it does not
        /// change the values handed on for saving.
        /// </summary>
        private string clearanceGroupName;

        /// <summary>
        /// Gets or sets PersonClearanceGroupGUID.
        /// </summary>
        public Guid PersonClearanceGroupGUID
        {
            // This type has no key field of its own; the key lives in the base RecordID, so this
            // property and RecordID are the same value.
            get { return RecordID; }
            set { RecordID = value; }
        }

        /// <summary>
        /// Gets or sets PersonGUID.
        /// </summary>
        public Guid PersonGUID
        {
            get { return personGUID; }
            set { this.personGUID = value; }
        }

        /// <summary>
        /// Gets or sets ClearanceGroupGUID.
        /// </summary>
        public Guid ClearanceGroupGUID
        {
            get { return clearanceGroupGUID; }
            set { this.clearanceGroupGUID = value; }
        }

        /// <summary>
        /// Gets or sets ClearanceGroupName.
        /// </summary>
        public string ClearanceGroupName
        {
            get { return clearanceGroupName; }
            set { this.clearanceGroupName = value; }
        }

        /// <summary>
        /// Initialize a new instance of the PersonClearanceGroup class.
        /// </summary>
        public PersonClearanceGroup()
        {
            // These are the only values the constructor sets. The other fields keep their defaults
            // until Clear or SetPropertiesWithReader runs.
            TableName = "PersonClearanceGroups";
            RecordIDFieldName = "PersonClearanceGroupGUID";
        }

        /// <summary>
        /// Runs the base read first, then reads three columns by name, so any row passed in must
        /// contain PersonGUID, ClearanceGroupGUID and ClearanceGroupName.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            PersonGUID = SQLUtils.ReadGuid(reader, "PersonGUID");
            ClearanceGroupGUID = SQLUtils.ReadGuid(reader, "ClearanceGroupGUID");
            ClearanceGroupName = SQLUtils.ReadString(reader, "ClearanceGroupName");
        }

        public override void Clear()
        {
            base.Clear();
            // Empty GUIDs and an empty name, not null, are the cleared state.
            PersonGUID = System.Guid.Empty;
            ClearanceGroupGUID = System.Guid.Empty;
            ClearanceGroupName = "";
        }

        public override void FetchChildren(DbConnection con, DbTransaction tx)
        {
            base.FetchChildren(con, tx);
        }

        /// <summary>
        /// For example, maxResults 10 gives "SELECT TOP 10 PersonClearanceGroups.*", a blank line,
        /// then the FROM line. Null drops TOP. The caller appends any WHERE or ORDER BY.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
        }

        public static string GetPropertiesSelect(int? maxResults)
        {
            string sql;
            if (maxResults != null)
            {
                sql = "SELECT TOP " + maxResults.Value.ToString();
            }
            else
            {
                sql = "SELECT";
            }

            sql += " PersonClearanceGroups.*\n";
            return sql;
        }

        public static string GetPropertiesFrom()
        {
            // The alias lets column references written as PersonClearanceGroups.X work against the
            // view.
            return "FROM SearchPersonClearanceGroups AS PersonClearanceGroups\n";
        }

        public override void CommitChildren()
        {
            base.CommitChildren();
        }

        /// <summary>
        /// Runs outside any transaction, with the GUID inlined as a quoted literal. Only the first
        /// row is read: CanDelete becomes the result and NoDeleteReason the out text. A call that
        /// returns no row throws instead of returning false.
        /// </summary>
        public static bool CanDelete(DbConnection connection, System.Guid PersonClearanceGroupGUID, out string noDeleteReason)
        {
            using (DbDataReader reader = Renronia.Data.ADOHelper.ExecuteReader(connection, "EXECUTE dbo.CanDeletePersonClearanceGroup @PersonClearanceGroupGUID = " + Renronia.Toolkit.GuidToQuotedStr(PersonClearanceGroupGUID)))
            {
                if (reader.Read())
                {
                    noDeleteReason = Renronia.Data.SQLUtils.ReadString(reader, "NoDeleteReason");
                    return Renronia.Data.SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else
                {
                    throw new Exception("No rows returned from CanDeletePersonClearanceGroup stored procedure");
                }
            }
        }

        /// <summary>
        /// Passes the person GUID as a parameter. It builds one object per returned row and returns
        /// an empty list when no rows come back.
        /// </summary>
        public static List<PersonClearanceGroup> FetchPersonClearanceGroupList(DbConnection connection, DbTransaction tx, Guid PersonGUID)
        {
            List<PersonClearanceGroup> Objects = new List<PersonClearanceGroup>();
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "FetchPersonClearanceGroups";
                SQLUtils.AddParameter(cmd, "@PersonGUID", PersonGUID);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        PersonClearanceGroup obj = new PersonClearanceGroup();
                        obj.SetPropertiesWithReader(reader);
                        Objects.Add(obj);
                    }
                }
            }

            return Objects;
        }

        /// <summary>
        /// Adds only the two GUIDs after the base values; ClearanceGroupName is not among them.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("PersonGUID", PersonGUID);
            values.AddFieldValue("ClearanceGroupGUID", ClearanceGroupGUID);
        }

        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {
        }

        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.SaveChildren(con, tx, commitChanges);
        }

        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.DeleteChildren(con, tx, commitChanges);
        }
    }
}
