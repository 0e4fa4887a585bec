/*
 * Describes the daily log fields a notification rule can test, and decides whether a saved daily
 * log meets such a rule. GetFieldList names the four fields. GetValueList supplies the choices for
 * one field: fixed Yes/No pairs, or the active types and sub types read from the control database.
 * GetOperators gives the operators allowed for a field. CheckCondition hands off to
 * CheckConditionStatic, which first filters by add, edit or delete state and then passes the
 * chosen field's current and original values to NotificationSetupTrigger.CheckCondition.
 */
using GalnoBex.Controls;
using System.Collections.Generic;
using System.Data.Common;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class DailyLogNotificationTrigger : INotificationTrigger
    {
        /// <summary>
        /// These strings are the keys matched in every switch below, so a caller must pass back
        /// exactly the text GetFieldList returned; any other text falls to a default case.
        /// </summary>
        const string Field_HighPriority = "High Priority";
        const string Field_ProcedureViolation = "Procedure Violation";
        const string Field_Type = "Type";
        const string Field_SubType = "Sub Type";

        public List<string> GetFieldList()
        {
            return new List<string> { Field_HighPriority, Field_ProcedureViolation, Field_Type, Field_SubType };
        }

        public List<ObjectHolder> GetValueList(string field)
        {
            // Only lists read from the database are sorted, so the Yes/No pairs keep Yes first; an
            // unknown field returns an empty list.
            bool sort = false;
            List<ObjectHolder> values = new List<ObjectHolder>();
            DbConnection con;
            switch (field)
            {
                case Field_HighPriority:
                    values.Add(new ObjectHolder(true, "Yes"));
                    values.Add(new ObjectHolder(false, "No"));
                    break;
                case Field_ProcedureViolation:
                    values.Add(new ObjectHolder(true, "Yes"));
                    values.Add(new ObjectHolder(false, "No"));
                    break;
                case Field_Type:
                    // The finally block releases the connection even when GetActiveList throws,
                    // and sort is set only after the rows were added.
                    con = Database2.ControlDatabaseFactory.CreateConnection();
                    try
                    {
                        values.AddRange(DailyLogType.GetActiveList(con, null));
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
                        values.AddRange(DailyLogSubType.GetActiveList(con, null));
                        sort = true;
                    }
                    finally
                    {
                        Database2.ControlDatabaseFactory.DisposeConnection(con);
                    }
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
                case Field_HighPriority:
                    operators.Add(NotificationConditionOperator.Equals);
                    break;
                case Field_ProcedureViolation:
                    operators.Add(NotificationConditionOperator.Equals);
                    break;
                case Field_Type:
                    operators.Add(NotificationConditionOperator.Equals);
                    break;
                case Field_SubType:
                    operators.Add(NotificationConditionOperator.Equals);
                    break;
                // Every daily log field is offered Equals alone; only a field name not listed
                // above gets Equals, GretterThan and LessThan.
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

        /// <summary>
        /// Returns false when obj is null or not a DailyLog, or when objOriginal is given but is
        /// not a DailyLog.
        /// </summary>
        public static bool CheckConditionStatic(object obj, object objOriginal, string fieldName, string triggerValue, NotificationTriggerAction action, NotificationConditionOperator oper)
        {
            if (!(obj is DailyLog))
            {
                return false;
            }

            DailyLog item = (DailyLog)obj;

            DailyLog itemOriginal;
            // With no original, a freshly constructed DailyLog stands in, so the original side of
            // each comparison holds that object's default values.
            if (objOriginal == null)
            {
                itemOriginal = new DailyLog();
            }
            else if (!(objOriginal is DailyLog))
            {
                return false;
            }
            else
            {
                itemOriginal = (DailyLog)objOriginal;
            }

            // The action filters by record state before any field is read. Add needs a record not
            // in the database before the notification, Edit one that was and is not deleted, and
            // Delete one that is deleted. For Add and Delete the AnyChange operator is met at
            // once, while Edit passes AnyChange on to the field comparison. An action value not
            // named here goes straight to the field comparison.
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
                // All tries Add, Edit and Delete in that order and returns the first true; for
                // example, an existing record now deleted, checked with AnyChange, fails Add (it
                // was in the database) and Edit (it is deleted) and passes Delete.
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

            // Boolean.Parse accepts only true or false text, ignoring case and surrounding spaces,
            // and throws for anything else including null, so a bad trigger value for the two flag
            // fields raises an exception rather than returning false; type and sub type pass the
            // trigger string unchanged.
            switch (fieldName)
            {
                case Field_HighPriority:
                    return NotificationSetupTrigger.CheckCondition(item.HighPriority, itemOriginal.HighPriority, Boolean.Parse(triggerValue), oper);
                case Field_ProcedureViolation:
                    return NotificationSetupTrigger.CheckCondition(item.ProceduralViolation, itemOriginal.ProceduralViolation, Boolean.Parse(triggerValue), oper);
                case Field_Type:
                    return NotificationSetupTrigger.CheckCondition(item.DailyLogTypeGUID, itemOriginal.DailyLogTypeGUID, triggerValue, oper);
                case Field_SubType:
                    return NotificationSetupTrigger.CheckCondition(item.DailyLogSubTypeGuid, itemOriginal.DailyLogSubTypeGuid, triggerValue, oper);
                case "":
                    return false;
                default:
                    return false;
            }
        }
    }
}
