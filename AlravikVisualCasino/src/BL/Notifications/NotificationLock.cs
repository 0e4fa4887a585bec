/*
 * Marker object whose fixed LockString gives every sending pass one shared lock name.
 */
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class NotificationLock : ILockable
    {
        #region ILockable Members

        public bool Locked { get; set; }

        public string LockString
        {
            get { return "NotificationLock"; }
        }

        #endregion
    }
}
