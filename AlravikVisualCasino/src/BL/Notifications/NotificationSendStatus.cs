/*
 * Lists send outcomes by position, with Error as the default 0.
 */
namespace Alravik.VisualCasino.BL.Notifications
{
    public enum NotificationSendStatus
    {
        Error,
        Sent,
        NotSent,
        Ignore
    }
}
