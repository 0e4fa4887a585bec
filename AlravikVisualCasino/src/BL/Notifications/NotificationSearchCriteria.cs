/*
 * Describes a notification search for a generic search runner: the SQL is Notification's
 * SelectQuery, the optional filter restricts SendStatus to the values in StatusList, and each
 * result row becomes a Notification. Results are compared by NotificationGuid.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class NotificationSearchCriteria : ISearchCriteria
    {
        #region ISearchCriteria Members

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public bool ForAutoRefresh { get; set; }

        public Guid SearchGuid { get; set; }

        public GalnoBex.Data.IDatabaseConnectionFactory Factory { get; set; }

        public string GetSQL()
        {
            Notification notification = new Notification();
            return notification.SelectQuery;
        }

        public string GetWhereClause(out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();

            string whereClause = "";
            string where = "WHERE ";
            string status = "";
            string separator = "(";

            int i = 0;
            foreach (NotificationSendStatus sendStatus in StatusList)
            {
                status = status + separator + "@SendStatus" + i.ToString();
                separator = ", ";
                parameters.Add("@SendStatus" + i.ToString(), sendStatus.ToString());
                i++;
            }
            if (String.IsNullOrEmpty(status) == false)
            {
                status = status + ")";
                whereClause = whereClause + where + "Notifications.SendStatus IN " + status;
                where = @"
AND ";
            }

            return whereClause;
        }
        public List<NotificationSendStatus> StatusList = new List<NotificationSendStatus>();

        /// <summary>
        /// Summarises the filter for display, e.g. [Error, NotSent] gives "Status: Error, NotSent";
        /// an empty list gives an empty string.
        /// </summary>
        public string GetOptionsDisplay()
        {
            string whereClause = "";
            string where = "";

            string status = "";
            string ellipsis = "";

            int i = 0;
            foreach (NotificationSendStatus sendStatus in StatusList)
            {
                status = status + ellipsis + sendStatus.ToString();
                ellipsis = ", ";
                i++;
            }
            if (String.IsNullOrEmpty(status) == false)
            {
                whereClause = whereClause + where + "Status: " + status;
                where = ", ";
            }

            return whereClause;
        }

        /// <summary>
        /// The reader must carry SelectQuery's columns, since SetProperties also reads the joined
        /// ones.
        /// </summary>
        public ILoader GetObjectFromReader(DbDataReader reader)
        {
            Notification notification = new Notification();
            notification.SetProperties(reader);
            return notification;
        }

        /// <summary>
        /// Two nulls are equal and a single null is not; otherwise both must be Notification
        /// instances, as the casts throw for anything else, and equality depends on
        /// NotificationGuid alone.
        /// </summary>
        public bool IsEqual(object obj1, object obj2)
        {
            if (obj1 == null && obj2 == null)
                return true;
            if (obj1 == null || obj2 == null)
                return false;

            Notification criteria1 = (Notification)obj1;
            Notification criteria2 = (Notification)obj2;

            return criteria1.NotificationGuid.Equals(criteria2.NotificationGuid);
        }
        #endregion
        
        string title = "Notifications";
    }
}
