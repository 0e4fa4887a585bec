/*
 * Represents one log entry both as JSON for JsonLogger and as a row of the Logs table. Each column
 * value lives in a Track wrapper kept in trackers, which InitLog fills in a fixed order and seeds
 * with values. SetProperties loads a row through InitValue and clears IsNew. IsNew, IsModified,
 * SetParameters and the insert and update queries are all derived from that list, and AfterSave
 * stores search tags for customer, category and message. The public properties without JsonIgnore
 * (Category, CreatedDate, LogId, Message, Entity and DisplayDescription) make up the serialized
 * JSON.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;

namespace GalnoBex.Logging
{
    public class Log : ILog, ILoaderID, ILoader, ISelectQuery, ISaver, ITrackChange, ITagableLong, ISaverEvents
    {
        /// <summary>
        /// Only this tracker is built with true, and it is the key column named by RecordFieldName.
        /// </summary>
        private Track<Int64> globalLogIDTrack = new Track<Int64>("GlobalLogID", true, 0L, Int64.MinValue);
        private Track<Int64> logInfoIDTrack = new Track<Int64>("LogInfoID", false, 0L, Int64.MinValue);

        private Track<String> categoryTrack = new Track<string>("Category", false, "", null);
        private Track<DateTime> createdDateTrack = new Track<DateTime>("CreatedDate", false, DateTime.MinValue, DateTime.MinValue);
        private Track<int> logIDTrack = new Track<Int32>("LogID", false, -1, Int32.MinValue);
        private Track<String> messageTrack = new Track<string>("Message", false, "", null);
        [JsonIgnore]
        private bool needsReissue = true;

        private List<ITrack> trackers = new List<ITrack>();

        [JsonIgnore]
        public Int64 GlobalLogId { get { return globalLogIDTrack.Value; } set { globalLogIDTrack.Value = value; } }
        [JsonIgnore]
        public Int64 LogInfoId { get { return logInfoIDTrack.Value; } set { logInfoIDTrack.Value = value; } }

        public string Category { get { return categoryTrack.Value; } set { categoryTrack.Value = value; } }
        public DateTime CreatedDate { get { return createdDateTrack.Value; } set { createdDateTrack.Value = value; } }
        public Int32 LogId { get { return logIDTrack.Value; } set { logIDTrack.Value = value; } }
        public String Message { get { return messageTrack.Value; } set { messageTrack.Value = value; } }


        [JsonIgnore]
        public bool NeedsReissue { get { return needsReissue; } set { needsReissue = false; } }

        [JsonIgnore]
        public string CustomerId { get; set; }
        [JsonIgnore]
        public string CustomerName { get; set; }

        public Log()
        {
            InitLog("", "", true);
        }

        public Log(string category, string message)
        {
            InitLog(category, message, true);
        }

        public Log(string category, string message, bool needsReissue)
        {
            InitLog(category, message, needsReissue);
        }

        /// <summary>
        /// Copies category, message, creation time and LogId. The database IDs and customer fields
        /// keep their defaults, and the copy counts as new.
        /// </summary>
        public Log(ILog log)
        {
            InitLog(log.Category, log.Message, true);
            CreatedDate = log.CreatedDate;
            LogId = log.LogId;
        }

        private void InitLog(string category, string message, bool needsReissue)
        {
            IsNew = true;
            this.needsReissue = needsReissue;
            // The order of this list is the order in which trackers reach the query builders and
            // SetParameters. InitLog runs once per constructor, so each tracker is listed once.
            trackers.Add(globalLogIDTrack);
            trackers.Add(logInfoIDTrack);
            trackers.Add(categoryTrack);
            trackers.Add(createdDateTrack);
            trackers.Add(logIDTrack);
            trackers.Add(messageTrack);

            GlobalLogId = 0;
            LogInfoId = 0;
            Category = category;
            Message = message;
            // Numbered by the entries added so far, before AddLog increments the count: after 5
            // adds, a new Log gets LogId 5, and adding it raises LogCount to 6.
            LogId = ApplicationLogs.LogCount;
            CreatedDate = DateTime.Now;
            CustomerId = "";
            CustomerName = "";
        }

        #region ILoader Members
        [JsonIgnore]
        public Int64 RecordID { get { return GlobalLogId; } set { GlobalLogId = value; } }
        [JsonIgnore]
        public string RecordFieldName { get { return "GlobalLogID"; } }
        public static string TableName = "Logs";
        public void SetProperties(System.Data.Common.DbDataReader reader)
        {
            // InitValue loads values without going through the Value setters. The customer columns
            // come from the joined LogInfos row and are not tracked, so they are never saved.
            globalLogIDTrack.InitValue(ReaderUtils.ReadInt64(reader, "GlobalLogID"));
            logInfoIDTrack.InitValue(ReaderUtils.ReadInt64(reader, "LogInfoID"));
            categoryTrack.InitValue(ReaderUtils.ReadString(reader, "Category"));
            createdDateTrack.InitValue(ReaderUtils.ReadDateTime(reader, "CreatedDate"));
            logIDTrack.InitValue(ReaderUtils.ReadInt32(reader, "LogID"));
            messageTrack.InitValue(ReaderUtils.ReadString(reader, "Message"));

            CustomerId = ReaderUtils.ReadString(reader, "CustomerID");
            CustomerName = ReaderUtils.ReadString(reader, "CustomerName");

            // A loaded record is an update target, so SetParameters sends only the changed columns
            // plus the key.
            IsNew = false;
        }
        #endregion

        #region ISelectQuery Members
        [JsonIgnore]
        public string SelectQuery
        {
            get
            {
                // The INNER JOIN drops Logs rows that have no matching LogInfos row, and it
                // supplies the CustomerID and CustomerName read by SetProperties.
                return "SELECT " + TableName + ".GlobalLogID \r\n" +
"," + TableName + ".LogInfoID\r\n" +
"," + TableName + ".Category\r\n" +
"," + TableName + ".CreatedDate\r\n" +
"," + TableName + ".LogID\r\n" +
"," + TableName + ".Message\r\n" +
", LogInfos.CustomerID\r\n" +
", LogInfos.CustomerName\r\n" +
"FROM " + TableName + "\r\n" +
"INNER JOIN LogInfos\r\n" +
"ON LogInfos.LogInfoID = " + TableName + ".LogInfoID";
            }
        }

        #endregion

        #region ISaver Members
        [JsonIgnore]
        public bool IsNew { get; set; }
        [JsonIgnore]
        public bool IsModified
        {
            get
            {
                // Any changed tracker counts, the key included.
                foreach (ITrack item in trackers)
                    if (item.IsChanged)
                        return true;

                return false;
            }
        }

        /// <summary>
        /// A new record sends every non-primary field. An existing record sends only the changed
        /// ones, and its key for the WHERE.
        /// </summary>
        public void SetParameters(System.Data.Common.DbCommand command)
        {
            // Example: a loaded record whose Message alone changed gets a Message parameter, then
            // the GlobalLogID one; a new record gets every non-primary tracker, whether changed or
            // not.
            foreach (ITrack item in trackers)
                if (item.IsChanged || IsNew)
                    if (!item.IsPrimary)
                        item.AddParameter(command);
            if (!IsNew) globalLogIDTrack.AddParameter(command);
        }

        [JsonIgnore]
        public string InsertQuery
        {
            // Primary trackers are left out of the insert column list, while UpdateQuery receives
            // all trackers.
            get { return Track.GetInsertQuery(TableName, trackers.FindAll(t => !t.IsPrimary)); }
        }

        [JsonIgnore]
        public string UpdateQuery
        {
            get { return Track.GetUpdateQuery(TableName, trackers); }
        }

        #endregion

        #region ITagable Members


        public string Entity { get { return "Logs"; } }

        public string DisplayDescription
        {
            get
            {
                string shortMessage = "";
                // Only the first 200 characters go into the description, so a 350-character
                // message is cut to 200.
                if (Message.Length > 200)
                    shortMessage = Message.Substring(0, 200);
                else
                    shortMessage = Message;
                return "Customer: " + CustomerName + ", Category: " + Category + ", Message: " + shortMessage;
            }
        }

        public List<ITagLong> GetTags()
        {
            List<ITagLong> tags = new List<ITagLong>();

            // Each tag carries GlobalLogId for both ID arguments. Category and Message are both
            // tagged under Entity, while the customer values are tagged under themselves.
            TagLongHelper.AppendTags(tags, CustomerId, CustomerId, this.GlobalLogId, this.GlobalLogId);
            TagLongHelper.AppendTags(tags, CustomerName, CustomerName, this.GlobalLogId, this.GlobalLogId);
            TagLongHelper.AppendTags(tags, Entity, Category, this.GlobalLogId, this.GlobalLogId);
            TagLongHelper.AppendTags(tags, Entity, Message, this.GlobalLogId, this.GlobalLogId);
            return tags;
        }

        public List<DateTime> GetDateTimes()
        {
            return new List<DateTime>(1) { CreatedDate };
        }
        #endregion

        #region ISaverEvents Members

        public void BeforeSave(DbConnection connection, DbTransaction trans)
        {
        }

        public void AfterSave(DbConnection connection, DbTransaction trans)
        {
            // Runs inside the caller's connection and transaction, saving the tags against
            // RecordID, which is GlobalLogId.
            GalnoBex.Data.TagLongSaver.SaveTagLongs(GetTags(), connection, trans, DisplayDescription, Entity, GetDateTimes(), this.RecordID);
        }

        #endregion
    }
}
