/*
 * Defines which incident fields a notification rule may test, and checks a saved incident against
 * such a rule. The six fields are three yes/no flags, the incident type and sub type, and the
 * recovery or loss amount. GetValueList and GetOperators give the choices and operators per field,
 * with active types and sub types read from the control database. CheckConditionStatic screens the
 * incident's add, edit or delete state, then compares the field's current and original values
 * through NotificationSetupTrigger.CheckCondition.
 */
using GalnoBex.Controls;
using System.Collections.Generic;
using System.Data.Common;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class IncidentNotificationTrigger : INotificationTrigger
    {
        const string Field_ProcedureViolation = "Procedure Violation";
        const string Field_Type = "Type";
        const string Field_SubType = "Sub Type";
        const string Field_Police = "Police Involved";
        const string Field_GamingCommission = "Gaming Commission Notified";
        const string Field_RecoveryAmount = "Recovery / Loss Amount";

        public List<string> GetFieldList()
        {
            return new List<string> { Field_ProcedureViolation, Field_Type, Field_SubType, Field_Police, Field_GamingCommission, Field_RecoveryAmount };
        }

        public List<ObjectHolder> GetValueList(string field)
        {
            // Only the type and sub type lists, loaded from the database, are sorted; yes/no lists
            // keep Yes first, and Recovery / Loss Amount or an unknown field returns an empty
            // list.
            bool sort = false;
            List<ObjectHolder> values = new List<ObjectHolder>();
            DbConnection con;
            switch (field)
            {
                case Field_ProcedureViolation:
                    values.Add(new ObjectHolder(true, "Yes"));
                    values.Add(new ObjectHolder(false, "No"));
                    break;
                case Field_Type:
                    // The finally block disposes the connection even when GetActiveList throws;
                    // the sub type case below repeats this pattern.
                    con = Database2.ControlDatabaseFactory.CreateConnection();
                    try
                    {
                        values.AddRange(IncidentType.GetActiveList(con, null));
                        sort = true;
                    }
                    finally
                    {
                        Database2.ControlDatabaseFactory.DisposeConnection(con);
                    }
                    break;
                case Field_SubType:
                    con = Database2.ControlDatabaseFactory.CreateConnection();
                    try
                    {
                        values.AddRange(IncidentSubType.GetActiveList(con, null));
                        sort = true;
                    }
                    finally
                    {
                        Database2.ControlDatabaseFactory.DisposeConnection(con);
                    }
                    break;
                case Field_Police:
                    values.Add(new ObjectHolder(true, "Yes"));
                    values.Add(new ObjectHolder(false, "No"));
                    break;
                case Field_GamingCommission:
                    values.Add(new ObjectHolder(true, "Yes"));
                    values.Add(new ObjectHolder(false, "No"));
                    break;
                // The amount gets no predefined values, so its list stays empty.
                case Field_RecoveryAmount:
                    break;
            }

            if (sort)
            {
                values.Sort(new ObjectHolderComparer());
            }
            return values;
        }

        public List<NotificationConditionOperator> GetOperators(string field)
        {
            List<NotificationConditionOperator> operators = new List<NotificationConditionOperator>();

            switch (field)
            {
                case Field_ProcedureViolation:
                    operators.Add(NotificationConditionOperator.Equals);
                    break;
                case Field_Type:
                    operators.Add(NotificationConditionOperator.Equals);
                    break;
                case Field_SubType:
                    operators.Add(NotificationConditionOperator.Equals);
                    break;
                case Field_Police:
                    operators.Add(NotificationConditionOperator.Equals);
                    break;
                case Field_GamingCommission:
                    operators.Add(NotificationConditionOperator.Equals);
                    break;
                // Among the named fields, only the amount is offered GretterThan and LessThan;
                // unknown fields get the same three operators.
                case Field_RecoveryAmount:
                    operators.Add(NotificationConditionOperator.Equals);
                    operators.Add(NotificationConditionOperator.GretterThan);
                    operators.Add(NotificationConditionOperator.LessThan);
                    break;
                default:
                    operators.Add(NotificationConditionOperator.Equals);
                    operators.Add(NotificationConditionOperator.GretterThan);
                    operators.Add(NotificationConditionOperator.LessThan);
                    break;
            }

            return operators;
        }

        public bool CheckCondition(object obj, object objOriginal, string fieldName, string triggerValue, NotificationTriggerAction action, NotificationConditionOperator oper)
        {
            return CheckConditionStatic(obj, objOriginal, fieldName, triggerValue, action, oper);
        }

        public static bool CheckConditionStatic(object obj, object objOriginal, string fieldName, string triggerValue, NotificationTriggerAction action, NotificationConditionOperator oper)
        {
            // A null or non-Incident obj, or an original of another type, makes the check false.
            if (!(obj is Incident))
            {
                return false;
            }

            Incident item = (Incident)obj;

            Incident itemOriginal;
            // Without an original, a new Incident is the baseline, so each field is compared with
            // the default of a freshly constructed Incident.
            if (objOriginal == null)
            {
                itemOriginal = new Incident();
            }
            else if (!(objOriginal is Incident))
            {
                return false;
            }
            else
            {
                itemOriginal = (Incident)objOriginal;
            }

            // Add needs an incident not in the database before the notification, Edit one that was
            // and is not deleted, and Delete one marked deleted. AnyChange succeeds at once for
            // Add and Delete, but for Edit it is passed on to the field comparison. An action
            // value not named here skips the state checks entirely.
            switch (action)
            {
                case NotificationTriggerAction.Add:
                    if (item.InDatabaseBeforeNotification)
                    {
                        return false;
                    }

                    if (oper == NotificationConditionOperator.AnyChange)
                    {
                        return true;
                    }
                    break;
                case NotificationTriggerAction.Edit:
                    if (item.IsDeleted)
                    {
                        return false;
                    }
                    if (!item.InDatabaseBeforeNotification)
                    {
                        return false;
                    }
                    break;
                case NotificationTriggerAction.Delete:
                    if (!item.IsDeleted)
                    {
                        return false;
                    }

                    if (oper == NotificationConditionOperator.AnyChange)
                    {
                        return true;
                    }
                    break;
                // All checks Add, Edit and Delete in that order and stops at the first true. An
                // incident already in the database and not deleted fails Add, reaches the field
                // comparison under Edit, and, if that is false, fails Delete because it is not
                // deleted.
                case NotificationTriggerAction.All:
                    bool b = CheckConditionStatic(obj, objOriginal, fieldName, triggerValue, NotificationTriggerAction.Add, oper);
                    if (b)
                    {
                        return b;
                    }
                    b = CheckConditionStatic(obj, objOriginal, fieldName, triggerValue, NotificationTriggerAction.Edit, oper);
                    if (b)
                    {
                        return b;
                    }
                    b = CheckConditionStatic(obj, objOriginal, fieldName, triggerValue, NotificationTriggerAction.Delete, oper);
                    return b;
            }

            // The three flag fields run the trigger text through Boolean.Parse, which takes only
            // true or false in any case with spaces trimmed and throws on anything else, including
            // null; type, sub type and amount pass the trigger string unchanged.
            switch (fieldName)
            {
                case Field_ProcedureViolation:
                    return NotificationSetupTrigger.CheckCondition(item.IsProcedureViolation, itemOriginal.IsProcedureViolation, Boolean.Parse(triggerValue), oper);
                case Field_Type:
                    return NotificationSetupTrigger.CheckCondition(item.IncidentTypeGUID, itemOriginal.IncidentTypeGUID, triggerValue, oper);
                case Field_SubType:
                    return NotificationSetupTrigger.CheckCondition(item.IncidentSubTypeGUID, itemOriginal.IncidentSubTypeGUID, triggerValue, oper);
                case Field_Police:
                    return NotificationSetupTrigger.CheckCondition(item.IsPoliceInvolved, itemOriginal.IsPoliceInvolved, Boolean.Parse(triggerValue), oper);
                case Field_GamingCommission:
                    return NotificationSetupTrigger.CheckCondition(item.IsGamingCommissionNotified, itemOriginal.IsGamingCommissionNotified, Boolean.Parse(triggerValue), oper);
                case Field_RecoveryAmount:
                    return NotificationSetupTrigger.CheckCondition(item.RecoveryAmount, itemOriginal.RecoveryAmount, triggerValue, oper);
                case "": return false;
                default: return false;
            }
        }
    }
}
