/*
 * Builds an optional WHERE clause and its matching parameter dictionary for searching
 * LoginTrackers, on top of LoginTracker's SelectQuery. A filter is included only when it is set: a
 * non-empty UserGuid or PropertyGuid, or a non-empty status list. WhereClauseSQL and GetParameters
 * test the same conditions, so every placeholder in the SQL has a value.
 */
using Renronia;
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL.LoginTracking
{
    public class LoginTrackerSearchCriteria
    {
        public Guid UserGuid = Guid.Empty;
        public Guid PropertyGuid = Guid.Empty;
        public List<LoginStatus> LoginStatusSet = new List<LoginStatus>();
        public string SQL
        {
            get
            {
                var loginTracker = new LoginTracker();
                return loginTracker.SelectQuery + @"
" + WhereClauseSQL;
            }
        }

        public string WhereClauseSQL
        {
            get
            {
                string sql = "";
                //User Guid
                if (!UserGuid.Equals(Guid.Empty))
                {
                    // Matches sessions the user owns as well as sessions the user kicked.
                    sql = sql.AddToken("(LoginTrackers.UserGuid = @UserGuid OR LoginTrackers.KickedByUserGuid = @UserGuid)", " AND ");
                }

                //PropertyGuid
                if (!PropertyGuid.Equals(Guid.Empty))
                {
                    // Filters on the tracked user's property from the Users join, not on a
                    // LoginTrackers column.
                    sql = sql.AddToken("Users.PropertyGuid = @PropertyGuid", " AND ");
                }

                //Status
                if (LoginStatusSet.Count > 0)
                {
                    string statusSQL = "";
                    string sep = "";
                    foreach (var item in LoginStatusSet)
                    {
                        // Each status becomes a parameter named after its enum member. For
                        // example, [LoggedIn, Expired] gives "LoginTrackers.LoginStatus IN
                        // (@LoggedIn, @Expired)".
                        statusSQL = statusSQL + sep + "@" + item.ToString();
                        sep = ", ";
                    }
                    sql = sql.AddToken("LoginTrackers.LoginStatus IN (" + statusSQL + ")", " AND ");
                }

                // When no filter is set, the clause stays empty and SQL returns every tracker.
                if (!String.IsNullOrEmpty(sql))
                {
                    sql = "WHERE " + sql;
                }

                return sql;
            }
        }

        public Dictionary<string, object> GetParameters()
        {
            Dictionary<string, object> list = new Dictionary<string, object>();
            if (!UserGuid.Equals(Guid.Empty))
            {
                list.Add("UserGuid", UserGuid);
            }
            if (!PropertyGuid.Equals(Guid.Empty))
            {
                list.Add("PropertyGuid", PropertyGuid);
            }
            foreach (var item in LoginStatusSet)
            {
                // Each value is the status name, matching how statuses are stored. A duplicate
                // status in LoginStatusSet makes Dictionary.Add throw.
                list.Add(item.ToString(), item.ToString());
            }
            return list;
        }
    }
}
