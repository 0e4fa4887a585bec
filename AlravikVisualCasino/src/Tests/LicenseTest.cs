/*
 * Runs a two-step license check as a test: it logs the customer code, id and licensing URL, reads
 * the customer key over one control connection, then calls TestLicense over a second one.
 * Cancellation is checked before each step, and Progress goes up once per finished step. Pass
 * becomes true only when TestLicense returns without throwing.
 */
using System;

namespace Alravik.VisualCasino.Tests;

using Alravik.VisualCasino.BL;
using GalnoBex.Debugging;
using Alravik.VisualCasino.BL.Licensing;

public class LicenseTest : ITest
{
    public string TestName
    {
        get => "Visual Casino 7 License Test";
        // The setter ignores what is assigned, so the name stays fixed.
        set { }
    }

    public void InitTest(TestResult testResult)
    {
        // Two matches the two Progress increments in Run.
        testResult.Total = 2;
        testResult.Progress = 0;
    }

    public void Run(TestResult testResult)
    {
        if (testResult.RequestCancel)
        {
            testResult.Pass = false;
            testResult.AddMessage("User Cancelled");
            return;
        }

        string customerCode = VisualCasinoLicensing.VisualCasinoLicense.CustomerCode;
        string customerId = VisualCasinoLicensing.VisualCasinoLicense.CustomerId.ToString();
        string customerKey = "";

        string url = VisualCasinoLicensing.GetUrl();
        string message = "";

        testResult.AddMessage($"Using Customer Code: {customerCode}");
        testResult.AddMessage($"Using Customer Id: {customerId}");
        testResult.AddMessage($"Using Url: {url}");

        customerId = VisualCasinoLicensing.VisualCasinoLicense.CustomerId.ToString();
        var control = Database2.CreateControlConnection();
        try
        {
            customerKey = VisualCasinoLicensing.GetCustomerKey(control, null);
        }
        finally
        {
            // The finally closes the connection even if GetCustomerKey throws, but that exception
            // is not caught here, so it leaves Run.
            Database2.DisposeConnection(control);
        }

        // The key is masked by length, so an 8-character key logs as eight asterisks and a null or
        // empty key logs "(none)".
        testResult.AddMessage($"Using Customer Key: {(string.IsNullOrEmpty(customerKey) ? "(none)" : new string('*', customerKey.Length))}");

        testResult.Progress++;

        if (testResult.RequestCancel)
        {
            testResult.Pass = false;
            testResult.AddMessage("User Cancelled");
            return;
        }

        try
        {
            var conn1 = Database2.CreateControlConnection();
            try
            {
                VisualCasinoLicensing.TestLicense(conn1, null, customerId, customerKey, out message);
            }
            finally
            {
                Database2.DisposeConnection(conn1);
            }
            testResult.AddMessage(message);
            testResult.Pass = true;
            testResult.Progress++;
        }
        catch (Exception e)
        {
            testResult.Exception = e;
            testResult.Pass = false;
        }
    }
}
