/*
 * Marks objects that can be locked and describe their lock.
 */
namespace GalnoBex.Data
{
    public interface ILockable
    {
        bool Locked { get;set; }
        string LockString { get; }
    }
}
