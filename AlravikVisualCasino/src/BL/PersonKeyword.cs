/*
 * Maps one row of PersonKeywords, a keyword attached to a person, onto a DbObject, and supplies
 * static readers that call stored procedures. The constructor tells the base class the table and
 * key column. SetPropertiesWithReader and AddFieldValues move PersonGUID and Keyword between
 * result rows and the save list, and Clear resets them. Saving and deleting also write or remove
 * one tag built from Keyword, filed under the person entity and linked to both RecordID and
 * PersonGUID. The static SELECT text builders back the SelectQuery property.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Data;
using System.Data;
using Renronia;

namespace Alravik.VisualCasino.BL
{
    public class PersonKeyword : DbObject, IValue, ITagable, ISelectQuery
    {
        #region Constants
        /// <summary>
        /// Length limit handed to the field list together with Keyword on save.
        /// </summary>
        public const int FLEN_Keyword = 50;
        #endregion


        #region Fields
        private Guid personGUID;
        private string keyword;
        #endregion

        public PersonKeyword()
        {
            TableName = "PersonKeywords";
            RecordIDFieldName = "PersonKeywordGUID";
        }

        #region Properties
        /// <summary>
        /// Reads and writes the base RecordID, the value kept in the PersonKeywordGUID column.
        /// </summary>
        public Guid PersonKeywordGUID
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid PersonGUID
        {
            get { return personGUID; }
            set { personGUID = value; }
        }

        public string Keyword
        {
            get { return keyword; }
            set { keyword = value; }
        }
        #endregion

        #region IValue Members
        /// <summary>
        /// Second name for the keyword field, for code that works through IValue.
        /// </summary>
        public string Value
        {
            get { return keyword; }
            set { keyword = value; }
        }
        #endregion

        /// <summary>
        /// Every row given here must supply PersonGUID and Keyword columns, in addition to whatever
        /// the base call reads.
        /// </summary>
        public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            PersonGUID = SQLUtils.ReadGuid(reader, "PersonGUID");
            Keyword = SQLUtils.ReadString(reader, "Keyword");
        }

        /// <summary>
        /// A reset leaves an empty GUID and an empty string, not null.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            PersonGUID = Guid.Empty;
            Keyword = "";
        }

        /// <summary>
        /// With null the result is SELECT PersonKeywords.*, a blank line, then FROM PersonKeywords.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            return GetPropertiesSelect(maxResults) + "\r\n" + GetPropertiesFrom();
        }

        /// <summary>
        /// maxResults is written after TOP without any check; null leaves the select unlimited.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults)
        {
            string sqlString;

            if (maxResults != null)
            { sqlString = "SELECT TOP " + maxResults.Value.ToString(); }
            else
            { sqlString = "SELECT"; }

            sqlString += " PersonKeywords.*\r\n";
            return sqlString;
        }

        public static string GetPropertiesFrom()
        {
            return "FROM PersonKeywords\r\n";
        }

        /// <summary>
        /// Creates one PersonKeyword per procedure row, read in the caller's transaction; no rows
        /// give an empty list.
        /// </summary>
        public static List<PersonKeyword> FetchPersonKeywordsForPerson(DbConnection connection, DbTransaction tx, Guid personGUID)
        {
            List<PersonKeyword> list = new List<PersonKeyword>();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "FetchPersonKeywordsForPerson";
                SQLUtils.AddParameter(cmd, "@PersonGUID", personGUID);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        PersonKeyword obj = new PersonKeyword();
                        obj.SetPropertiesWithReader(reader);
                        list.Add(obj);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Unlike the group list, these keyword strings are returned in the order the procedure
        /// yields them, with no sorting here.
        /// </summary>
        public static List<string> FetchPersonKeywords(DbConnection connection, DbTransaction tx)
        {
            List<string> list = new List<string>();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "FetchPersonKeywords";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string str = SQLUtils.ReadString(reader, "Keyword");                        
                        list.Add(str);
                    }
                }
            }

            return list;
        }        

        /// <summary>
        /// The GUID is quoted into the EXECUTE text. The first row's NoDeleteReason fills the out
        /// parameter and its CanDelete flag is the result. An empty result throws.
        /// </summary>
        public static bool CanDelete(DbConnection connection, Guid personKeywordGUID, out string noDeleteReason)
        {
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, "EXECUTE dbo.CanDeletePersonKeyword @PersonKeywordGUID = " + Toolkit.GuidToQuotedStr(personKeywordGUID)))
            {
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else
                { throw new Exception("No rows returned from CanDeletePersonKeyword stored procedure"); }
            }
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("PersonGUID", PersonGUID);
            values.AddFieldValue("Keyword", Keyword, FLEN_Keyword);
        }

        /// <summary>
        /// After the base children are saved, stores the one-tag list from GetTags under this
        /// RecordID in the same transaction, with no description and no dates.
        /// </summary>
        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.SaveChildren(con, tx, commitChanges);
            TagSaver.SaveTags(GetTags(), con, tx, DisplayDescription, Entity, GetDateTimes(), this.RecordID);
        }

        /// <summary>
        /// Clears this record's tags within the delete's transaction so none are left behind.
        /// </summary>
        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.DeleteChildren(con, tx, commitChanges);
            TagSaver.DeleteTags(con, tx, this.RecordID);
        }

        #region ITagable Members

        /// <summary>
        /// Keywords share the person entity for tagging, like person groups.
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
        /// One tag per keyword: the Keyword text tied to RecordID and PersonGUID.
        /// </summary>
        public List<ITag> GetTags()
        {
            List<ITag> tags = new List<ITag>();
            TagHelper.AppendTag(tags, Entity, Keyword, this.RecordID, PersonGUID);
            return tags;
        }

        public List<DateTime> GetDateTimes()
        {
            return new List<DateTime>();
        }

        #endregion

        #region ISelectQuery Members
        /// <summary>
        /// Every PersonKeywords row, unlimited and unfiltered.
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
