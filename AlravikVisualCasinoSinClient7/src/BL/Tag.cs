/*
 * Reads tags from the server by name or in pages, and imports tags by name; failures are logged
 * and come back as null. FixTag keeps a static id-to-tag lookup, rebuilt from the full list at
 * most every 30 minutes, and copies name and description from it onto a given tag.
 */
using Alravik.VisualCasino.SinClient7.Caching;
using GalnoBex.Json;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Tag : IdObject
    {
        public string name;
        public string description;
        public bool isActive;

        public static Tag GetTag(SinConnection2 connection, string tagName)
        {
            Tag tag;
            try
            {
                string endPoint = "/api/v1/tag/byName/:name".Replace(":name", tagName);
                JsonResult json = connection.SendRequest(endPoint);
                // Either text spelling of a missing tag returns null before any parse.
                if (json.result.ToString() == "NOT FOUND" || json.result.ToString() == "NOTFOUND")
                {
                    return null!;
                }
                tag = json.ToObject<Tag>( null! )!;
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Tag", e.Message + ":" + e.StackTrace, LogLevel.Debug);
                tag = null!;
            }
            return tag;

        }

        /// <summary>
        /// Pages in steps of 500 until a page comes back short. For example, 1200 tags take pages
        /// of 500, 500 and 200, while exactly 1000 needs a third request that returns none.
        /// </summary>
        public static List<Tag> GetList(SinConnection2 connection, bool onlyActive)
        {
            List<Tag> jsonTags = new List<Tag>();
            try
            {
                int start = 0;
                int limit = 500;
                // A null first page makes the next line throw, which the catch turns into a null
                // result.
                List<Tag> tags = GetList(connection, start, limit, false);
                jsonTags.AddRange(onlyActive ? tags.FindAll(t => t.isActive) : tags);
                // Pages are fetched unfiltered so the count reflects the server page, and
                // inactive tags are dropped afterwards when onlyActive is set.
                while (tags.Count >= limit)
                {
                    start += limit;
                    tags = GetList(connection, start, limit, false);
                    // A failed later page stops the loop but keeps the tags gathered so far.
                    if (null == tags)
                    {
                        break;
                    }
                    jsonTags.AddRange(onlyActive ? tags.FindAll(t => t.isActive) : tags);
                }
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Tag", e.Message + ":" + e.StackTrace, LogLevel.Debug);
                jsonTags = null!;
            }
            return jsonTags;

        }

        /// <summary>
        /// Fetches one page of at most limit tags starting at start. A not-found reply gives an
        /// empty list, and an error gives null.
        /// </summary>
        public static List<Tag> GetList(SinConnection2 connection, int start, int limit, bool onlyActive)
        {
            List<Tag> jsonTags = new List<Tag>();
            try
            {
                string endpoint = "/api/v1/tag/list/:start/:limit".Replace(":start", start.ToString()).Replace(":limit", limit.ToString());
                JsonResult json = connection.SendRequest(endpoint);
                if (json.result.ToString() == "NOT FOUND" || json.result.ToString() == "NOTFOUND")
                {
                    return jsonTags;
                }
                List<Tag> tags = json.ToObject< List<Tag>>(jsonTags)!;

                if(! onlyActive)
                {
                    jsonTags = tags;
                }
                else
                {
                    foreach(Tag tag in tags)
                    {
                        if(tag.isActive)
                        {
                            jsonTags.Add(tag);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Tag", e.Message + ":" + e.StackTrace, LogLevel.Debug);
                jsonTags = null!;
            }
            return jsonTags;

        }

        /// <summary>
        /// Returns null when the list fetch failed; otherwise returns the names in list order.
        /// </summary>
        public static List<string> GetListAsStrings(SinConnection2 connection, bool onlyActive)
        {
            List<Tag> list = GetList(connection, onlyActive);
            if (list == null)
            {
                return null!;
            }
            List<string> strList = new List<string>();    
            foreach(Tag tag in list)
            {
                strList.Add(tag.name);
            }
            return strList;
        }

        public static Tag ImportTag(SinConnection2 connection, string tagName )
        {
            Tag tag;
            try
            {
                // The name is escaped for the path here, so "a b" is sent as "a%20b".
                string endPoint = "/api/v1/admin/tag/import/:tagName".Replace(":tagName", Uri.EscapeDataString(tagName));
                JsonResult json = connection.SendRequest( endPoint);
                if( json.result.ToString() == "NOT FOUND" || json.result.ToString() == "NOTFOUND")
                {
                    return null!;
                }
                tag = json.ToObject<Tag>(null!)!;

            }
            catch (Exception e)
            {
                ApplicationLogs.AddLog($"SinClient7.Tag", e.Message + ":" + e.StackTrace, LogLevel.Debug);
                tag = null!;
            }
            return tag;

        }
        /// <summary>
        /// Shared by FixTag only, and null until its first call.
        /// </summary>
        private static List<Tag> tagList = null!;
        private static Dictionary<string, Tag> tagListLookup = null!;

        private static DateTime lastTagUpdate = DateTime.MinValue;
        public static void FixTag(SinConnection2 connection, Tag sin7Tag)
        {
            // The time is stamped before fetching, so a failed fetch leaves an empty lookup that
            // is not retried for 30 minutes.
            if (lastTagUpdate < DateTime.Now.AddMinutes(-30))
            {
                lastTagUpdate = DateTime.Now;
                tagList = Tag.GetList(connection, false);

                tagListLookup = new Dictionary<string, Tag>();
                if (tagList != null)
                {
                    foreach (Tag tag in tagList)
                    {
                        // Dictionary.Add throws if two tags share an id.
                        tagListLookup.Add(tag.id, tag);
                    }
                }
            }

            try
            {
                // A tag whose id is missing from the lookup throws here and is left unchanged by
                // the empty catch.
                Tag original = tagListLookup[sin7Tag.id];
                sin7Tag.name = original.name;
                sin7Tag.description = original.description;
            }
            catch
            {

            }
        }

    }
}
