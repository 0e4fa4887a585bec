/*
 * A server record for one notification target: a type string (EMAIL, SMS and MOBILE constants are
 * given), an address, a history of strings, a success date kept as text, and an attempt count.
 */
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class NotificationBinder : IdObject
    {
        public const string TYPE_EMAIL = "EMAIL";
        public const string TYPE_SMS = "SMS";
        public const string TYPE_MOBILE = "MOBILE";

        public string notificationType { get; set; }
        public string notificationAddress { get; set; }
        public List<string> notificationHistory { get; set; }
        public string successDate { get; set; }
        public int attemptCount { get; set; }


        /// <summary>
        /// Sets id to an empty string instead of leaving it null.
        /// </summary>
        public NotificationBinder() : base()
        {
            id = "";
        }
    }
}
