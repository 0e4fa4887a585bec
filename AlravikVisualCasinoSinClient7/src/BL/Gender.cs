/*
 * Loads the gender list from the server and caches it in static fields for up to 120 minutes. It
 * exposes the active entries, their names, and a case-insensitive lookup by name. There are two
 * loaders: getGenderList builds its path from the paged template and lets exceptions propagate.
 * GetGenders requests the same first 100 entries but logs failures and returns null. Only
 * GetGenders feeds the cache.
 */
using Alravik.VisualCasino.SinClient7.BL;
using Alravik.VisualCasino.SinClient7.BL;
using System;
using System.Collections.Generic;
using GalnoBex.Json;
using GalnoBex.Logging;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Gender : IdObject
    {
        /// <summary>
        /// Path template with {startStr} and {size} placeholders; getListPage(0, 100) gives
        /// /api/v1/gender/list/0/100.
        /// </summary>
        public static string listPage = "/api/v1/gender/list/{startStr}/{size}";
        public static string getListPage(int start, int size)
        {
            return listPage.Replace("{startStr}", start.ToString()).Replace("{size}", size.ToString());
        }
        /// <summary>
        /// Always asks for the first 100 entries and bypasses the cache.
        /// </summary>
        public static List<Gender> getGenderList(SinConnection2 connection)
        {
            JsonResult r = connection.SendRequest(getListPage(0, 100));
            List<Gender> list = r.ToObject<List<Gender>>(new List<Gender>());
            return list;
        }

        public string name { get; set; }
        public bool isActive { get; set; }

        static List<Gender> cachedGenders = new List<Gender>();
        static DateTime cachedGendersLastDate = DateTime.MinValue;
        static bool isInit = false;


        /// <summary>
        /// Exceptions from the request or the conversion are logged at debug level and become a
        /// null return.
        /// </summary>
        public static List<Gender> GetGenders(SinConnection2 connection)
        {
            List<Gender> rslt;
            try
            {
                rslt = new List<Gender>();
                JsonResult jr = connection.SendRequest("/api/v1/gender/list/0/100");

                rslt = jr.ToObject<List<Gender>>(rslt);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("SinClient7.Gender", ex.Message + ":" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                rslt = null;
            }
            return rslt;
        }

        public static List<Gender> GetCachedGenders(SinConnection2 connection)
        {
            // A null list from a failed fetch forces a reload on the next call. Otherwise the list
            // is reused until more than 120 minutes have passed since the last load attempt; a
            // load at minute 0 is refreshed on the first call after minute 120.
            if ((DateTime.Now.Subtract(cachedGendersLastDate).TotalMinutes > 120) || cachedGenders == null)
            {
                cachedGenders = GetGenders(connection);
                cachedGendersLastDate = DateTime.Now;
            }
            return cachedGenders;
        }

        public static List<Gender> GetCachedActiveGenders(SinConnection2 connection)
        {
            List<Gender> rslt = GetCachedGenders(connection);
            List<Gender> list = new List<Gender>();
            // The ?? treats a null cache as empty, so this method never returns null and the
            // string view below can loop over its result directly.
            foreach (Gender genericTemp in rslt ?? new List<Gender>())
            {
                if (genericTemp.isActive)
                {
                    list.Add(genericTemp);
                }
            }
            return list;
        }

        public static List<String> GetCachedActiveGendersAsStrings(SinConnection2 connection)
        {
            List<Gender> rslt = GetCachedActiveGenders(connection);
            List<String> list = new List<string>();
            foreach (Gender genericTemp in rslt)
            {
                list.Add(genericTemp.name);
            }
            return list;
        }


        /// <summary>
        /// Returns the first cached entry whose name matches genderStr ignoring case, or null. A
        /// null cache is treated as an empty list.
        /// </summary>
        public static Gender GetGender(SinConnection2 connection, string genderStr)
        {
            List<Gender> list = Gender.GetCachedGenders(connection);
            foreach (Gender generic in list ?? new List<Gender>())
            {
                if (generic.name.Equals(genderStr, StringComparison.OrdinalIgnoreCase))
                {
                    return generic;
                }
            }
            return null;
        }
    }
}
