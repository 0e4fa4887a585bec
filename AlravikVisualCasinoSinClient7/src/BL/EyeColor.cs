/*
 * Fetches the eye color list from the server and holds it in static fields shared by the whole
 * process. The list is reloaded when it is more than 120 minutes old or when it is null. The
 * cached list feeds three views: the active entries only, their names as strings, and a
 * case-insensitive lookup by name. A failed fetch is logged at debug level and yields null; the
 * views turn that into an empty list or a null lookup result.
 */
using Alravik.VisualCasino.SinClient7.BL;
using Alravik.VisualCasino.SinClient7.BL;
using System;
using System.Collections.Generic;
using GalnoBex.Json;
using GalnoBex.Logging;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class EyeColor : IdObject
    {
        public string name;
        public string description;
        public bool isActive;

        static List<EyeColor> cachedEyeColors = new List<EyeColor>();
        /// <summary>
        /// Starting at DateTime.MinValue makes the first GetCachedEyeColors call fetch, because the
        /// elapsed time is enormous.
        /// </summary>
        static DateTime cachedEyeColorsLastDate = DateTime.MinValue;
        static bool isInit = false;


        /// <summary>
        /// Any exception from the request or from the JSON conversion is logged and returned as
        /// null rather than rethrown.
        /// </summary>
        public static List<EyeColor> GetEyeColors(SinConnection2 connection)
        {
            List<EyeColor> rslt;
            try
            {
                rslt = new List<EyeColor>();
                JsonResult jr = connection.SendRequest("/api/v1/eyeColor/list");

                rslt = jr.ToObject<List<EyeColor>>(rslt);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("SinClient7.EyeColor", ex.Message + ":" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                rslt = null;
            }
            return rslt;
        }

        public static List<EyeColor> GetCachedEyeColors(SinConnection2 connection)
        {
            // Example: a list loaded at minute 0 is reused through minute 120 and reloaded on the
            // first call after that. A null list from a failed fetch is retried on the next call
            // whatever its age.
            if ((DateTime.Now.Subtract(cachedEyeColorsLastDate).TotalMinutes > 120) || cachedEyeColors == null)
            {
                cachedEyeColors = GetEyeColors(connection);
                cachedEyeColorsLastDate = DateTime.Now;
            }
            return cachedEyeColors;
        }

        public static List<EyeColor> GetCachedActiveEyeColors(SinConnection2 connection)
        {
            List<EyeColor> rslt = GetCachedEyeColors(connection);
            List<EyeColor> list = new List<EyeColor>();
            // Null means the last fetch failed; returning an empty list lets callers iterate
            // without a check.
            if (rslt == null)
            {
                return list;
            }
            foreach (EyeColor genericTemp in rslt)
            {
                if (genericTemp.isActive)
                {
                    list.Add(genericTemp);
                }
            }
            return list;
        }

        public static List<String> GetCachedActiveEyeColorsAsStrings(SinConnection2 connection)
        {
            List<EyeColor> rslt = GetCachedActiveEyeColors(connection);
            List<String> list = new List<string>();
            // GetCachedActiveEyeColors never returns null, so this loop needs no guard.
            foreach (EyeColor genericTemp in rslt)
            {
                list.Add(genericTemp.name);
            }
            return list;
        }


        /// <summary>
        /// Returns the first cached entry whose name equals itemStr ignoring case, or null when
        /// there is no match or the list could not be fetched.
        /// </summary>
        public static EyeColor GetEyeColor(SinConnection2 sinConnection, string itemStr)
        {
            List<EyeColor> list = EyeColor.GetCachedEyeColors(sinConnection);
            if (list == null)
            {
                return null;
            }
            foreach (EyeColor generic in list)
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
