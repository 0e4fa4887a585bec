/*
 * Lists four comparison operators for notification conditions, numbered by position.
 */
namespace Alravik.VisualCasino.BL.Notifications
{
    public enum NotificationConditionOperator
    {
        Equals,
        LessThan,
        GretterThan,
        AnyChange
    }
}
