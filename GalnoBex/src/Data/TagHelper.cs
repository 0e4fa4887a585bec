/*
 * Turns free text into tag lists. AppendTags splits a string on punctuation and whitespace and
 * passes each word to AppendTag. AppendTag trims and truncates the word, skips common words, and
 * merges repeats by raising their Count. FindTag and FindPartialTag look tags up
 * case-insensitively, and WithSearchKeyword builds the tag list that TagDisplayFilter searches
 * with.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex;
using GalnoBex.Data;

namespace GalnoBex.Data
{
    public static class TagHelper
    {
        /// <summary>
        /// TagLongHelper shares this array by reference, so editing an element affects both
        /// helpers.
        /// </summary>
        public static string[] separators = new string[] {" ", ".", ",", "?", "!", "(", ")", "\n", "\v", "\t", "\f"};
        /// <summary>
        /// Matched case-insensitively against whole words only: "The" is skipped but "theme" is
        /// kept.
        /// </summary>
        public static string[] ignoreList = new string[] { "to", "and", "or", "but", "because", "i", "the", "a", "also", "however", 
                                                    "where", "how", "why", "who", "then", "their", "there", "him", "her", "she", "he", "them" };
        public static int maxTagLength = 200;
        
        /// <summary>
        /// A new list of the given tags (none when null) plus the keyword's search tags, so the
        /// given list keeps only the caller's tags between searches.
        /// </summary>
        public static List<ITag> WithSearchKeyword(List<ITag> tags, string keyword)
        {
            List<ITag> searchTags = tags != null ? new List<ITag>(tags) : new List<ITag>();
            // Words from the keyword get the entity "Search" and empty Guids.
            searchTags.AppendTags("Search", keyword, Guid.Empty, Guid.Empty);
            return searchTags;
        }

        public static void AppendTags(this List<ITag> tags, string entity, string longString, Guid rowGuid, Guid lookupRowGuid)
        {
            if (string.IsNullOrEmpty(longString))
                return;

            // RemoveEmptyEntries drops the gaps left by runs of separators: "red,  car." gives
            // "red" and "car".
            string[] split = longString.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string tag in split)
            {
                AppendTag(tags, entity, tag, rowGuid, lookupRowGuid);
            }
        }

        public static void AppendTag(this List<ITag> tags, string entity, string tag, Guid rowGuid, Guid lookupRowGuid)
        {
            string tagString = tag.Trim();
            string entityString = entity.Trim();

            if (string.IsNullOrEmpty(tagString))
                return;

            if (string.IsNullOrEmpty(entity))
                return;

            if (tagString.Length > maxTagLength)
            {
                // Cut to the first 200 characters.
                tagString = tagString.Substring(0, 200);
            }
            if (entity.Length > maxTagLength)
            {
                entityString = entity.Substring(0, 200);
            }

            if (Array.Exists<string>(ignoreList, 
                delegate(string s)
                {
                    return s.Equals(tagString, StringComparison.OrdinalIgnoreCase);
                }))
            {
                return;
            }

            // Repeats are matched by text alone, ignoring Entity and the Guids: appending "Red car
            // red" to an empty list yields Red with Count 2 and car with Count 1.
            foreach (ITag existingTag in tags)
            {
                if (existingTag.TagString.Equals(tagString, StringComparison.OrdinalIgnoreCase))
                {
                    existingTag.Count++;
                    return;
                }
            }

            SimpleTag newTag = new SimpleTag(entityString, tagString, rowGuid, lookupRowGuid);
            tags.Add(newTag);
        }

        public static ITag? FindTag(this List<ITag> tags, string tag)
        {
            foreach (ITag existingTag in tags)
            {
                if (existingTag.TagString.Equals(tag.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return existingTag;
                }
            }
            // Returns null when no tag matches.
            return null;
        }

        public static ITag? FindPartialTag(this List<ITag> tags, string tag)
        {
            foreach (ITag existingTag in tags)
            {
                // A blank search string matches the first tag, because after Trim it is empty and
                // every string contains the empty string.
                if (existingTag.TagString.ToUpper().Contains(tag.ToUpper().Trim()))
                {
                    return existingTag;
                }
            }
            return null;
        }

    }
}
