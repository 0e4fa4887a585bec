/*
 * Runs a once-a-minute timer that decides whether to start a background CID web update, and
 * records each step in a shared ServiceStatus row and the application log. InitPolling must run
 * first. It stops any earlier timer and thread, loads the license, and resets the status for this
 * machine. It then picks a property for the web-update module, wires the thread's Progress and
 * Completed handlers, and starts the timer. Each tick re-reads licensing and settings, compares
 * server time with the last update, and starts the thread only when the interval has passed and
 * the settings name this machine and host mode. All state is static and shared across the process.
 */
using Renronia.Data;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.BL.Licensing;
using GalnoBex.Data;
using GalnoBex.License;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Data.Common;
using System.Threading;

namespace Alravik.VisualCasino.Services
{
    public class CIDPolling
    {
        /// <summary>
        /// Set at the end of InitPolling's setup and cleared by ClearMessaging; read from outside
        /// only through IsRunning.
        /// </summary>
        private static bool isRunning = false;
        /// <summary>
        /// These three flags are recomputed by CidChecking on every timer tick.
        /// </summary>
        private static bool isLicensed = false;
        private static bool isPollingEnabled = false;
        private static bool isCorrectMachine = false;
        /// <summary>
        /// Tells whether the host runs as a service; compared with the setting's IsService so only
        /// the host in the matching mode polls.
        /// </summary>
        private static bool isService = false;
        /// <summary>
        /// Kept so the thread's event handlers, which receive no state argument, can open
        /// connections.
        /// </summary>
        private static IDbConnectionFactory factory = null;
        private static string ProcessName = "CID Main Service";
        /// <summary>
        /// Single settings object, refilled by CidChecking on each tick and then read by
        /// ProcessTimer for the interval, machine name and mode.
        /// </summary>
        private static CidWebSetting cidWebSetting = new CidWebSetting();
        private static CidWebUpdateBackgroundThread cidWebThread = null;
        private static Timer cidTimer;
        /// <summary>
        /// Created in InitPolling and written by ProcessTimer and both handlers, so none of them
        /// can run before InitPolling has set it.
        /// </summary>
        private static ServiceStatus serviceStatus;

        public static bool IsRunning => isRunning;

        /// <summary>
        /// Passes Guid.Empty as the property GUID to LoadLicense.
        /// </summary>
        public static void InitPolling(IDbConnectionFactory factory, bool isService)
        {
            InitPolling(factory, Guid.Empty, isService);
        }

