/*
 * Starts one SinMessaging worker for each SIN setting stored for this machine and host mode, and
 * records start-up in the ServiceStatus row for ProcessName. InitPolling first calls
 * ClearMessaging, which stops both send and retrieve on every listed worker and empties the list,
 * so each call replaces the previous set. Settings with an empty property GUID only send; all
 * others send and retrieve. ForceSend passes the request on to every worker in the list. All state
 * is static and shared across the process.
 */
using Renronia.Data;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.BL.Licensing;
using GalnoBex.Data;
using GalnoBex.License;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Forms;

namespace Alravik.VisualCasino.Services
{
    public class SinPolling
    {
        private static bool isRunning = false;
        /// <summary>
        /// Holds the workers started by InitPolling; emptied by ClearMessaging.
        /// </summary>
        public static List<Alravik.VisualCasino.BL.SinMessaging> sinMessagingList = new List<Alravik.VisualCasino.BL.SinMessaging>();
        private static string ProcessName = "SIN Main Service";
        private static ServiceStatus serviceStatus;

        public static bool IsRunning => isRunning;

        public static void InitPolling(IDbConnectionFactory factory, string version, bool isService)
        {
            bool isProperties = false;

            ClearMessaging();
            List<Alravik.VisualCasino.BL.SinSetting> sinSettings;
            DbConnection connection;
            connection = factory.CreateConnection();
            try
            {
                serviceStatus = ServiceStatus.GetServiceStatus(connection, null, ProcessName);
                serviceStatus.Reset(Environment.MachineName);
                serviceStatus.LastStart = DateTime.Now;
                serviceStatus.CurrentMessage = "Starting SIN Polling";
                serviceStatus.Save(connection);

                // Settings are filtered by this machine's name and by whether the host runs as a
                // service.
                sinSettings = SinSetting.GetList(connection, null, Environment.MachineName, isService);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
            // A null list and an empty list both leave isProperties false and lead to the "not
            // setup" message.
            if (sinSettings != null)
            {
                foreach (Alravik.VisualCasino.BL.SinSetting setting in sinSettings)
                {
                    isProperties = true;
                    Alravik.VisualCasino.BL.SinMessaging sinMessaging =
                        new Alravik.VisualCasino.BL.SinMessaging(factory, setting, version);
                    // An empty property GUID gives a send-only worker.
                    if (setting.PropertyGuid.Equals(Guid.Empty))
                    {
                        sinMessaging.StartSend();
                    }
                    else
                    {
                        sinMessaging.StartSend();
                        sinMessaging.StartRetrieve();
                    }
                    // IsRunning becomes true only once at least one worker has been started.
                    isRunning = true;
                    sinMessagingList.Add(sinMessaging);
                }
            }

            connection = factory.CreateConnection();
            try
            {
                if (isProperties)
                {
                    serviceStatus.SaveSuccess(connection, null, "SIN Polling Started");
                }
                else
                {
                    // An unconfigured machine is still saved with SaveSuccess, not as an error.
                    serviceStatus.SaveSuccess(connection, null, "SIN Polling is not setup for this machine");
                }
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        public static void ClearMessaging()
        {
            foreach (Alravik.VisualCasino.BL.SinMessaging messaging in sinMessagingList)
            {
                // Both stop calls are made on each worker, whichever of send or retrieve it
                // started.
                messaging.StopSend();
                messaging.StopRetrieve();
            }
            sinMessagingList.Clear();
            isRunning = false;
        }

        public static void ForceSend()
        {
            foreach (Alravik.VisualCasino.BL.SinMessaging messaging in sinMessagingList)
            {
                messaging.ForceSend();
            }
        }
    }
}
