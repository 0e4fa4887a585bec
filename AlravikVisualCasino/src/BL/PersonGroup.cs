/*
 * Maps one row of the PersonGroups table, a group name attached to a person, onto a DbObject, and
 * adds static helpers that read groups through stored procedures. The constructor names the table
 * and key column for the base class. SetPropertiesWithReader and AddFieldValues carry the two own
 * columns in and out, and Clear resets them. Saving and deleting extend the base child hooks to
 * write or remove one tag built from GroupName. That tag is filed under the person entity and
 * linked to both the row's RecordID and the owning PersonGUID.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Data;
using System.Data;
using Renronia;
using GalnoBex.Utils;
using System.Linq;

namespace Alravik.VisualCasino.BL
{
    public class PersonGroup : DbObject, IValue, ITagable, ISelectQuery
    {
        #region Constants
        /// <summary>
        /// Maximum length passed to the field list with GroupName on save; keep it in step with the
        /// GroupName column width.
        /// </summary>
        public const int FLEN_GroupName = 50;
        #endregion


        #region Fields
        private Guid personGUID;
        private string groupName;
        #endregion

        public PersonGroup()
        {
            TableName = "PersonGroups";
            RecordIDFieldName = "PersonGroupGUID";
        }

        #region Properties
        /// <summary>
        /// Alias for the base RecordID, which is the value stored under the PersonGroupGUID column
        /// named in the constructor.
        /// </summary>
        public Guid PersonGroupGUID
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid PersonGUID
        {
            get { return personGUID; }
            set { personGUID = value; }
        }

        public string GroupName
        {
            get { return groupName; }
            set { groupName = value; }
        }
        #endregion

        #region IValue Members
        /// <summary>
        /// IValue view of the same groupName field, so setting Value also changes GroupName.
        /// </summary>
        public string Value
        {
            get { return groupName; }
            set { groupName = value; }
        }
        #endregion

        /// <summary>
        /// After the base call reads its columns, every row passed in must also carry PersonGUID
        /// and GroupName, so only queries that return both can be read here.
        /// </summary>
        public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            PersonGUID = SQLUtils.ReadGuid(reader, "PersonGUID");
            GroupName = SQLUtils.ReadString(reader, "GroupName");
        }

        /// <summary>
        /// Resets to an empty GUID and an empty string rather than null.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            PersonGUID = Guid.Empty;
            GroupName = "";
        }

        /// <summary>
        /// Joins the two parts with an extra line break: with maxResults 5 the text is SELECT TOP 5
        /// PersonGroups.*, a blank line, then FROM PersonGroups, each line ended with CR LF.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            return GetPropertiesSelect(maxResults) + "\r\n" + GetPropertiesFrom();
        }

        /// <summary>
        /// A null maxResults gives a plain SELECT with no row limit; any other value, including 0,
        /// is written after TOP as given.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults)
        {
            string sqlString;

            if (maxResults != null)
            { sqlString = "SELECT TOP " + maxResults.Value.ToString(); }
            else
            { sqlString = "SELECT"; }

            sqlString += " PersonGroups.*\r\n";
            return sqlString;
        }

        public static string GetPropertiesFrom()
        {
            return "FROM PersonGroups\r\n";
        }

        /// <summary>
        /// Runs the procedure inside the caller's transaction and turns each returned row into a
        /// new PersonGroup; an empty result gives an empty list, not null.
        /// </summary>
        public static List<PersonGroup> FetchPersonGroupsForPerson(DbConnection connection, DbTransaction tx, Guid personGUID)
        {
            List<PersonGroup> list = new List<PersonGroup>();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "FetchPersonGroupsForPerson";
                SQLUtils.AddParameter(cmd, "@PersonGUID", personGUID);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        PersonGroup obj = new PersonGroup();
                        obj.SetPropertiesWithReader(reader);
                        list.Add(obj);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Reads only the GroupName column of each row, then reorders the names itself instead of
        /// keeping the procedure's order.
        /// </summary>
        public static List<string> FetchPersonGroups(DbConnection connection, DbTransaction tx)
        {
            List<string> list = new List<string>();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "FetchPersonGroups";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string str = SQLUtils.ReadString(reader, "GroupName");
                        list.Add(str);
                    }
                }
            }

            // Names that NumericStringComparer.StartsWithNumber accepts are split off and sorted
            // by plain string order, which compares character by character, so 10 comes before 2.
            List<string> sortedList = list.Where(str => NumericStringComparer.StartsWithNumber(str)).OrderBy(str => str).ToList();
            List<string> sortedList2 = list.Where(str => !NumericStringComparer.StartsWithNumber(str)).OrderBy(str => str).ToList();
            // Names starting with a number go after all others: from Alpha, 2 Beta and 10 Club the
            // result is Alpha, 10 Club, 2 Beta.
            sortedList2.AddRange(sortedList.ToList());

            return sortedList2;
        }

        /// <summary>
        /// Quotes the GUID into the EXECUTE text and reads only the first row. That row's
        /// NoDeleteReason fills the out parameter and its CanDelete flag is returned. A procedure
        /// that returns no row raises an exception instead.
        /// </summary>
        public static bool CanDelete(DbConnection connection, Guid PersonGroupGUID, out string noDeleteReason)
        {
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, "EXECUTE dbo.CanDeletePersonGroup @PersonGroupGUID = " + Toolkit.GuidToQuotedStr(PersonGroupGUID)))
            {
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else
                { throw new Exception("No rows returned from CanDeletePersonGroup stored procedure"); }
            }
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("PersonGUID", PersonGUID);            
            values.AddFieldValue("GroupName", GroupName, FLEN_GroupName);
        }

        /// <summary>
        /// After the base children are saved, writes the tag list from GetTags for this RecordID in
        /// the same transaction, with an empty description and no dates.
        /// </summary>
        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.SaveChildren(con, tx, commitChanges);
            TagSaver.SaveTags(GetTags(), con, tx, DisplayDescription, Entity, GetDateTimes(), this.RecordID);
        }

        /// <summary>
        /// Removes the tags stored under this RecordID in the delete's own transaction, so they go
        /// together with the group.
        /// </summary>
        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.DeleteChildren(con, tx, commitChanges);
            TagSaver.DeleteTags(con, tx, this.RecordID);
        }

        #region ITagable Members

        /// <summary>
        /// Groups are tagged under the person entity rather than an entity of their own.
        /// </summary>
        public string Entity
        {
            get
            {
                return Person.GetEntity();
            }
        }

        public string DisplayDescription
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Builds a single tag from GroupName, tied to both this row's RecordID and the owning
        /// PersonGUID.
        /// </summary>
        public List<ITag> GetTags()
        {
            List<ITag> tags = new List<ITag>();
            TagHelper.AppendTag(tags, Entity, GroupName, this.RecordID, PersonGUID);
            return tags;
        }

        public List<DateTime> GetDateTimes()
        {
            return new List<DateTime>();
        }

        #endregion

        #region ISelectQuery Members
        /// <summary>
        /// Unlimited select of every PersonGroups row, with no WHERE clause.
        /// </summary>
        public string SelectQuery
        {
            get
            {
                string query = GetPropertiesSelectFrom(null);
                return query;
            }
        }
        #endregion
    }
}
