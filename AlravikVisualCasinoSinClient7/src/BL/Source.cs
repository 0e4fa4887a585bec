/*
 * Loads sources from the server and keeps a static list of them. The list is refetched after 120
 * minutes or whenever it is null or empty, so a failed fetch, which yields an empty list, is
 * retried on the next call. Each fetch also rebuilds a static name-to-display map that GetDisplay
 * reads, so GetDisplay returns the bare name until the first fetch.
 */
using Alravik.VisualCasino.SinClient7.Caching;
using GalnoBex.Json;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Source : IdObject
    {
        private static List<Source> cachedSources = new List<Source>();

        private static DateTime cachedSourcesLastDate = DateTime.MinValue;

        public string name;
        public string display;
        public string url;
        public string description;
        public bool isActive;
        public bool? isMain;

        private static bool isInit = false;

        public static List<Source> GetSources(SinConnection2 connection)
        {
            List<Source> sources = new List<Source>();
            try
            {
                JsonResult result = connection.SendRequest("/api/v1/source/list");
                // Any status other than an exact "SUCCESS" leaves the list empty and logs the
                // whole result.
                if (result.status.Equals("SUCCESS"))
                {
                    sources = Json.ToObject<List<Source>>(result.result.ToString()!)!;
                }
                else
                {
                    ApplicationLogs.AddLog($"SinClient7.Source", result.ToString()!, LogLevel.Debug);
                }
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Source", e.Message, LogLevel.Debug);
            }

            // Rebuilt on every fetch, outside the try; Dictionary.Add throws if two sources share
            // a name.
            sourceDisplayMap = new Dictionary<string, string>();
            foreach (Source source in sources)
            {
                sourceDisplayMap.Add(source.name, source.getActualDisplay());
            }

            // Against a server on localhost:9000, the source named "umbra" (in any case) is
            // pointed at that local address.
            if (connection.SinServerBaseUrl.Contains("localhost:9000"))
            {
                foreach (Source source in sources)
                {
                    if (source.name.Equals("umbra", StringComparison.OrdinalIgnoreCase))
                    {
                        source.url = "http://localhost:9000";
                    }
                }
            }

            return sources;
        }

        /// <summary>
        /// Leaves an empty list, which makes the next GetCachedSources call refetch.
        /// </summary>
        public static void ClearCachedSources()
        {
            cachedSources = new List<Source>();
        }
        public static List<Source> GetCachedSources(SinConnection2 connection)
        {
            bool renew = DateTime.Now.Subtract(cachedSourcesLastDate).TotalMinutes > 120;
            if (!renew) renew = cachedSources == null;
            if (!renew) renew = cachedSources.Count == 0;

            if (renew)
            {
                cachedSources = GetSources( connection );
                cachedSourcesLastDate = DateTime.Now;
            }

            return cachedSources;
        }


        /// <summary>
        /// Filters the cached list on each call and returns a new list.
        /// </summary>
        public static List<Source> GetCachedActiveSources(SinConnection2 connection)
        {
            List<Source> sources = GetCachedSources(connection);

            List<Source> activeSources = new List<Source>();
            foreach (Source source in sources)
            {
                if (source.isActive)
                {
                    activeSources.Add(source);
                }
            }
            return activeSources;
        }

        /// <summary>
        /// Falls back to name when display is null or empty.
        /// </summary>
        public string getActualDisplay()
        {
            if (string.IsNullOrEmpty(display))
            {
                return name;
            }
            else
            {
                return display;
            }
        }

        /// <summary>
        /// Filled only by GetSources. Keys are source names, matched case-sensitively.
        /// </summary>
        private static Dictionary<string, string> sourceDisplayMap = new Dictionary<string, string>();
        public static string GetDisplay(string sourceName)
        {
            if (sourceDisplayMap.ContainsKey(sourceName))
            {
                return sourceDisplayMap[sourceName];
            }
            else
            {
                return sourceName;
            }
        }

        /// <summary>
        /// An unset isMain counts as false.
        /// </summary>
        public bool GetIsMain()
        {
            if (! isMain.HasValue)
            {
                return false;
            }
            else
            {
                return isMain.Value;
            }
        }
    }
}
