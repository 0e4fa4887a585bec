/*
 * Fixes attempt states as NotSent 0, Sent 1, Failed 2.
 */
namespace Alravik.VisualCasino.BL
{
    public enum NotifyAttemptStatus
    {
        NotSent = 0,
        Sent = 1,
        Failed = 2
    }
}
