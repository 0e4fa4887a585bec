/*
 * Holds one message addressed to a user, identified by GUIDs, with a group label, a read flag and
 * creation and read times. Every property is a plain get/set over a private field, with no
 * validation.
 */
using System;
using System.Data.SqlClient;

namespace Alravik.VisualCasino.BL
{
    public class UserMessage
    {
        private Guid userMessageGuid;
        private Guid userGuid;
        private string message;
        private string group;
        private bool isRead;
        private DateTime creationDate;
        private DateTime readDate;

        public Guid UserMessageGuid
        {
            get { return userMessageGuid; }
            set { userMessageGuid = value; }
        }
        public Guid UserGuid
        {
            get { return userGuid; }
            set { userGuid = value; }
        }
        public string Message
        {
            get { return message; }
            set { message = value; }
        }
        public string Group
        {
            get { return group; }
            set { group = value; }
        }
        public bool IsRead
        {
            get { return isRead; }
            set { isRead = value; }
        }
        public DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }
        public DateTime ReadDate
        {
            get { return readDate; }
            set { readDate = value; }
        }

        public UserMessage()
        {
            ClearFields();
        }

        /// <summary>
        /// Resets to an unread, empty message: empty GUIDs and strings, CreationDate set to the
        /// current local time, and ReadDate set to DateTime.MinValue. The constructor calls it, so
        /// a new object starts with empty strings rather than nulls.
        /// </summary>
        public void ClearFields()
        {
            userMessageGuid = Guid.Empty;
            userGuid = Guid.Empty;
            message = "";
            group = "";
            isRead = false;
            creationDate = DateTime.Now;
            readDate = DateTime.MinValue;
        }
    }
}