        public static void InitPolling(IDbConnectionFactory factory, Guid propertyGuid, bool isService)
        {
            CIDPolling.isService = isService;
            CIDPolling.factory = factory;
            // Disposes any timer left from an earlier call and stops the old thread, so calling
            // InitPolling again does not leave two timers firing.
            ClearMessaging();
            var connection = factory.CreateConnection();
            try
            {
                VisualCasinoLicensing.LoadLicense(connection, propertyGuid, null, null);
                serviceStatus = ServiceStatus.GetServiceStatus(connection, null, ProcessName);
                // The status row is reset for this machine before the start time and message are
                // written and saved.
                serviceStatus.Reset(Environment.MachineName);
                serviceStatus.LastStart = DateTime.Now;
                serviceStatus.CurrentMessage = "Starting CID Polling";
                serviceStatus.Save(connection);
                ApplicationLogs.AddLog("CID Polling", "Starting CID Polling", LogLevel.Debug);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }

            // The first license that IsIssuedModuleSingle accepts for the web-update module wins
            // because of the break. If none matches, CurrentPropertyGuid keeps whatever value it
            // already had.
            foreach (VisualCasinoLicensing license in VisualCasinoLicensing.VisualCasinoLicenses)
            {
                if (VisualCasinoLicensing.IsIssuedModuleSingle(license, VisualCasinoLicensing.CidWebUpdateModule))
                {
                    VisualCasinoLicensing.CurrentPropertyGuid = license.PropertyGuid;
                    break;
                }
            }
            // The handlers attached below write to serviceStatus through the stored factory
            // whenever the thread reports progress or completion.
            cidWebThread = CidWebUpdateBackgroundThread.GetThread(factory, VisualCasinoLicensing.VisualCasinoLicense.CustomerCode);
            cidWebThread.Completed += new Renronia.UpdateEventEventHandler(cidWebThread_Completed);
            cidWebThread.Progress += new Renronia.UpdateEventEventHandler(cidWebThread_Progress);
            // The factory is passed as timer state, and ProcessTimer casts it back. The first tick
            // comes after 60,000 ms, then every 60,000 ms after that.
            cidTimer = new Timer(new TimerCallback(ProcessTimer), factory, 1000 * 60, 1000 * 60);
            isRunning = true;
            connection = factory.CreateConnection();
            try
            {
                // LastEnd here marks the end of start-up, not the end of an update.
                serviceStatus.LastEnd = DateTime.Now;
                serviceStatus.CurrentMessage = "CID Polling Started";
                serviceStatus.Save(connection);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// Setup checks
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="isService"></param>
        private static void CidChecking(IDbConnectionFactory factory, bool isService)
        {
            var connection = factory.CreateConnection();
            try
            {
                isLicensed = VisualCasinoLicensing.HasAccessAnyProperty(VisualCasinoLicensing.CidWebUpdateModule);
                if (isLicensed)
                {
                    isLicensed = CidWebUpdater.IsCidLicenced(factory);
                }
                cidWebSetting.Fetch(connection, null, CidWebSetting.GetPropertiesSelectFrom());
                isPollingEnabled = cidWebSetting.PollingEnabled && cidWebSetting.IsService == isService;
                isCorrectMachine = Environment.MachineName.Equals(cidWebSetting.PollingMachine, StringComparison.OrdinalIgnoreCase);

            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        public static void ClearMessaging()
        {
            if (cidTimer != null)
            {
                cidTimer.Change(Timeout.Infinite, Timeout.Infinite);
                cidTimer.Dispose();
                cidTimer = null;
            }
            if (cidWebThread != null)
            {
                cidWebThread.Stop();
            }
            isRunning = false;
        }

        /// <summary>
        /// Timer callback, run on a thread-pool thread. A tick is skipped while the update thread
        /// is busy, so one update never overlaps another.
        /// </summary>
        private static void ProcessTimer(object stateInfo)
        {
            IDbConnectionFactory factory = (IDbConnectionFactory)stateInfo;
            if (cidWebThread.IsBusy)
            {
                return;
            }

            bool doCidPolling = false;
            bool logNoPolling = false;
            try
            {
                // Refreshes licensing and cidWebSetting from the database. The interval and
                // machine checks below read that refreshed setting.
                CidChecking(factory, isService);

                var connection = factory.CreateConnection();
                try
                {
                    Guid propertyGuid;
                    // The last update time is compared with the database server's clock, not the
                    // local one. For example, with lastUpdate 10:00 and server time 10:45 the span
                    // is 45 minutes. With PollingInterval 30, the machine check runs; with 60,
                    // nothing happens on this tick.
                    DateTime lastUpdate = CidWebUpdate.LastUpdate(connection, null, out propertyGuid);
                    DateTime currentDate = SQLUtils.GetServerDateTime(connection);
                    TimeSpan span = currentDate.Subtract(lastUpdate);
                    // Every tick saves the values behind its decision as a status message.
                    serviceStatus.SaveMessage(connection, null, "ProcessTimer: " +
                        "currentDate: " + currentDate.ToString() + ", " +
                        "lastUpdate: " + lastUpdate.ToString() + ", " +
                        "span.TotalMinutes: " + span.TotalMinutes.ToString() + ", " +
                        "cidWebSetting.PollingInterval: " + cidWebSetting.PollingInterval.ToString());
                    if (span.TotalMinutes > cidWebSetting.PollingInterval)
                    {
                        // Polling requires all three: polling enabled, a case-insensitive match on
                        // the machine name, and the same service mode as this host.
                        doCidPolling = cidWebSetting.PollingEnabled && Environment.MachineName.Equals(cidWebSetting.PollingMachine, StringComparison.OrdinalIgnoreCase) && cidWebSetting.IsService == isService;
                        serviceStatus.SaveMessage(connection, null, "ProcessTimer: doCidPolling:" + doCidPolling.ToString());
                        if (!doCidPolling)
                        {
                            logNoPolling = true;
                            // The finally block still disposes the connection before the method
                            // returns.
                            return;
                        }

                        doCidPolling = true;
                    }
                }
                finally
                {
                    factory.DisposeConnection(connection);
                }

                if (doCidPolling)
                {
                    // The start status is saved and its connection released before the thread is
                    // started.
                    var connection2 = factory.CreateConnection();
                    try
                    {
                        serviceStatus.LastStart = DateTime.Now;
                        serviceStatus.CurrentMessage = "Starting CID Updates";
                        serviceStatus.Save(connection2);
                        ApplicationLogs.AddLog("CID Polling", "Starting CID Updates", LogLevel.Debug);
                    }
                    finally
                    {
                        factory.DisposeConnection(connection2);
                    }
                    cidWebThread.Start();
                }
                else if (logNoPolling)
                {

                    var connection3 = factory.CreateConnection();
                    try
                    {
                        serviceStatus.SaveError(connection3, null, "No CID Polling setup for this machine");
                        ApplicationLogs.AddLog("CID Polling", "No CID Polling setup for this machine", LogLevel.Debug);
                    }
                    finally
                    {
                        factory.DisposeConnection(connection3);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged at Debug level and swallowed, so the timer keeps firing
                // and the next tick tries again.
                ApplicationLogs.AddLog("Exception CIDPolling.ProcessTimer(Object stateInfo)", ex.Message, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Error reports go to both SaveError and the log; other reports only update the status
        /// message. For example, StatusDisplay "Updating" with Progress 3 and Total 10 saves
        /// "Updating (3 of 10)".
        /// </summary>
        private static void cidWebThread_Progress(object sender, Renronia.UpdateEventArgs e)
        {
            var connection = factory.CreateConnection();
            try
            {
                if (e.IsError)
                {
                    serviceStatus.SaveError(connection, null, e.StatusDisplay + " (" + e.Progress + " of " + e.Total + ")");
                    ApplicationLogs.AddLog("CID Polling", e.StatusDisplay + " (" + e.Progress + " of " + e.Total + ")", LogLevel.Debug);
                }
                else
                {
                    serviceStatus.SaveMessage(connection, null, e.StatusDisplay + " (" + e.Progress + " of " + e.Total + ")");
                }
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// Marks the status row as a success, stamped with local time rather than server time.
        /// </summary>
        private static void cidWebThread_Completed(object sender, Renronia.UpdateEventArgs e)
        {
            var connection = factory.CreateConnection();
            try
            {
                serviceStatus.SaveSuccess(connection, null, "Completed:  " + DateTime.Now.ToString());
                ApplicationLogs.AddLog("CID Polling", "Completed: " + DateTime.Now.ToString(), LogLevel.Debug);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }
    }
}
