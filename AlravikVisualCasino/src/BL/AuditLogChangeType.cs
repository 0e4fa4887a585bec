/*
 * Numbers audit change kinds explicitly: Insert 0, Update 1, Delete 2, Read 3.
 */
namespace Alravik.VisualCasino.BL
{
    public enum AuditLogChangeType
    {
        Insert = 0,
        Update = 1,
        Delete = 2,
        Read = 3
    }
}
