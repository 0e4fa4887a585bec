/*
 * Lets a notification rule watch the status of a dispatch. GetFieldList offers the single Dispatch
 * Status field, GetValueList its four status choices with their display text, and GetOperators
 * only Equals for it. CheckConditionStatic filters by whether the dispatch is being added, edited
 * or deleted, then compares current and original statuses through
 * NotificationSetupTrigger.CheckCondition.
 */
using GalnoBex.Controls;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class DispatchNotificationTrigger : INotificationTrigger
    {
        const string Field_DispatchStatus = "Dispatch Status";

        public List<string> GetFieldList()
        {
            return new List<string> { Field_DispatchStatus };
        }

        public List<ObjectHolder> GetValueList(string field)
        {
            List<ObjectHolder> values = new List<ObjectHolder>();
            // The statuses are listed in this fixed order without sorting; any other field yields
            // an empty list.
            if(field == Field_DispatchStatus)
            {
                values.Add(new ObjectHolder(DispatchStatus.Arrived, DispatchEnums.ToDisplay(DispatchStatus.Arrived)));
                values.Add(new ObjectHolder(DispatchStatus.CalledIn, DispatchEnums.ToDisplay(DispatchStatus.CalledIn)));
                values.Add(new ObjectHolder(DispatchStatus.Completed, DispatchEnums.ToDisplay(DispatchStatus.Completed)));
                values.Add(new ObjectHolder(DispatchStatus.Dispatched, DispatchEnums.ToDisplay(DispatchStatus.Dispatched)));
            }

            return values;
        }

        public List<NotificationConditionOperator> GetOperators(string field)
        {
            List<NotificationConditionOperator> operators = new List<NotificationConditionOperator>();

            if (field == Field_DispatchStatus)
            {
                operators.Add(NotificationConditionOperator.Equals);
            }
            else
            {
                operators.Add(NotificationConditionOperator.Equals);
                operators.Add(NotificationConditionOperator.GretterThan);
                operators.Add(NotificationConditionOperator.LessThan);
            }

            return operators;
        }

        public bool CheckCondition(object obj, object objOriginal, string fieldName, string triggerValue, NotificationTriggerAction action, NotificationConditionOperator oper)
        {
            return CheckConditionStatic(obj, objOriginal, fieldName, triggerValue, action, oper);
        }

        public static bool CheckConditionStatic(object obj, object objOriginal, string fieldName, string triggerValue, NotificationTriggerAction action, NotificationConditionOperator oper)
        {
            if(!(obj is Dispatch))
            {
                return false;
            }

            Dispatch item = (Dispatch)obj;

            Dispatch itemOriginal;
            // A missing original becomes a new Dispatch, so its default status is the baseline; an
            // original of any other type makes the check false, as does a null or non-Dispatch
            // obj.
            if(objOriginal == null)
            {
                itemOriginal = new Dispatch();
            }
            else if(!(objOriginal is Dispatch))
            {
                return false;
            }
            else
            {
                itemOriginal = (Dispatch)objOriginal;
            }

            // Add requires a dispatch that was not in the database before the notification, Edit
            // one that was and is not deleted, and Delete one marked deleted. AnyChange succeeds
            // at once for Add and Delete but goes on to the status comparison for Edit.
            switch(action)
            {
                case NotificationTriggerAction.Add:
                    if(item.InDatabaseBeforeNotification)
                    {
                        return false;
                    }

                    if(oper == NotificationConditionOperator.AnyChange)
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
                // All returns true as soon as Add, Edit or Delete, tried in that order, returns
                // true; a new dispatch checked with AnyChange stops at Add.
                case NotificationTriggerAction.All:
                    bool b = CheckConditionStatic(obj, objOriginal, fieldName, triggerValue, NotificationTriggerAction.Add, oper);
                    if (b)
                    {
                        return b;
                    }
                    b = CheckConditionStatic(obj, objOriginal, fieldName, triggerValue, NotificationTriggerAction.Edit, oper);
                    if(b)
                    {
                        return b;
                    }
                    b = CheckConditionStatic(obj, objOriginal, fieldName, triggerValue, NotificationTriggerAction.Delete, oper);
                    return b;
            }

            switch (fieldName)
            {
                case Field_DispatchStatus:
                    // Both statuses are turned into display text before the call, so the display
                    // forms, not the enum values, reach NotificationSetupTrigger.CheckCondition
                    // along with the unchanged trigger string.
                    return NotificationSetupTrigger.CheckCondition(DispatchEnums.ToDisplay(item.DispatchStatus), DispatchEnums.ToDisplay(itemOriginal.DispatchStatus), triggerValue, oper);
                case "": return false;
                default: return false;
            }
        }
    }
}
