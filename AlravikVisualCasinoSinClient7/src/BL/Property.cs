/*
 * Reads properties from the server and keeps a process-wide dictionary of them keyed by property
 * code. GetCachedProperties refills that dictionary at most once every 120 minutes and decides
 * which fetched properties it admits. GetProperty, GetCachedActiveProperties, GetPropertyByIdCache
 * and AddPropertyToCache all read or add through that dictionary. Fetches by id go through the
 * shared Cache instead, keyed by the raw id. The request methods log failures at Debug level and
 * return null rather than an empty list, so callers must check for null.
 */
using Alravik.VisualCasino.SinClient7.Caching;
using GalnoBex.Json;
using GalnoBex.Logging;
using GalnoBex.Web;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Property : IdObject
    {
        /// <summary>
        /// Keyed by propertyCode, and each code is stored once, with the first one seen winning.
        /// The dictionary is also the lock object for the cache reads and writes below.
        /// </summary>
        private static Dictionary<string, Property> cachedProperties = new Dictionary<string, Property>();
        /// <summary>
        /// MinValue makes the first GetCachedProperties call fetch.
        /// </summary>
        private static DateTime cachedPropertiesLastDate = DateTime.MinValue;
        private static bool isInit = false;

        public string name;
        public string description;
        public string propertyCode;
        public Corporation corporation { get; set; }
        public Location location { get; set; }

        public bool isActive { get; set; }

        /// <summary>
        /// When set, properties whose name equals their code are left out of the cache.
        /// </summary>
        private static bool onlyNamedProperties = true;
        /// <summary>
        /// When set, and the server URL lacks the test marker, only a fixed list of codes is
        /// cached; this is checked before onlyNamedProperties.
        /// </summary>
        public static bool onlyBioProperties = false;

        /// <summary>
        /// Fetches every property through the admin endpoint and returns null on any exception.
        /// </summary>
        public static List<Property> GetAllProperties(SinConnection2 connection)
        {
            List<Property> props = new List<Property>();
            try
            {
                props = connection.SendRequest("/api/v1/admin/property/all").ToObject<List<Property>>(null!)!;
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Property", e.Message + ":" + e.StackTrace, LogLevel.Debug);
                props = null!;
            }
            return props;
        }

        /// <summary>
        /// Same as GetAllProperties, but against the list endpoint for the connection's own
        /// properties.
        /// </summary>
        public static List<Property> GetMyProperties(SinConnection2 connection)
        {
            List<Property> props = new List<Property>();
            try
            {
                props = connection.SendRequest("/api/v1/property/list").ToObject<List<Property>>(null!)!;
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Property", e.Message + ":" + e.StackTrace, LogLevel.Debug);
                props = null!;
            }
            return props;
        }

        /// <summary>
        /// Refreshes the cache if it is due, then looks the code up. Returns null when the code is
        /// absent or was filtered out. A null code makes ContainsKey throw.
        /// </summary>
        public static Property GetProperty(SinConnection2 connection, string propertyCode)
        {
            GetCachedProperties(connection);
            if(cachedProperties.ContainsKey(propertyCode) )
            {
                return cachedProperties[propertyCode];
            }

            return null;
        }

        public static List<Property> GetProperties(SinConnection2 connection, string code)
        {
            List<Property> properties = new List<Property>();
            try
            {
                // The code goes into the path as given, without escaping.
                string urlPage = "/api/v1/admin/property/byCode/:code".Replace(":code", code);
                properties = connection.SendRequest(urlPage).ToObject<List<Property>>(null!)!;
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Property", e.Message + ":" + e.StackTrace, LogLevel.Debug);
                properties = null!;
            }

            return properties;
        }

        public static List<Property> GetCachedActiveProperties(SinConnection2 connection)
        {
            Dictionary<string, Property> sin7Properties = GetCachedProperties(connection);

            List<Property> activeProperties = new List<Property>();
            // Copying under the lock gives the caller a separate list that later refreshes do not
            // change.
            lock (sin7Properties)
            {
                foreach (Property property in sin7Properties.Values)
                {
                    if (property.isActive)
                    {
                        activeProperties.Add(property);
                    }
                }
            }
            return activeProperties;
        }

        public static Dictionary<string, Property> GetCachedProperties(SinConnection2 connection)
        {
            // Resets the refresh time as well, so a recreated dictionary is filled right away.
            if (cachedProperties == null)//start from fresh
            {
                cachedProperties = new Dictionary<string, Property>();
                cachedPropertiesLastDate = DateTime.MinValue;
            }

            lock (cachedProperties)
            {
                // Example: a last fill at 10:00 means calls up to 12:00 reuse the entries, and the
                // first call after 12:00 refetches.
                if (DateTime.Now.Subtract(cachedPropertiesLastDate).TotalMinutes > 120 )
                {
                    // The fetch runs while the lock is held, so concurrent callers wait for it
                    // instead of fetching twice.
                    List<Property> sin7Properties = GetAllProperties(connection);
                    if (sin7Properties == null)
                    {
                        return cachedProperties;
                    }

                    // Cleared before refilling; a failed fetch keeps the previous entries.
                    cachedProperties.Clear();
                    // The three modes are exclusive: fixed codes, named only, or everything. Each
                    // mode skips a code that has already been added.
                    if (onlyBioProperties && !connection.SinServerBaseUrl.Contains("ssin-test"))
                    {
                        string[] bioPropertyCodes = new string[] { "414", "405", "443", "179", "384", "303", "1228", "1230"  };
                        if (sin7Properties != null)
                        {
                            foreach (Property sin7Property in sin7Properties)
                            {
                                if (bioPropertyCodes.Contains(sin7Property.propertyCode) )
                                {
                                    if (!cachedProperties.ContainsKey(sin7Property.propertyCode))
                                    {
                                        cachedProperties.Add(sin7Property.propertyCode, sin7Property);
                                    }
                                }
                            }
                        }
                    }
                    else if (onlyNamedProperties)
                    {
                        if (sin7Properties != null)
                        {
                            foreach (Property sin7Property in sin7Properties)
                            {
                                // A name equal to its code, such as name "X1" with code "X1", is
                                // treated as unnamed and skipped.
                                if (sin7Property.name.Equals(sin7Property.propertyCode))
                                {
                                    continue;
                                }
                                else
                                {
                                    if (!cachedProperties.ContainsKey(sin7Property.propertyCode))
                                    {
                                        cachedProperties.Add(sin7Property.propertyCode, sin7Property);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (sin7Properties != null)
                        {
                            foreach (Property sin7Property in sin7Properties)
                            {
                                if (!cachedProperties.ContainsKey(sin7Property.propertyCode))
                                {
                                    cachedProperties.Add(sin7Property.propertyCode, sin7Property);
                                }
                            }
                        }

                    }

                    // Set only after a successful fetch, so a failed fetch is retried on the
                    // next call.
                    cachedPropertiesLastDate = DateTime.Now;
                }
            }
            
            return cachedProperties;
        }

        /// <summary>
        /// The lock is taken before GetCachedProperties takes it again; C# locks are reentrant on
        /// the same thread, so this does not deadlock. A refresh there clears the dictionary first,
        /// so the new entry is added after it.
        /// </summary>
        private static void AddPropertyToCache(SinConnection2 connection, Property propertyToAdd)
        {
            lock (cachedProperties)
            {
                GetCachedProperties(connection);

                if (! cachedProperties.ContainsKey(propertyToAdd.propertyCode))
                {
                    cachedProperties.Add(propertyToAdd.propertyCode, propertyToAdd);
                }
            }
        }

        /// <summary>
        /// Matches ids case-insensitively across the cached entries, then falls back to a server
        /// fetch by id. That fallback also finds properties the cache filtered out.
        /// </summary>
        public static Property GetPropertyByIdCache(SinConnection2 connection, string property_id)
        {
            lock (cachedProperties)
            {
                foreach (Property property in GetCachedProperties(connection).Values)
                {
                    if (property.id.Equals(property_id, StringComparison.OrdinalIgnoreCase))
                    {
                        return property;
                    }
                }
            }

            return GetPropertyById(connection, property_id);
        }

        public static Property GetPropertyById(SinConnection2 connection, string property_id)
        {
            // The shared cache is keyed by the bare id, and a hit skips the request entirely.
            JsonResult result = Cache.Instance.Get<JsonResult>(property_id);

            if (result != null)
            {
                string endpoint = "/api/v1/admin/property/byId/:id".Replace(":id", property_id);
                ApplicationLogs.AddLog($"Cache hit SinConnection.SendGetRequest", endpoint, LogLevel.Debug);
                return result.ToObject<Property>(null!)!;
            }
            Property property = new Property();
            try
            {
                string endpoint = "/api/v1/admin/property/byId/:id".Replace(":id", property_id);
                result = connection.SendRequest(endpoint);
                // The raw result is stored before deserializing, so the next call for the same id
                // is served from the cache.
                Alravik.VisualCasino.SinClient7.Caching.Cache.Instance.Set(property_id, result);

                property = result.ToObject<Property>(null!);
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Property", e.Message + ":" + e.StackTrace, LogLevel.Debug);
                property = null!;
            }
            return property;

        }

        /// <summary>
        /// Imports one property by form post and adds each returned property to the code cache.
        /// Returns null on any failure, printing the message to the console instead of the log.
        /// </summary>
        public static List<Property> ImportPropery(SinConnection2 connection, Property property)
        {
            List<Property> jsonProperties = new List<Property>();
            try
            {
                Dictionary<string, List<string>> formData = new Dictionary<string, List<string>>();
                WebRequestHelper.AddFormData(formData, "name", property.name);
                WebRequestHelper.AddFormData(formData, "description", property.description);
                // The url field is the first space-separated word of the name: "North Bay" gives
                // "North".
                string[] nameParts = property.name.Split(' ');
                WebRequestHelper.AddFormData(formData, "url", nameParts[0] );
                WebRequestHelper.AddFormData(formData, "propertyCode", property.propertyCode);
                
                JsonResult result = connection.SendRequest("/api/v1/admin/property/import", formData);
                // An empty result string is treated as a failed request and ends in the catch,
                // returning null.
                if (result.result.ToString().Length <= 0)
                {
                    throw new Exception("Invalid Request");
                }
                jsonProperties = Json.ToObject<List<Property>>(result.result.ToString()!);

                if (jsonProperties != null)
                {
                    foreach (Property jsonProperty in jsonProperties)
                    {
                        AddPropertyToCache(connection, jsonProperty);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message);
                jsonProperties = null!;
            }
            return jsonProperties;
        }

    }
}
