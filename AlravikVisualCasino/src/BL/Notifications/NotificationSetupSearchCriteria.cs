/*
 * Describes a notification setup search. GetSQL supplies the base SELECT, GetWhereClause adds the
 * filters and their parameters, GetObjectFromReader turns each row into a NotificationSetup, and
 * IsEqual matches results by guid. The two filters are an optional Module and the hiding of
 * soft-deleted rows unless ShowDeleted is set.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class NotificationSetupSearchCriteria : ISearchCriteria
    {

        #region ISearchCriteria Members

        public Alravik.VisualCasino.BL.Modules.Module? Module { get; set; }

        public bool ShowDeleted { get; set; }


        private string title = "Notification Setup";
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }
        public bool ForAutoRefresh { get; set; }
        #endregion
        #region ICriteria Members

        public Guid SearchGuid { get; set; }

        public IDatabaseConnectionFactory Factory { get; set; }

        public string GetSQL()
        {
            NotificationSetup review = new NotificationSetup();
            return review.SelectQuery;

        }

        /// <summary>
        /// Joins the conditions with prepend, which switches from 'WHERE ' to a new line and 'AND '
        /// after the first. With Module unset and ShowDeleted true the result is empty; with Module
        /// set and ShowDeleted false it is the module test AND SavableStatus &lt;&gt; 'Deleted'.
        /// Module goes in as a parameter holding the enum name, while the status is written into
        /// the text.
        /// </summary>
        public string GetWhereClause(out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();
            string retval = "";
            string prepend = "WHERE ";
            if (Module.HasValue)
            {
                parameters.Add("Module", Module.Value.ToString());
                retval += prepend + @"NotificationSetups.Module = @Module

";
                prepend = @"
AND ";
            }
            if (!ShowDeleted)
            {
                retval += prepend + "NotificationSetups.SavableStatus <> '" + GalnoBex.Data.SavableStatus.Deleted.ToString() + "'";
                prepend = @"
AND ";

            }
            return retval;
        }

        /// <summary>
        /// Comma-separated summary for display, e.g. 'Show Deleted, Module: ' followed by
        /// ModuleEnums' text; empty when no option is set.
        /// </summary>
        public string GetOptionsDisplay()
        {
            string retval = "";
            string prepend = "";
            if (ShowDeleted)
            {
                retval += prepend + "Show Deleted";
                prepend = ", ";
            }
            if (Module.HasValue)
            {
                retval += prepend + "Module: " + Alravik.VisualCasino.BL.Modules.ModuleEnums.ToDisplay(Module.Value);
                prepend = ", ";
            }

            return retval;
        }

        public ILoader GetObjectFromReader(DbDataReader reader)
        {
            NotificationSetup notificationSetup = new NotificationSetup();
            notificationSetup.SetProperties(reader);
            return notificationSetup;
        }
        /// <summary>
        /// Two nulls are equal and one null is not; otherwise both must be NotificationSetup, or
        /// the casts throw InvalidCastException.
        /// </summary>
        public bool IsEqual(object obj1, object obj2)
        {
            if (obj1 == null && obj2 == null)
            {
                return true;
            }
            if (obj1 == null || obj2 == null)
            {
                return false;
            }
            NotificationSetup v1 = (NotificationSetup)obj1;
            NotificationSetup v2 = (NotificationSetup)obj2;
            return v1.NotificationSetupGuid.Equals(v2.NotificationSetupGuid);
        }
        #endregion
    }
}
