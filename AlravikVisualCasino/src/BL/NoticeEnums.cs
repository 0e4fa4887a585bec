/*
 * Turns NotifyAttemptStatus values into display names and fills a ComboBox with one ComboBoxItem
 * per enum value, pairing that name with the value.
 */
using System;
using System.Windows.Forms;
using Renronia;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Summary description for NoticeEnums.
    /// </summary>
    public class NoticeEnums
    {
        public static String NotifyAttemptStatusToName(NotifyAttemptStatus notifyAttemptStatus)
        {
            switch(notifyAttemptStatus)
            {
                case NotifyAttemptStatus.NotSent:
                    return "Not Sent";
                case NotifyAttemptStatus.Sent:
                    return "Sent";
                case NotifyAttemptStatus.Failed:
                    return "Failed";
                // A value with no case here shows its enum identifier.
                default:
                    return notifyAttemptStatus.ToString();
            }
        }

        public static void InitNotifyAttemptStatusComboBox(ComboBox cb)
        {
            // Clearing first keeps repeated calls from duplicating the entries.
            cb.Items.Clear();
            foreach (NotifyAttemptStatus notifyAttemptStatus in Enum.GetValues(typeof(NotifyAttemptStatus)))
            {
                cb.Items.Add(new ComboBoxItem(NoticeEnums.NotifyAttemptStatusToName(notifyAttemptStatus), notifyAttemptStatus));
            }
        }
    }
}
