/*
 * A plain ILog holding an id, category, message and creation time. Both constructors set the time
 * to the moment of creation and the id to -1, which ApplicationLogs.AddLog replaces.
 */
using System;

namespace Renronia.Logging
{
    public class SimpleLog : ILog
    {
        private int logId;
        private string category;
        private string message;
        private DateTime createdDate;

        #region properties
        public int LogId
        {
            get { return logId; }
            set { logId = value; }
        }
        public string Category
        {
            get { return category; }
            set { category = value; }
        }
        public string Message
        {
            get { return message; }
            set { message = value; }
        }
        public DateTime CreatedDate
        {
            get { return createdDate; }
            set { createdDate = value; }
        }
        public SimpleLog(string category, string message)
            : this()
        {
            this.category = category;
            this.message = message;
        }
        #endregion

        public SimpleLog()
        {
            createdDate = DateTime.Now;
            logId = -1;
        }
    }
}
