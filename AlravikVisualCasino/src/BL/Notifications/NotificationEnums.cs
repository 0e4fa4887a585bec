/*
 * Turns notification enum values into display text. The object overload checks the runtime type
 * and hands NotificationConditionOperator and NotificationTriggerAction values to their typed
 * overloads. Anything else falls back to ToString, so a null argument throws
 * NullReferenceException.
 */
namespace Alravik.VisualCasino.BL.Notifications
{
    public class NotificationEnums : GalnoBex.Controls.IToDisplay
    {
        #region IToDisplay Members

        public string ToDisplay(object obj)
        {
            if (obj is NotificationConditionOperator)
            {
                return this.ToDisplay((NotificationConditionOperator)obj);
            }
            if (obj is NotificationTriggerAction)
            {
                return this.ToDisplay((NotificationTriggerAction)obj);
            }
            return obj.ToString();
        }

        public string ToDisplay(NotificationTriggerAction item)
        {
            return item.ToString();
        }
        public string ToDisplay(NotificationConditionOperator item)
        {
            // LessThan and GretterThan are labelled as inclusive comparisons; every other value
            // shows its enum name.
            switch (item)
            {
                case NotificationConditionOperator.Equals:
                    return item.ToString();
                case NotificationConditionOperator.LessThan:
                    return "Less Than or Equal";
                case NotificationConditionOperator.GretterThan:
                    return "Greater Than or Equal";
                case NotificationConditionOperator.AnyChange:
                    return "Any Change";
                default:
                    return item.ToString();
            }
        }
        #endregion
    }
}
