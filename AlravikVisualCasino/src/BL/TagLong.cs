using System;
using System.Collections.Generic;
using GalnoBex.Data;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// This is a generated class, please do not edit it as it will just be lost 
    /// when you regenerate it.
    /// </summary>
    public class TagLong : ILoaderID, ISelectQuery, ISaver, IDeleterID, ITagLong
    {
        public const string TableName = "TagLongs";

        public long RecordID { get { return this.TagId; } set { this.TagId = value; } }
      
        private Track<long> TagIdTrack = new Track<long>("TagId", true);
        private Track<long> RowIdTrack = new Track<long>("RowId");
        private Track<long> LookupRowIdTrack = new Track<long>("LookupRowId");
        private Track<string> TagStringTrack = new Track<string>("Tag");
        private Track<string> EntityTrack = new Track<string>("Entity");
        private Track<int> CountTrack = new Track<int>("Count");

        private List<ITrack> trackers = new List<ITrack>();

        public TagLong()
        {
            
            this.IsNew = true;

            this.trackers.Add(this.TagIdTrack);
            this.trackers.Add(this.RowIdTrack);
            this.trackers.Add(this.LookupRowIdTrack);
            this.trackers.Add(this.TagStringTrack);
            this.trackers.Add(this.EntityTrack);
            this.trackers.Add(this.CountTrack);
        }
        
        public long TagId
        {
            get
            {
                return this.TagIdTrack.Value;
            }
            set
            {
                this.TagIdTrack.Value = value;
           }
        }
        
        public long RowId
        {
            get
            {
                return this.RowIdTrack.Value;
            }
            set
            {
                this.RowIdTrack.Value = value;
           }
        }
        
        public long LookupRowId
        {
            get
            {
                return this.LookupRowIdTrack.Value;
            }
            set
            {
                this.LookupRowIdTrack.Value = value;
           }
        }
        
        public string TagString
        {
            get
            {
                return this.TagStringTrack.Value;
            }
            set
            {
                this.TagStringTrack.Value = value;
           }
        }
        
        public string Entity
        {
            get
            {
                return this.EntityTrack.Value;
            }
            set
            {
                this.EntityTrack.Value = value;
           }
        }
        
        public int Count
        {
            get
            {
                return this.CountTrack.Value;
            }
            set
            {
                this.CountTrack.Value = value;
           }
        }
        public string RecordFieldName
        {
            get
            {
                return "TagLongs.TagId";
            }
        }

        public static string GetSelectList()
        {
            return "TagLongs.TagId\r\n, TagLongs.RowId\r\n, TagLongs.LookupRowId\r\n, TagLongs.Tag\r\n, TagLongs.Entity\r\n, TagLongs.Count\r\n";
        }
        
        public static string GetSelectQuery()
        {
            return "SELECT " + GetSelectList() + "\r\nFROM TagLongs\r\n";
        }
        
        public string SelectQuery { get { return GetSelectQuery();  } }
        
        public void SetProperties(DbDataReader reader)
        {
            this.TagIdTrack.InitValue(GalnoBex.Data.ReaderUtils.ReadInt64(reader, "TagId"));
            this.RowIdTrack.InitValue(GalnoBex.Data.ReaderUtils.ReadInt64(reader, "RowId"));
            this.LookupRowIdTrack.InitValue(GalnoBex.Data.ReaderUtils.ReadInt64(reader, "LookupRowId"));
            this.TagStringTrack.InitValue(GalnoBex.Data.ReaderUtils.ReadString(reader, "Tag"));
            this.EntityTrack.InitValue(GalnoBex.Data.ReaderUtils.ReadString(reader, "Entity"));
            this.CountTrack.InitValue(GalnoBex.Data.ReaderUtils.ReadInt(reader, "Count"));
            
            this.IsNew = TagId.Equals(0);
        }

        public bool IsNew 
        { 
            get; 
            set;
        }
        

        public bool IsModified
        {
            get {

                foreach (ITrack t in this.trackers)
                {
                    if (t.IsChanged)
                        return true;
                }

                return false;
            }
        }

        public void SetParameters(DbCommand command)
        {
            foreach (ITrack t in this.trackers)
            {
                if (t.IsChanged || (this.IsNew))
                {
                    if (!t.IsPrimary)
                    {
                        t.AddParameter(command);
                        continue;
                    }
                }

                if (t.IsPrimary)
                {
                    t.AddParameter(command);
                }
            }
        }
        
        public string InsertQuery {
            get
            {
                return Track.GetInsertQuery(TableName, this.trackers);
            }
        }

        public string UpdateQuery
        {
            get
            {
                return Track.GetUpdateQuery(TableName, this.trackers);
            }
        }

        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            return true;
        }

        public string GetDeleteQuery(string guidParamName)
        {
            return "\r\nDELETE FROM TagLongs WHERE TagId = @" + guidParamName;
        }

        public static void CreateTagLongSearch(DbConnection connection, DbTransaction trans, long searchId, String keywordList)
        {
            
            List<ITagLong> tagLongs = new List<ITagLong>();
            TagLongHelper.AppendTags(tagLongs, "Searcher", keywordList, 0, 0);

            CreateTagLongSearch(connection, trans, searchId, tagLongs);
        }

        public static void CreateTagLongSearch(DbConnection connection, DbTransaction trans, long searchId, List<ITagLong> searchTagLongs)
        {
            Dictionary<string, object> parameterList = new Dictionary<string, object>();
            parameterList.Add("TagSearchId", searchId);

            string cmdText = "";
            int index = 0;
            foreach (ITagLong tag in searchTagLongs)
            {
                cmdText += "INSERT INTO TagLongSearches (TagSearchId, TagSearch)\r\nVALUES (@TagSearchId, @TagSearch" + index.ToString() + ")\r\n";
                parameterList.Add("TagSearch" + index.ToString(), tag.TagString);
                index++;

                if (index > 20)
                    break;
            }

            if (cmdText == "")
                return;

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                command.CommandText = cmdText;
                ConnectionUtils.AddParameters(command, parameterList);
                
                command.ExecuteNonQuery();
            }
        }

        public static void ClearTagLongSearch(DbConnection connection, DbTransaction trans, long searchId)
        {
            string query = "DELETE TagLongSearches WHERE TagSearchId = @TagSearchId \r\nDELETE TaggSearches WHERE CreatedDate < GetDate() - 1\r\n";

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                command.CommandText = query;
                var parameter = command.CreateParameter();
                parameter.ParameterName = "TagSearchId";
                parameter.Value = searchId;
                command.Parameters.Add(parameter);
                command.ExecuteNonQuery();
            }
        }


        public static string ClearTagLongsQuery(string paramName)
        {
            return "DELETE TagLongs WHERE RowID = @" + paramName;
        }

        public static void ClearTagLongs(DbConnection connection, DbTransaction trans, long rowId)
        {
            string query = ClearTagLongsQuery("RowId");

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                command.CommandText = query;
                var parameter = command.CreateParameter();
                parameter.ParameterName = "RowId";
                parameter.Value = rowId;
                command.Parameters.Add(parameter);
                command.ExecuteNonQuery();
            }
        }

        public static string ClearAllTagLongsQuery(string paramName)
        {
            return "DELETE TagLongs WHERE RowId = @" + paramName + " OR LookupRowId = @" + paramName + "\r\n\r\nDELETE TagLongDisplays WHERE RowId = @" + paramName + "\r\n";
        }

        public static void ClearAllTagLongs(DbConnection connection, DbTransaction trans, long rowId)
        {
            string query = ClearAllTagLongsQuery("RowId");

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                command.CommandText = query;
                var parameter = command.CreateParameter();
                parameter.ParameterName = "RowId";
                parameter.Value = rowId;
                command.Parameters.Add(parameter);

                command.ExecuteNonQuery();
            }
        }

        public static string GetWhere(string parentRowName, bool hasClearanceGroups)
        {
            string joinClearance = "";
            string clearanceGroupWhere = "";
            
            if (hasClearanceGroups)
            {
                joinClearance = "\r\n    LEFT JOIN viewAllClearanceGroups\r\n    ON viewAllClearanceGroups.ClearanceRowId = TagLongs.RowId\r\n";

                clearanceGroupWhere = "\r\n    AND (viewAllClearanceGroups.ClearanceRowGUID IS NULL\r\n\tOR viewAllClearanceGroups.UserId = @UserIdForClearanceGroups)\r\n";
            }

            return " ( EXISTS ( SELECT Top 1 * \r\nFROM TagLongs\r\n    INNER JOIN TagLongSearches\r\n    ON TagLongSearches.TagSearchId = @TagSearchId\r\n    AND (TagLongs.Tag LIKE '%' + TagLongSearches.TagSearch + '%' OR SOUNDEX(TagLongs.Tag) = SOUNDEX(TagLongSearches.TagSearch))\r\n    " + joinClearance + "\r\nWHERE TagLongs.LookupRowId = " + parentRowName + "\r\n" + clearanceGroupWhere + "\r\n) )";
        }

        public static string GetWhere(DbConnection connection, DbTransaction trans, string parentRowName, List<ITagLong> searchTagLongs, bool hasClearanceGroups, out long searchId)
        {
            // The time stamp will provide a unique search Id for each query, the TagLongSearches will be deleted after 1 day
            searchId = DateTime.Now.Ticks;
            CreateTagLongSearch(connection, trans, searchId, searchTagLongs);

            return GetWhere(parentRowName, hasClearanceGroups);
        }

        public static Dictionary<string, object> GetParameterList(string paramPrefix, List<ITagLong> searchTagLongs)
        {
            Dictionary<string, object> parameterList = new Dictionary<string, object>();
            int index = 0;
            foreach (ITagLong tagLong in searchTagLongs)
            {
                parameterList.Add(paramPrefix + index.ToString(), tagLong.TagString);
                index++;
            }

            return parameterList;
        }

        #region ILockable Members

        public bool Locked { get; set; }

        public string LockString { get { return TagId.ToString(); } }

        #endregion
    }

}
