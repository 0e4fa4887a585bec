/*
 * Fetches races from the server's paged list and keeps a static copy of the first 100. That copy
 * is refetched after 120 minutes, or when the previous fetch left it null. The active-only,
 * name-only and by-name lookups all read that copy.
 */
using Alravik.VisualCasino.SinClient7.Caching;
using GalnoBex.Json;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Race : IdObject
    {
        private static List<Race> cachedRaces = new List<Race>();

        private static DateTime cachedRacesLastDate = DateTime.MinValue;

        /// <summary>
        /// Template whose {startStr} and {size} placeholders getListPage fills: start 0 with size
        /// 100 gives "/api/v1/race/list/0/100".
        /// </summary>
        public static string listPage = "/api/v1/race/list/{startStr}/{size}";
        private static bool isInit = false;

        public static string getListPage(int start, int size)
        {
            return listPage.Replace("{startStr}", start.ToString()).Replace("{size}", size.ToString());
        }

        /// <summary>
        /// Unlike GetRaces, this lets request or parse exceptions reach the caller.
        /// </summary>
        public static List<Race> getRaceList(SinConnection2 connection)
        {
            List<Race> races = connection.SendRequest(getListPage(0, 100)).ToObject(new List<Race>())!;

            return races;

        }

        public string name { get; set; }
        public bool isActive { get; set; }
        public static List<Race> GetRaces(SinConnection2 connection)
        {
            List<Race> properties = new List<Race>();
            try
            {
                // This is the same first page of 100 that getListPage(0, 100) builds, so races
                // past it are never loaded.
                properties = connection.SendRequest("/api/v1/race/list/0/100").ToObject(properties)!;


            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Race", e.Message + ":" + e.StackTrace, LogLevel.Debug);
                properties = null!;
            }
            return properties;
        }
        public static List<Race> GetCachedRaces(SinConnection2 connection)
        {
            if ( DateTime.Now.Subtract(cachedRacesLastDate).TotalMinutes > 120 || cachedRaces == null )
            {
                cachedRaces = GetRaces(connection);
                // The timestamp is set even when the fetch returns null, but the null check then
                // forces a new fetch on the next call.
                cachedRacesLastDate = DateTime.Now;
            }
            return cachedRaces;
        }
        public static List<Race> GetCachedActiveRaces(SinConnection2 connection)
        {
            List<Race> races = GetCachedRaces(connection);

            List<Race> activeRaces = new List<Race>();
            // A null cache is read as no races.
            foreach (Race race in races ?? new List<Race>())
            {
                if (race.isActive)
                {
                    activeRaces.Add(race);
                }
            }
            return activeRaces;
        }
        public static List<string> GetCachedActiveRacesAsStrings(SinConnection2 connection)
        {
            List<Race> races = GetCachedActiveRaces(connection);

            List<string> racesOnly = new List<string>();
            foreach (Race race in races)
            {
                racesOnly.Add(race.name);
            }
            return racesOnly;
        }


        /// <summary>
        /// Case-insensitive name match against the cache; returns null when no race matches.
        /// </summary>
        public static Race GetRace(SinConnection2 sinConnection, string itemStr)
        {
            foreach(Race race in GetCachedRaces(sinConnection) ?? new List<Race>())
            {
                if (race.name.Equals(itemStr, StringComparison.OrdinalIgnoreCase))
                {
                    return race;
                }
            }
            return null!;
        }
    }
}
