/*
 * Mirrors TagHelper for tags keyed by long row ids. AppendTags splits text with the same
 * separators and stop words. AppendTag trims the word, truncates it to 200 characters, drops
 * ignored words, and raises Count on a case-insensitive text match instead of adding a duplicate
 * SimpleTagLong. FindTagLong returns an exact case-insensitive match, and FindPartialTagLong
 * returns the first tag that contains the text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex;
using GalnoBex.Data;

namespace GalnoBex.Data
{
    public static class TagLongHelper
    {
        /// <summary>
        /// These are the same array instances as TagHelper's, not copies.
        /// </summary>
        public static string[] separators = TagHelper.separators ;
        public static string[] ignoreList = TagHelper.ignoreList;
        public static int maxTagLongLength = 200;

        public static void AppendTags(this List<ITagLong> TagLongs, string entity, string longString, long rowId, long lookupRowId)
        {
            if (string.IsNullOrEmpty(longString))
                return;

            string[] split = longString.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string TagLong in split)
            {
                AppendTag(TagLongs, entity, TagLong, rowId, lookupRowId);
            }
        }

        public static void AppendTag(this List<ITagLong> TagLongs, string entity, string TagLong, long rowId, long lookupRowId)
        {
            string tagString = TagLong.Trim();
            string entityString = entity.Trim();

            if (string.IsNullOrEmpty(tagString))
                return;

            if (string.IsNullOrEmpty(entity))
                return;

            if (tagString.Length > maxTagLongLength)
            {
                tagString = tagString.Substring(0, 200);
            }
            if (entity.Length > maxTagLongLength)
            {
                entityString = entity.Substring(0, 200);
            }

            if (Array.Exists<string>(ignoreList,
                delegate (string s)
                {
                    return s.Equals(tagString, StringComparison.OrdinalIgnoreCase);
                }))
            {
                return;
            }

            // A match on text alone increments Count; the entity and row ids of the later
            // occurrence are discarded.
            foreach (ITagLong existingTagLong in TagLongs)
            {
                if (existingTagLong.TagString.Equals(tagString, StringComparison.OrdinalIgnoreCase))
                {
                    existingTagLong.Count++;
                    return;
                }
            }

            SimpleTagLong newTagLong = new SimpleTagLong(entityString, tagString, rowId, lookupRowId);
            TagLongs.Add(newTagLong);
        }

        public static ITagLong? FindTagLong(this List<ITagLong> TagLongs, string TagLong)
        {
            foreach (ITagLong existingTagLong in TagLongs)
            {
                if (existingTagLong.TagString.Equals(TagLong.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return existingTagLong;
                }
            }
            return null;
        }

        public static ITagLong? FindPartialTagLong(this List<ITagLong> TagLongs, string TagLong)
        {
            foreach (ITagLong existingTagLong in TagLongs)
            {
                // Upper-casing both sides makes the match case-insensitive; a blank search matches
                // the first tag.
                if (existingTagLong.TagString.ToUpper().Contains(TagLong.ToUpper().Trim()))
                {
                    return existingTagLong;
                }
            }
            return null;
        }

    }

}
