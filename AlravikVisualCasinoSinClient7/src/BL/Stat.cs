/*
 * Reads the server's count for a named collection. Returns -1 on any failure, so callers can tell
 * a failure from a count of zero.
 */
using Alravik.VisualCasino.SinClient7.Caching;
using GalnoBex.Json;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using System;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Stat : IdObject
    {
        public string collectionName;
        public long count;

        public static long GetCount(SinConnection2 connection, string collectionName)
        {
            try
            {
                // The collection name goes into the path unescaped.
                string endPoint = "/api/v1/stat/count/:collectionName".Replace(":collectionName", collectionName);
                Stat jsonStat = Json.ToObject<Stat>(connection.SendRequest(endPoint).result.ToString()!)!;
                return jsonStat.count;
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Stat", e.Message + ":" + e.StackTrace, LogLevel.Debug);
                return -1;
            }

        }
    }
}
