/*
 * Runs the two polling jobs that exchange SIN alerts with a remote server for one property, and
 * publishes their progress. RetrieveCallback and SendCallback each take a state object, as timer
 * or thread-pool callbacks do. Each opens a connection from ConnectionFactory, reads server
 * credentials from SinSetting, and writes each step to the SinLog table, to ServiceStatus when one
 * is set, and to ApplicationLogs. Both check the one ThreadIsWorking flag on entry and return at
 * once if it is set. Counters, CurrentStatus and the in-memory log sit behind a static lock, so a
 * UI thread can read them while a run updates them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
namespace Alravik.VisualCasino.BL
{
    public class SinLogging
    {
        /// <summary>
        /// These progress counters are read by the UI through the locked properties below. Each run
        /// sets them while it works and puts them back to zero only when it ends without an
        /// exception.
        /// </summary>
        private int sendTotal = 0;
        private int sendProgress = 0;
        private int retrieveTotal = 0;
        private int retrieveProgress = 0;
        /// <summary>
        /// This is static, so every instance shares it. It records whether the last retrieve
        /// finished, and it limits the error broadcast to the first failure after a success.
        /// </summary>
        private static bool lastRetrieveSuccess = true;
        /// <summary>
        /// One flag covers both callbacks. A call that finds it set returns without doing any work.
        /// </summary>
        private bool threadIsWorking = false;
        /// <summary>
        /// This in-memory history is capped at maxLogLength entries by AddLog.
        /// </summary>
        private List<string> logs = new List<string>();
        private string currentStatus = "";
        private int maxLogLength = 1000;
        /// <summary>
        /// This must be assigned before either callback runs. Both callbacks open and dispose their
        /// connection through it.
        /// </summary>
        private IDbConnectionFactory connectionFactory = null;
        /// <summary>
        /// This holds the server, station id, password and property name. The callbacks refetch it
        /// from the database during a run, so its values can change mid-run.
        /// </summary>
        private SinSetting sinSetting = null;
        public ServiceStatus ServiceStatus { get; set; }
        /// <summary>
        /// This is passed to SinMessaging.SendTest along with the credentials.
        /// </summary>
        private string version = null;

        //Locks
        private static readonly object lockObj = new object();

        //-------------------------------------------------------------------------------------------
        public bool ThreadIsWorking
        {
            get
            {
                lock (lockObj)
                {
                    return threadIsWorking;
                }
            }
            set
            {
                lock (lockObj)
                {
                    threadIsWorking = value;
                }
            }
        }
        //-------------------------------------------------------------------------------------------
        public static bool LastRetrieveSuccess
        {
            get
            {
                lock (lockObj)
                {
                    return lastRetrieveSuccess;
                }
            }
            set
            {
                lock (lockObj)
                {
                    lastRetrieveSuccess = value;
                }
            }
        }

        //-------------------------------------------------------------------------------------------
        public string CurrentStatus
        {
            get
            {
                lock (lockObj)
                {
                    return currentStatus;
                }
            }
            set
            {
                lock (lockObj)
                {
                    currentStatus = value;
                }
            }
        }

        //-------------------------------------------------------------------------------------------
        public void AddLog(string log)
        {
            lock (lockObj)
            {
                // Each entry is prefixed with the local time formatted by DateTime.ToString.
                logs.Add(DateTime.Now.ToString() + ": " + log);
                // Dropping the oldest entry after each add keeps the list at most maxLogLength
                // (1000) long. The 1001st add removes entry 0.
                if (logs.Count > maxLogLength)
                {
                    logs.RemoveAt(0);
                }
            }
        }

        //-------------------------------------------------------------------------------------------
        public List<string> GetLogs()
        {
            lock (lockObj)
            {
                // A copy is returned so callers can enumerate it outside the lock while AddLog
                // keeps changing the original.
                string[] copyLogs = new string[logs.Count];
                logs.CopyTo(copyLogs);
                return new List<string>(copyLogs);
            }
        }

        //-------------------------------------------------------------------------------------------
        public SinLogging(string version)
        {
            this.version = version;
        }

        //-------------------------------------------------------------------------------------------
        public IDbConnectionFactory ConnectionFactory
        {
            get
            {
                lock (lockObj)
                {
                    return connectionFactory;
                }
            }
            set
            {
                lock (lockObj)
                {
                    connectionFactory = value;
                }
            }
        }

        //-------------------------------------------------------------------------------------------
        public SinSetting SinSetting
        {
            // Unlike the other properties, this one is read and written without the lock.
            get
            {
                return sinSetting;
            }

            set
            {
                sinSetting = value;
            }
        }

        //-------------------------------------------------------------------------------------------
        public int SendTotal
        {
            get
            {
                lock (lockObj)
                {
                    return sendTotal;
                }
            }
            set
            {
                lock (lockObj)
                {
                    sendTotal = value;
                }
            }
        }

        //-------------------------------------------------------------------------------------------
        public int SendProgress
        {
            get
            {
                lock (lockObj)
                {
                    return sendProgress;
                }
            }
            set
            {
                lock (lockObj)
                {
                    sendProgress = value;
                }
            }
        }

        //-------------------------------------------------------------------------------------------
        public int RetrieveTotal
        {
            get
            {
                lock (lockObj)
                {
                    return retrieveTotal;
                }
            }
            set
            {
                lock (lockObj)
                {
                    retrieveTotal = value;
                }
            }
        }

        //-------------------------------------------------------------------------------------------
        public int RetrieveProgress
        {
            get
            {
                lock (lockObj)
                {
                    return retrieveProgress;
                }
            }
            set
            {
                lock (lockObj)
                {
                    retrieveProgress = value;
                }
            }
        }

        //***************************************************************************************
        public void RetrieveCallback(object stateInfo)
        {
            // Do nothing if we are already processing
            if (ThreadIsWorking) return;

            // The flag is set before the try, so only the finally and the catch blocks below clear
            // it. The early return further down still passes through the finally.
            ThreadIsWorking = true;
            try
            {
                // If CreateConnection throws, the inner finally is never entered, so the outer
                // catch is what clears ThreadIsWorking.
                DbConnection connection = connectionFactory.CreateConnection();
                try
                {
                    // Let Connection know we are trying to communicate with network
                    CurrentStatus = "SIN Rx - Querying for SIN Alerts (" + sinSetting.PropertyName + ")";
                    // The retrieve path logs only to the SinLog table through the open connection.
                    // It never writes to this class's in-memory log.
                    SinLog.AddLog(connection, CurrentStatus);
                    if (ServiceStatus != null)
                    {
                        ServiceStatus.SaveMessage(connection, null, CurrentStatus, true);
                    }

                    ApplicationLogs.AddLog("SIN SEND", CurrentStatus, LogLevel.Debug);

                    // Sin server settings
                    string server = sinSetting.SinServer;
                    // The credentials are read once here. Later server calls in this run use these
                    // local values, even if the test step below saves a new password.
                    string id = sinSetting.SinStationId;
                    string password = sinSetting.SinPassword;

                    //Get any changes to password
                    bool success;
                    // The test call also checks the credentials: a successful reply carries the
                    // account name and may carry a password.
                    string result = SinMessaging.SendTest(server, id, password, version, out success);

                    if (result.Contains("SUCCESS") && success)
                    {
                        // Split the response to extract username and password
                        string[] success2Split = { "SUCCESS", ":USERNAME=", ":PASSWORD=" };
                        // For example, "SUCCESS:USERNAME=abc:PASSWORD=xyz" splits to ["abc",
                        // "xyz"]. The markers and empty pieces are dropped, so index 0 is the
                        // account name and index 1, when present, is the password.
                        string[] success2Result = result.Split(success2Split, StringSplitOptions.RemoveEmptyEntries);

                        bool itemChanged = false;

                        //Refresh IN CASE the password was changed during processing
                        sinSetting.Fetch(connection, null, sinSetting.RecordID, SinSetting.GetPropertiesSelectFrom());

                        // The comparison runs against freshly fetched values, so a save happens
                        // only when the server's values differ from what the database holds.
                        if (sinSetting.SinAccountName != success2Result[0])
                        {
                            sinSetting.SinAccountName = success2Result[0];
                            itemChanged = true;
                        }

                        // check if password is returned and different
                        if (success2Result.Length > 1 && sinSetting.SinPassword != success2Result[1])
                        {
                            sinSetting.SinPassword = success2Result[1];
                            itemChanged = true;
                        }

                        // The setting is marked modified and saved only when the account name or
                        // password actually changed.
                        if (itemChanged)
                        {
                            sinSetting.SetModifiedFlag();
                            sinSetting.Save(connection);
                        }
                    }
                    else
                    {
                        // Do a fetch again as Tx might have updated password at this point
                        sinSetting.Fetch(connection, null, sinSetting.RecordID, SinSetting.GetPropertiesSelectFrom());

                        SinLog.AddLog(connection, "Error sending test SIN message - " + result + " (" + sinSetting.PropertyName + ")");
                        if (ServiceStatus != null)
                        {
                            ServiceStatus.SaveError(connection, null, "Error sending test SIN message - " + result + " (" + sinSetting.PropertyName + ")", true);
                        }

                        ApplicationLogs.AddLog("SIN RETRIEVE", "Error sending test SIN message - " + result + " (" + sinSetting.PropertyName + ")", LogLevel.Debug);

                        // Only the first failure after a success broadcasts to users. Later
                        // failures only log, until a retrieve reaches its end and sets the flag
                        // back to true.
                        if (LastRetrieveSuccess)
                        {
                            LastRetrieveSuccess = false;
                            UserMessageDb.BroadcastMessage(connection, null, "Error sending test SIN message - " + result, "SIN Error");
                        }
                        return; // Exit if the test fails
                    }
                    // Get a list of messages from the server
                    List<string> messageIds = SinMessaging.GetMessageIds(server, id, password, out success);
                    // Throwing hands control to the catch below, which logs the error and leaves
                    // LastRetrieveSuccess unchanged.
                    if (!success) throw new Exception("Could not retrieve message list");

                    //Handle new phonebook
                    if (messageIds.Contains("-1"))
                    {
                        CurrentStatus = "Receiving new phonebook (" + sinSetting.PropertyName + ")";
                        SinLog.AddLog(connection, CurrentStatus);
                        if (ServiceStatus != null)
                        {
                            ServiceStatus.SaveMessage(connection, null, "Receiving new phonebook (" + sinSetting.PropertyName + ")", false);
                        }
                        ApplicationLogs.AddLog("SIN RETRIEVE", "Receiving new phonebook (" + sinSetting.PropertyName + ")", LogLevel.Debug);
                        // Process the phonebook message
                        messageIds.Remove("-1"); // Remove the special ID
                        // The phonebook is fetched and acknowledged under the id "-1". If the
                        // fetch fails, nothing is acknowledged and the run carries on with the
                        // remaining ids.
                        string response = SinMessaging.SendGetMessageRequest(server, id, password, "-1", out success);
                        if (success)
                        {
                            List<SinPhonebook> sinPhonebookList = SinPhonebook.Parse(response);
                            // The call passes a null transaction, so each statement in
                            // UpdatePhonebook commits on its own.
                            SinPhonebookDb.UpdatePhonebook(connection, null, sinPhonebookList);
                            SinMessaging.SendMessageReceivedRequest(server, id, password, "-1", out success);
                        }
                    }

                    // Determine new messages
                    int index = 0;
                    // RetrieveTotal counts messages confirmed in this run, not the number of ids.
                    // It starts at zero and grows only in the confirmation branch.
                    RetrieveTotal = 0;
                    RetrieveProgress = index;

                    // Loop through retrieved message IDs
                    foreach (string id2 in messageIds)
                    {
                        index++;
                        // index is incremented first, so the first id reads "1 of N".
                        CurrentStatus = "Starting " + index.ToString() + " of " + messageIds.Count.ToString() + " SIN Alerts (" + sinSetting.PropertyName + ")";
                        SinLog.AddLog(connection, CurrentStatus);

                        // This status is only stored here. It is written to the logs once the
                        // message has been parsed.
                        CurrentStatus = "Receiving " + index.ToString() + " of " + messageIds.Count.ToString() + " SIN Alerts (" + sinSetting.PropertyName + ")";
                        // Update progress for UI
                        RetrieveProgress = index;

                        string message2 = SinMessaging.SendGetMessageRequest(server, id, password, id2, out success);
                        if (success)
                        {
                            // The transport can report success while the reply says FAILED. Such a
                            // reply is treated as an error for this id.
                            if (message2.StartsWith("FAILED"))
                            {
                                success = false;
                            }
                            else
                            {
                                SinLog.AddLog(connection, "Received Message for processing: " + message2.Length);
                            }
                        }

                        if (!success)
                        {
                            SinLog.AddLog(connection, "Error Retrieving SIN message " + id2 + " " + message2);
                            ApplicationLogs.AddLog("SIN RETRIEVE", "Error Retrieving SIN message " + id2, LogLevel.Debug);
                            // A skipped id is never confirmed to the server.
                            continue;
                        }

                        //Populate the alert and children
                        SinAlert sinAlert = new SinAlert();
                        SinChildren sinChildren = new SinChildren();
                        // The raw reply becomes the alert's MhtData, and the parsing below reads
                        // from that builder.
                        sinAlert.MhtData.Append(message2);

                        message2 = ""; // Clear temporary variable

                        // This fills both the alert and its children from the MHT text. If parsing
                        // fails, the alert is neither saved nor confirmed.
                        SinEntity.SetPropertiesFromMht(sinAlert, sinChildren, null, sinAlert.MhtData, out success);
                        if (!success)
                        {
                            SinLog.AddLog(connection, "Error Retrieving SIN message " + id2 + " (BAD DATA): " + sinAlert.MhtData);
                            ApplicationLogs.AddLog("SIN RETRIEVE", "Error Retrieving SIN message " + id2 + " (BAD DATA): " + sinAlert.MhtData, LogLevel.Debug);

                            continue;
                        }

                        SinLog.AddLog(connection, CurrentStatus);
                        if (ServiceStatus != null)
                        {
                            ServiceStatus.SaveMessage(connection, null, CurrentStatus, false);
                        }


                        // Additional Processing
                        sinAlert.Type = SinAlertType.New;
                        // The summaries are built from the parsed children before the alert is
                        // saved.
                        sinAlert.PrimaryNameSummary = sinChildren.GetPrimaryNameSummary(", ");
                        sinAlert.KeywordSummary = sinChildren.GetKeywordSummary(", ");
                        sinAlert.PropertyGuid = sinSetting.PropertyGuid;
                        sinAlert.PropertyName = sinSetting.PropertyName;
                        sinAlert.SetModifiedFlag();
                        // The alert is saved first so that its RecordID exists. The children are
                        // then saved under that RecordID.
                        sinAlert.Save(connection);
                        sinChildren.Save(connection, null, sinAlert.RecordID);

                        // Remove duplicates
                        sinAlert.DeleteDuplicates(connection, null);

                        // Receipt is confirmed to the server only after the alert and its children
                        // are stored. A message that fails to fetch or parse therefore stays
                        // unconfirmed.
                        string confirmationResponse = SinMessaging.SendMessageReceivedRequest(server, id, password, id2, out success);
                        if (confirmationResponse.IndexOf("SUCCESS") >= 0)
                        {
                            // Only confirmed messages count toward the broadcast total. For
                            // example, five ids with one failed parse give a total of 4.
                            RetrieveTotal++;
                            SinLog.AddLog(connection, "Message Confirmed");
                        }
                        else
                        {
                            SinLog.AddLog(connection, "Error receiving SIN Alert: " + confirmationResponse + " (" + sinSetting.PropertyName + ")");
                            if (ServiceStatus != null)
                            {
                                ServiceStatus.SaveError(connection, null, "Error receiving SIN Alert: " + confirmationResponse + " (" + sinSetting.PropertyName + ")", false);
                            }

                            ApplicationLogs.AddLog("SIN RETRIEVE", "Error receiving SIN Alert: " + confirmationResponse + " (" + sinSetting.PropertyName + ")", LogLevel.Debug);

                            continue;
                        }
                    }//End foreach id

                    // Nothing is broadcast when no message was confirmed.
                    if (RetrieveTotal > 0)
                    {
                        UserMessageDb.BroadcastMessage(connection, null, "Received " + RetrieveTotal.ToString() + " SIN Alerts", "SIN");
                    }

                    SinLog.AddLog(connection, "Completed receiving SIN Alerts (" + sinSetting.PropertyName + ")");
                    if (ServiceStatus != null)
                    {
                        ServiceStatus.SaveSuccess(connection, null, "Completed receiving SIN Alerts (" + sinSetting.PropertyName + ")");
                    }

                    ApplicationLogs.AddLog("SIN RETRIEVE", "Completed receiving SIN Alerts (" + sinSetting.PropertyName + ")", LogLevel.Debug);
                    RetrieveTotal = 0; // Reset counter
                    RetrieveProgress = 0; // Reset progress
                    // Reaching this point re-arms the one-time error broadcast.
                    LastRetrieveSuccess = true;
                }
                catch (Exception ex)
                {
                    // An exception leaves RetrieveTotal and RetrieveProgress at their last values
                    // and leaves LastRetrieveSuccess unchanged.
                    SinLog.AddLog(connection, "Exception receiving SIN Alerts: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n(" + sinSetting.PropertyName + ")");
                    if (ServiceStatus != null)
                    {
                        ServiceStatus.SaveError(connection, null, "Exception receiving SIN Alerts: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n(" + sinSetting.PropertyName + ")", true);
                    }
                    ApplicationLogs.AddLog("SIN RETRIEVE", "Exception receiving SIN Alerts: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n(" + sinSetting.PropertyName + ")", LogLevel.Debug);
                }
                finally
                {
                    // This runs after normal completion, after the early return and after the
                    // catch. It releases the connection and the busy flag before calling the
                    // SinMessaging hook.
                    connectionFactory.DisposeConnection(connection);
                    ThreadIsWorking = false;
                    SinMessaging.DoAfterRecieve();
                }
            }
            catch (Exception ex)
            {
                // This is reached when the connection cannot be created, or when the inner catch
                // or finally throws. With no connection, it clears the flag and logs to
                // ApplicationLogs only.
                ThreadIsWorking = false;
                ApplicationLogs.AddLog("SIN RETRIEVE", "Exception receiving callback SIN Alerts: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n(" + sinSetting.PropertyName + ")", LogLevel.Debug);
            }
        }

        //***************************************************************************************
        public void SendCallback(object stateInfo)
        {
            // RetrieveCallback uses the same flag, so on one instance a send is skipped while a
            // retrieve is running, and the reverse.
            if (ThreadIsWorking) return;

            ThreadIsWorking = true;
            try
            {
                DbConnection connection = connectionFactory.CreateConnection();
                try
                {
                    // Log 
                    CurrentStatus = "SIN Tx - Querying for SIN Alerts (" + sinSetting.PropertyName + ")";
                    SinLog.AddLog(connection, CurrentStatus);
                    if (ServiceStatus != null)
                    {
                        ServiceStatus.SaveMessage(connection, null, CurrentStatus, true);
                    }

                    ApplicationLogs.AddLog("SIN SEND", CurrentStatus, LogLevel.Debug);
                    // The credentials are read once for the whole batch.
                    string server = sinSetting.SinServer;
                    string id = sinSetting.SinStationId;
                    string password = sinSetting.SinPassword;

                    //Find records to send
                    List<SinAlert> sinAlertList = SinAlert.GetSinAlerts(connection, SinAlertType.Sending, sinSetting.PropertyGuid, true);

                    int index = 0;
                    // SendTotal is the number of alerts selected, not the number sent. The summary
                    // log below reports this count even when some alerts fail or are skipped.
                    SendTotal = sinAlertList.Count;
                    SendProgress = index;

                    //Begin sending
                    foreach (SinAlert sinAlert in sinAlertList)
                    {
                        index++;
                        CurrentStatus = "Sending " + index.ToString() + " of " + sinAlertList.Count.ToString() + " SIN Alerts (" + sinSetting.PropertyName + ")";
                        SinLog.AddLog(connection, CurrentStatus, sinAlert.RecordID);
                        if (ServiceStatus != null)
                        {
                            ServiceStatus.SaveMessage(connection, null, CurrentStatus, false);
                        }

                        //Tells the UI to show who we are currently processing
                        SendProgress = index;

                        //Lock the record
                        LockResult lockResult = default;
                        string lockMessage = default;
                        // If the lock fails, the alert is skipped without sending and keeps its
                        // Sending type.
                        if (!sinAlert.Lock(connection, ref lockResult, ref lockMessage))
                        {
                            SinLog.AddLog(connection, "Could not obtain lock on SIN Alert:" + lockMessage + " (" + sinSetting.PropertyName + ")", sinAlert.RecordID);
                            if (ServiceStatus != null)
                            {
                                ServiceStatus.SaveError(connection, null, "Could not obtain lock on SIN Alert:" + lockMessage + " (" + sinSetting.PropertyName + ")", false);
                            }
                            ApplicationLogs.AddLog("SIN SEND", "Could not obtain lock on SIN Alert:" + lockMessage + " (" + sinSetting.PropertyName + ")", LogLevel.Debug);

                            continue;
                        }
                        else
                        {
                            // The try/finally makes sure every alert that was locked gets
                            // unlocked, whatever the send does.
                            try
                            {
                                //Send the Message to the server
                                string response = SinMessaging.SendMessage(server, id, password, sinAlert.MhtData.ToString());

                                // Success is detected by the substring SUCCESS appearing anywhere
                                // in the reply.
                                if (response.IndexOf("SUCCESS") >= 0)
                                {
                                    // The new alert number is the run of digits right after the
                                    // "Valid/New SIN ID: " marker. For a reply containing
                                    // "Valid/New SIN ID: 4821 ok", the loop collects "4821" and
                                    // stops at the space.
                                    int searchIndex = response.IndexOf("Valid/New SIN ID: ") + "Valid/New SIN ID: ".Length;
                                    string sinAlertNumber = "";
                                    while (searchIndex < response.Length && char.IsNumber(response[searchIndex])) sinAlertNumber += response[searchIndex++];

                                    //Update SinAlert with new address and updated status to "Sent"
                                    sinAlert.Type = SinAlertType.Sent;
                                    // If the digit run is empty, int.Parse throws. The alert is
                                    // still unlocked in the finally, and the outer catch logs the
                                    // error, ending the batch.
                                    sinAlert.SinAlertNumber = int.Parse(sinAlertNumber);
                                    sinAlert.SetModifiedFlag();
                                    sinAlert.Save(connection);
                                    SinLog.AddLog(connection, "Sent SIN Alert (" + sinAlert.SinAlertNumber + " - " + sinAlert.PrimaryNameSummary + "): " + response + " (" + sinSetting.PropertyName + ")", sinAlert.RecordID);
                                    if (ServiceStatus != null)
                                    {
                                        ServiceStatus.SaveMessage(connection, null, "Sent SIN Alert (" + sinAlert.SinAlertNumber + " - " + sinAlert.PrimaryNameSummary + "): " + response + " (" + sinSetting.PropertyName + ")", false);
                                    }
                                }
                                else
                                {
                                    // Refresh settings before logging error
                                    sinSetting.Refresh(connection, null); // Refresh the state of the sinSetting from DB

                                    // On failure the alert is neither saved nor retyped, so it
                                    // stays of type Sending.
                                    SinLog.AddLog(connection, "Error sending SIN Alert (" + sinAlert.SinAlertNumber + " - " + sinAlert.PrimaryNameSummary + "): " + response + " (" + sinSetting.PropertyName + ")", sinAlert.RecordID);
                                    if (ServiceStatus != null)
                                    {
                                        ServiceStatus.SaveError(connection, null, "Error sending SIN Alert (" + sinAlert.SinAlertNumber + " - " + sinAlert.PrimaryNameSummary + "): " + response + " (" + sinSetting.PropertyName + ")", false);
                                    }

                                    ApplicationLogs.AddLog("SIN SEND", "Error sending SIN Alert (" + sinAlert.SinAlertNumber + " - " + sinAlert.PrimaryNameSummary + "): " + response + " (" + sinSetting.PropertyName + ")", LogLevel.Debug);
                                }
                            }
                            finally
                            {
                                sinAlert.Unlock(connection);
                            }
                        }//End if lock
                    }//End foreach sinAlertList

                    // This is the only write to the in-memory log in this class, so GetLogs
                    // returns only send summaries.
                    AddLog("Sent " + SendTotal.ToString() + " (" + sinSetting.PropertyName + ")");
                    SinLog.AddLog(connection, "Completed sending SIN Alerts (" + sinSetting.PropertyName + ")");
                    if (ServiceStatus != null)
                    {
                        ServiceStatus.SaveSuccess(connection, null, "Completed sending SIN Alerts (" + sinSetting.PropertyName + ")");
                    }

                    ApplicationLogs.AddLog("SIN SEND", "Completed sending SIN Alerts (" + sinSetting.PropertyName + ")", LogLevel.Debug);
                    // The counters go back to zero only on normal completion. After an exception
                    // they keep their last values.
                    SendTotal = 0;
                    SendProgress = 0;
                }
                catch (Exception ex)
                {
                    // Its possible a fetch exception could be wrong as we might have refreshed as part of sending
                    // Try one more fetch to see if the output actually caused the error
                    sinSetting.Refresh(connection, null); // Refresh the state of the sinSetting from DB

                    SinLog.AddLog(connection, "Exception sending SIN Alerts: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n(" + sinSetting.PropertyName + ")");
                    if (ServiceStatus != null)
                    {
                        ServiceStatus.SaveError(connection, null, "Exception sending SIN Alerts: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n(" + sinSetting.PropertyName + ")", true);
                    }
                    ApplicationLogs.AddLog("SIN SEND", "Exception sending SIN Alerts: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n(" + sinSetting.PropertyName + ")", LogLevel.Debug);
                }
                finally
                {
                    // As in the retrieve path, the connection is released and the flag cleared
                    // before the SinMessaging send hook is called.
                    connectionFactory.DisposeConnection(connection);
                    ThreadIsWorking = false;
                    SinMessaging.DoAfterSend();
                }
            }
            catch (Exception ex)
            {
                // This is reached when the connection cannot be created, or when the inner catch
                // or finally throws. It clears the flag and logs to ApplicationLogs only.
                ThreadIsWorking = false;
                ApplicationLogs.AddLog("SIN SEND", "Exception in send callback SIN Alerts: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n(" + sinSetting.PropertyName + ")", LogLevel.Debug);
            }
        }
    }
}
