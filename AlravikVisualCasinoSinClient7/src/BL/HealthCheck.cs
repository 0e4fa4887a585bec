/*
 * Calls the server's health endpoint. isHealthy returns true only for a SUCCESS status (compared
 * ignoring case). Any other status is logged at debug level under the connection's display name
 * and returns false. The raw result is handed back through the out parameter either way.
 */
using GalnoBex.Json;
using GalnoBex.Logging;
using Alravik.VisualCasino.SinClient7.BL;
using Microsoft.Extensions.Logging;
using System;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class HealthCheck
    {
        internal const string healthPage = "/api/v1/health";

       
        public static bool isHealthy(SinConnection2 connection, out JsonResult jsonResult)
        {
            jsonResult = connection.SendRequest(healthPage);
            if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            ApplicationLogs.AddLog(connection.SourceDisplay + " Not Healthy", jsonResult.ToString(), LogLevel.Debug);
            return false;
              
        }
        
    }
}
