/*
 * Runs a four-step diagnostic of the CID web update setup and records each step in the given
 * TestResult. It loads the CID web settings from the control database and logs them along with
 * machine and runtime details. It then builds and tests a catalog URL dated one month back, and
 * builds and tests an update download for fixed arguments. Cancellation is checked before each
 * step, and the connection is released in the finally block on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Alravik;
using GalnoBex.Debugging;
using Renronia.Data;
using Alravik.VisualCasino.BL;
using GalnoBex;

namespace Alravik.VisualCasino.Tests
{
    public class CidTest : ITest
    {

        #region ITest Members

        /// <summary>
        /// The setter discards its value, so the name is fixed.
        /// </summary>
        public string TestName
        {
            get { return "Visual Casino 7 CID Test"; }
            set { }
        }

        public void InitTest(TestResult testResult)
        {
            // Matches the four Progress increments in Run, so a full run ends at 4 of 4.
            testResult.Total = 4;
            testResult.Progress = 0;
        }

        public void Run(TestResult testResult)
        {
            // Checked before any connection is created, so there is nothing to dispose on this
            // early exit.
            if (testResult.RequestCancel)
            {
                testResult.Pass = false;
                testResult.AddMessage("User Cancelled");
                return;
            }

            string resultMessage = "";
            bool pass = true;
            IDbConnectionFactory factory = Database2.ControlDbFactory;
            DbConnection con = factory.CreateConnection();

            try
            {
                CidWebSetting cidWebSetting = new CidWebSetting();
                // Fetch sits outside the inner try, so an exception here is not recorded in
                // testResult. It propagates to the caller after the finally block disposes the
                // connection.
                cidWebSetting.Fetch(con, null, CidWebSetting.GetPropertiesSelectFrom());

                
                try
                {
                    testResult.AddMessage("-------------------------------------");
                    testResult.AddMessage("Cid Update Url: " + cidWebSetting.CidUpdateUrl);
                    testResult.AddMessage("Cid Download Preference: " + cidWebSetting.DownloadPreferece.ToString());
                    testResult.AddMessage("Cid Run as Service: " + cidWebSetting.IsService.ToString());
                    testResult.AddMessage("Cid Polling Enabled: " + cidWebSetting.PollingEnabled.ToString());
                    testResult.AddMessage("Cid Polling Interval: " + cidWebSetting.PollingInterval.ToString());
                    testResult.AddMessage("Cid Polling Machine: " + cidWebSetting.PollingMachine.ToString());
                    testResult.AddMessage("Machine Name: " + System.Environment.MachineName);
                    testResult.AddMessage("CLR Version: " + System.Environment.Version?.ToString());

                    if (testResult.RequestCancel)
                    {
                        testResult.Pass = false;
                        testResult.AddMessage("User Cancelled");
                        // Returning here skips the final Pass assignment, so Pass stays false,
                        // while the finally block still disposes the connection.
                        return;
                    }
                    string url = CidWebUpdater.GetCatalogUrl(factory, cidWebSetting, DateTime.Now.AddMonths(-1));
                    
                    testResult.AddMessage("Cid Catalog Url: " + url);
                    testResult.Progress++;

                    if (testResult.RequestCancel)
                    {
                        testResult.Pass = false;
                        testResult.AddMessage("User Cancelled");
                        return;
                    }
                    // The result of this catalog test decides whether the download test runs at
                    // all.
                    pass = CidWebUpdater.TestCatalog(factory, cidWebSetting, DateTime.Now.AddMonths(-1), out resultMessage);
                    testResult.AddMessage("Catalog Result: " + resultMessage);
                    testResult.Progress++;

                    if (testResult.RequestCancel)
                    {
                        testResult.Pass = false;
                        testResult.AddMessage("User Cancelled");
                        return;
                    }
                    // Uses the same arguments, 5926 and 1, that TestDownload receives below.
                    url = CidWebUpdater.GetUpdateUrl(factory, cidWebSetting, 5926, 1);
                    testResult.AddMessage("Cid Update Url: " + url);
                    testResult.Progress++;

                    if (testResult.RequestCancel)
                    {
                        testResult.Pass = false;
                        testResult.AddMessage("User Cancelled");
                        return;
                    }
                    // When the catalog test failed, the download is skipped and resultMessage
                    // still holds the catalog text. That text is then logged again as the update
                    // result.
                    if (pass)
                    {
                        pass = CidWebUpdater.TestDownload(factory, cidWebSetting, 5926, 1, out resultMessage);
                    }

                    testResult.AddMessage("Update Result: " + resultMessage);
                    testResult.Progress++;


                }
                catch (Exception ex)
                {
                    // Any exception marks the run failed even if earlier steps passed, and
                    // Progress stays at the count reached before the throw.
                    pass = false;
                    testResult.Exception = ex;
                    testResult.AddMessage("Exception: " + ex.Message);
                    testResult.AddMessage("Stack Trace: " + ex.StackTrace);
                }
                // Reached after all four steps complete or after a caught exception, but not after
                // a cancellation return.
                testResult.Pass = pass;
            }
            finally
            {
                // Runs on every exit, including cancellations, caught exceptions and an exception
                // from Fetch.
                factory.DisposeConnection(con);
            }
        }

        #endregion
    }
}
