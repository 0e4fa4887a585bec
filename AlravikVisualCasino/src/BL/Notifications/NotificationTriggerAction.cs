/*
 * Lists the trigger actions Add, Edit, Delete and All, numbered 0 to 3.
 */
namespace Alravik.VisualCasino.BL.Notifications
{
    public enum NotificationTriggerAction
    {
        Add,
        Edit,
        Delete,
        All
    }
}
