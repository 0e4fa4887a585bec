/*
 * Describes a search over notification setup recipients, with filters for module, the parent
 * setup's status, the recipient's status and clearance groups. It reuses the recipient's
 * SelectQuery as the base SQL and adds a WHERE clause with named parameters. Each result row
 * becomes a NotificationSetupRecipient through SetProperties, and results are matched by their
 * Guid.
 */
using Alravik.VisualCasino.BL.Modules;
using GalnoBex.Data;
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL.Notifications
{

    public class NotificationSetupRecipientSearchCriteria : ISearchCriteria
    {

        private string title = "Notification Setup Recipients";
        /// <summary>
        /// The defaults limit an unchanged search to active recipients of active setups in the
        /// Incident module, with no clearance filter.
        /// </summary>
        public NotificationSetupRecipientSearchCriteria()
        {
            ParentSavableStatus = GalnoBex.Data.SavableStatus.Active;
            SavableStatus = GalnoBex.Data.SavableStatus.Active;
            Module = Modules.Module.Incident;            
            ClearanceGroupGuids = new List<Guid>();            
        }        
        public SavableStatus? ParentSavableStatus { get; set; }        
        public SavableStatus? SavableStatus { get; set; }
        public Module? Module { get; set; }
        public List<Guid> ClearanceGroupGuids { get; set;}
        public string Title { get { return title; } set { title = value; } }
        public bool ForAutoRefresh { get; set; }

        public Guid SearchGuid { get; set; }

        public IDatabaseConnectionFactory Factory { get; set; }

        public string GetSQL()
        {
            // The instance is created only to read its SelectQuery text.
            NotificationSetupRecipient r = new NotificationSetupRecipient();
            return r.SelectQuery;
        }
        /// <summary>
        /// Each filter that is set adds one condition, joined with AND. Enum values are bound as
        /// their name text, and the parameter keys are written without the leading @. When no
        /// filter is set, this returns an empty string and an empty dictionary.
        /// </summary>
        public string GetWhereClause(out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();

            string whereClause = "";
            string conditional = "WHERE ";
            string separator = "\r\nAND ";

            if (Module.HasValue)
            {
                whereClause += conditional + "NotificationSetups.Module = @Module";
                conditional = separator;
                parameters.Add("Module", Module.Value.ToString());
            }

            if (ParentSavableStatus.HasValue)
            {
                whereClause += conditional + "NotificationSetups.SavableStatus = @ParentSavableStatus";
                conditional = separator;
                parameters.Add("ParentSavableStatus", ParentSavableStatus.Value.ToString());
            }
            if (SavableStatus.HasValue)
            {
                whereClause += conditional + "NotificationSetupRecipients.SavableStatus = @SavableStatus";
                conditional = separator;
                parameters.Add("SavableStatus", SavableStatus.Value.ToString());
            }

            // ClearanceGroupGuids must not be null here. For example, with two Guids the clause
            // ends with IN (@Clearance0, @Clearance1) and adds keys Clearance0 and Clearance1.
            if (this.ClearanceGroupGuids.Count > 0)
            {
                string whereIN = "";
                string comma = "";
                for (int i = 0; i < ClearanceGroupGuids.Count; i++)
                {
                    whereIN += comma + "@Clearance" + i.ToString();
                    comma = ", ";
                    parameters.Add("Clearance" + i.ToString(), this.ClearanceGroupGuids[i]);
                }

                // Keeps a recipient only when its user belongs to a group that is linked to one of
                // the listed clearance groups.
                whereClause += conditional + @"EXISTS (SELECT * FROM ClearanceGroupGroups
INNER JOIN Groups
	INNER JOIN UserGroups
	ON UserGroups.GroupGUID = Groups.GroupGUID
ON Groups.GroupGUID = ClearanceGroupGroups.GroupGuid
WHERE UserGroups.UserGUID = NotificationSetupRecipients.UserGuid
AND ClearanceGroupGroups.ClearanceGroupGUID IN (" + whereIN + @") )";
                conditional = separator;
            }
            return whereClause;
        }
        /// <summary>
        /// ParentSavableStatus does not appear in this summary. With a module, Active and two
        /// groups, the parts read ", Active" and ", 2 Permission groups", each with a doubled space
        /// after the comma.
        /// </summary>
        public string GetOptionsDisplay()
        {
            string opts = "";
            string sep = "";
            string separator = ", ";

            if (Module.HasValue)
            {
                opts += sep + "Module: " + ModuleEnums.ToDisplay(Module.Value);
                sep = separator;
            }

            if (SavableStatus.HasValue)
            {
                opts += sep + " " + SavableStatus.ToString();
                sep = separator;
            }

            if (this.ClearanceGroupGuids.Count > 0)
            {
                opts += sep + " " + this.ClearanceGroupGuids.Count.ToString() + " Permission groups";                
                sep = separator;
            }

            return opts;
        }

        public ILoader GetObjectFromReader(System.Data.Common.DbDataReader reader)
        {
            NotificationSetupRecipient r = new NotificationSetupRecipient();
            r.SetProperties(reader);
            return r;
        }

        /// <summary>
        /// Casting throws if either object is not a NotificationSetupRecipient. Two unsaved
        /// recipients compare equal because both Guids are empty.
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
            NotificationSetupRecipient nsr1 = (NotificationSetupRecipient)obj1;
            NotificationSetupRecipient nsr2 = (NotificationSetupRecipient)obj2;
            return nsr1.NotificationSetupRecipientGuid.Equals(nsr2.NotificationSetupRecipientGuid);
        }
    }


}
