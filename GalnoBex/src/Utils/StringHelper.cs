/*
 * Null-tolerant string helpers for emptiness checks, containment tests, digit extraction and
 * optionally case-insensitive replacement, plus a thin wrapper over WebUtility HTML decoding. The
 * methods are independent and share no state.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace GalnoBex.Utils
{
    public static class StringHelper
    {
        public static bool IsNullOrEmptyTrimmed(string text)
        {
            // Trim removes whitespace, so a text of only spaces or tabs counts as empty.
            return text == null || text.Trim().Length == 0;
        }

        /// <summary>
        /// True when text contains any of the values, ignoring case.
        /// </summary>
        public static bool ContainsAny(string text, string[] values)
        {
            return text != null && values.Any(v => text.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The digits of text only.
        /// </summary>
        public static string RemoveNonNumeric(string text)
        {
            return text == null ? "" : new string(text.Where(char.IsDigit).ToArray());
        }

        public static string Replace(string text, string oldValue, string newValue, bool ignoreCase)
        {
            if (!ignoreCase)
                return text.Replace(oldValue, newValue);
            // Regex.Escape makes oldValue match literally, and doubling "$" keeps the replacement
            // from being read as a group reference, so "$1" is inserted as text. A null newValue
            // deletes the matches.
            return Regex.Replace(text, Regex.Escape(oldValue), (newValue ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }

    public static class HtmlHelper
    {
        public static string HtmlDecode(string html)
        {
            return WebUtility.HtmlDecode(html);
        }
    }
}
