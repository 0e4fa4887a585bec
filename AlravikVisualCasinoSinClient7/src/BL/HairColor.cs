/*
 * Fetches the hair color list from the server and caches it in static fields shared across the
 * process, refreshing it after 120 minutes or when it is null. The cached list is filtered to
 * active entries, projected to their names, or searched by name ignoring case. Fetch failures are
 * logged at debug level and become null, which the filtered views turn into an empty list and the
 * lookup into a null result.
 */
using Alravik.VisualCasino.SinClient7.BL;
using Alravik.VisualCasino.SinClient7.BL;
using System;
using System.Collections.Generic;
using GalnoBex.Json;
using GalnoBex.Logging;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class HairColor : IdObject
    {
        public string name;
        public string description;
        public bool isActive;

        static List<HairColor> cachedHairColors = new List<HairColor>();
        /// <summary>
        /// DateTime.MinValue as the start value makes the first cached read trigger a fetch.
        /// </summary>
        static DateTime cachedHairColorsLastDate = DateTime.MinValue;
        static bool isInit = false;


        /// <summary>
        /// Any exception is logged with its stack trace and returned as null, never thrown to the
        /// caller.
        /// </summary>
        public static List<HairColor> GetHairColors(SinConnection2 connection)
        {
            List<HairColor> rslt;
            try
            {
                rslt = new List<HairColor>();
                JsonResult jr = connection.SendRequest("/api/v1/hairColor/list");

                rslt = jr.ToObject<List<HairColor>>(rslt);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("SinClient7.HairColor", ex.Message + ":" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                rslt = null;
            }
            return rslt;
        }

        public static List<HairColor> GetCachedHairColors(SinConnection2 connection)
        {
            // Example: loaded at minute 0, the list is served until minute 120 and reloaded after
            // that. The null test makes a failed load retry on the very next call.
            if ((DateTime.Now.Subtract(cachedHairColorsLastDate).TotalMinutes > 120) || cachedHairColors == null)
            {
                cachedHairColors = GetHairColors(connection);
                cachedHairColorsLastDate = DateTime.Now;
            }
            return cachedHairColors;
        }

        public static List<HairColor> GetCachedActiveHairColors(SinConnection2 connection)
        {
            List<HairColor> rslt = GetCachedHairColors(connection);
            List<HairColor> list = new List<HairColor>();
            // A null list means the last fetch failed; an empty list is returned so callers can
            // loop safely.
            if (rslt == null)
            {
                return list;
            }
            foreach (HairColor genericTemp in rslt)
            {
                if (genericTemp.isActive)
                {
                    list.Add(genericTemp);
                }
            }
            return list;
        }

        public static List<String> GetCachedActiveHairColorsAsStrings(SinConnection2 connection)
        {
            List<HairColor> rslt = GetCachedActiveHairColors(connection);
            List<String> list = new List<string>();
            // The active list is never null, so no guard is needed here.
            foreach (HairColor genericTemp in rslt)
            {
                list.Add(genericTemp.name);
            }
            return list;
        }


        /// <summary>
        /// Returns the first entry whose name equals itemStr ignoring case, or null when none
        /// matches or the list is unavailable.
        /// </summary>
        public static HairColor GetHairColor(SinConnection2 sinConnection, string itemStr)
        {
            List<HairColor> list = HairColor.GetCachedHairColors(sinConnection);
            if (list == null)
            {
                return null;
            }
            foreach (HairColor generic in list)
            {
                if (generic.name.Equals(itemStr, StringComparison.OrdinalIgnoreCase))
                {
                    return generic;
                }
            }
            return null;
        }
    }
}
