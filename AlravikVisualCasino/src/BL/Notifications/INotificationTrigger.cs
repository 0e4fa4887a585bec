using System.Collections.Generic;
using System.Linq;
using GalnoBex.Controls;

namespace Alravik.VisualCasino.BL.Notifications
{
    /// <summary>
    /// Interface for classes that can be uised to initiate a notification based based upon
    /// of CRUD (Create, Read, Update, Delete) event
    /// <remarks>The class is initiated from the NotificationTrigger class.</remarks>
    /// </summary>
    public interface INotificationTrigger
    {
        /// <summary>
        /// The available fields that the class can use to trigger a notification
        /// </summary>
        /// <returns>List of field names</returns>
        List<string> GetFieldList();
        /// <summary>
        /// The available values for the fieldName
        /// </summary>
        /// <param name="field">the trigger field</param>
        /// <returns></returns>
        List<ObjectHolder> GetValueList(string field);
        /// <summary>
        /// The available operators that can be used for the fileName
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        List<NotificationConditionOperator> GetOperators(string field);
        /// <summary>
        /// Checks whether the fieldName and triggerValue are true, when using the operator
        /// </summary>
        /// <param name="obj">the object to check</param>
        /// <param name="objOriginal">the original or previous version of the object to check in a C|UD event</param>
        /// <param name="fieldName">the field to check</param>
        /// <param name="triggerValue">the value of the field specified</param>
        /// <param name="action">the object operation being checked</param>
        /// <param name="oper">the operator to use for comparison</param>
        /// <returns></returns>
        bool CheckCondition(object obj, object objOriginal, string fieldName, string triggerValue, NotificationTriggerAction action, NotificationConditionOperator oper);
    }
}
