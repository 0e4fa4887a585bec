/*
 * Runs a background pass that emails every notification whose status is NotSent or Error, under a
 * shared database lock so only one pass proceeds at a time. SendNotifications schedules the pass
 * on a one-shot timer and keeps each timer in a static list. When WaitForNotifications is true,
 * the caller disposes and waits on those timers; otherwise the pass disposes the list itself when
 * it finishes. For each notification, attachments are exported to files and sent with the email,
 * and the files are deleted before the next one. The notification is then saved with its new
 * status and attempt count.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;
using System.Threading;
using GalnoBex.Utils;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using Alravik.VisualCasino.BL.Modules;
using System.IO;
using System.Net.Mail;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class NotificationAttempt
    {
        static Timer startSendNotifications = null;
        /// <summary>
        /// Keeps scheduled timers alive until they are disposed; every access locks the list
        /// because callbacks run on pool threads.
        /// </summary>
        static List<Timer> startSendNotificationList = new List<Timer>();

        public static bool WaitForNotifications = false;

        public static void SendNotifications()
        {
            SendNotifications(Database2.ControlDatabaseFactory);
        }

        public static void SendNotifications(IDatabaseConnectionFactory factory)
        {
            if (startSendNotifications != null)
                startSendNotifications = null;

            // A due time of 0 and a period of Infinite make the callback run once, immediately, on
            // a thread-pool thread, with the factory as its state.
            startSendNotifications = new Timer(new TimerCallback(StartSendNotifications), factory, 0, Timeout.Infinite);
            lock (startSendNotificationList)
                startSendNotificationList.Add(startSendNotifications);

            // When waiting, the caller's thread goes through DisposeAndWait and the list is
            // cleared here, which is why the callback disposes timers only when this flag is
            // false.
            if (WaitForNotifications)
            {
                lock (startSendNotificationList)
                {
                    GalnoBex.Threading.ThreadHelper.DisposeAndWait(startSendNotificationList);
                    startSendNotificationList.Clear();
                }
            }
        }

        /// <summary>
        /// Checked before each notification to stop the current pass. It is reset once the lock is
        /// taken, so a value set before a pass starts does not stop that pass.
        /// </summary>
        public static bool CancelNotifications { get; set; }

        private static void StartSendNotifications(object state)
        {
            try
            {
                NotificationLock l_NotificationLock = new NotificationLock();

                IDatabaseConnectionFactory factory = (IDatabaseConnectionFactory)state;
                DbConnection connection = factory.CreateConnection();
                try
                {
                    DbTransaction trans = null;
                    // The lock is taken without a transaction; if another pass holds it, this one
                    // logs and returns, and the finally still disposes the connection.
                    if (LockableHelper.Lock(l_NotificationLock, connection, trans) == false)
                    {
                        ApplicationLogs.AddLog("Notification.SendNotifications", "SendMail failed: Locked", LogLevel.Debug);
                        return;
                    }
                    CancelNotifications = false;

                    //Get Notifications
                    string addWhere = @"WHERE Notifications.SendStatus IN ('Error', 'NotSent')
ORDER BY Notifications.NotificationCommonGuid";

                    // Ordered by NotificationCommonGuid, so notifications that share attachments
                    // are processed one after another.
                    List<Notification> l_Notifications = LoadableExtensions.GetList<Notification>(connection, trans, addWhere, new Dictionary<string, object>());

                    List<string> attachments = new List<string>();
                    string directoryLocation = "";
                    foreach (Notification notification in l_Notifications)
                    {
                        try
                        {
                            // Breaking here exits before Save, so the current notification keeps
                            // its stored state, and it and the rest remain NotSent or Error for a
                            // later pass.
                            if (CancelNotifications)
                            {
                                ApplicationLogs.AddLog("Notification.SendNotifications", "SendNotifications was Cancelled", LogLevel.Debug);
                                break;
                            }

                            string message = "";
                            // Incremented before anything can fail, and Save runs after the
                            // try/catch, so every attempt except a cancelled one is counted.
                            notification.AttemptCount++;

                            //Get Attachments - Could be slow
                            foreach (string fileName in attachments)
                                System.IO.File.Delete(fileName);
                            // The previous notification's files are deleted just before the list
                            // is cleared and refilled with this one's exported paths; an empty
                            // directoryLocation is passed through to the export.
                            attachments.Clear();
                            notification.GetNotificationAttachments(connection, trans, directoryLocation, out attachments);

                            //Send Email
                            List<MailAddress> toMailAddress = new List<MailAddress>();
                            // MailAddress throws for an empty or malformed address, and the catch
                            // below turns that into an Error status.
                            toMailAddress.Add(new MailAddress(notification.ToEmail));

                            bool sent = EmailSetting.SendEmail(connection, trans,
                                notification.Subject, notification.Body,
                                toMailAddress, attachments, out message);

                            // A failed send is set to Error, which the next pass selects again;
                            // only Sent drops out of the selection.
                            if (sent)
                                notification.SendStatus = NotificationSendStatus.Sent;
                            else
                            {
                                notification.SendStatus = NotificationSendStatus.Error;
                                ApplicationLogs.AddLog("Notification.SendNotifications", "SendMail failed: " + message, LogLevel.Debug);
                            }
                        }
                        catch (Exception e)
                        {
                            notification.SendStatus = NotificationSendStatus.Error;
                            ApplicationLogs.AddLog("Notification.SendNotifications",
                                "Exception: " + e.Message + ": " + e.StackTrace, LogLevel.Debug);
                        }
                        // Runs after both success and exception, persisting the status and
                        // AttemptCount.
                        notification.Save(connection, trans);
                        
                    }

                    //Remove Attachments
                    foreach (string fileName in attachments)
                        System.IO.File.Delete(fileName);
                    // The last notification's files are removed here, since the loop only deletes
                    // those of the previous notification.
                    attachments.Clear();

                    LockableHelper.Unlock(l_NotificationLock, connection, trans);
                }
                finally
                {
                    factory.DisposeConnection(connection);
                }

                // When no caller is waiting, the pass disposes all scheduled timers, including its
                // own, and clears the list.
                if (WaitForNotifications == false)
                {
                    lock (startSendNotificationList)
                    {
                        GalnoBex.Threading.ThreadHelper.DisposeAll(startSendNotificationList);
                        startSendNotificationList.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog("Notification.SendNotifications",
                    "Exception: " + e.Message + ": " + e.StackTrace, LogLevel.Debug);
            }
        }
    }
}
