using System;
using System.Collections.Generic;
using System.Linq;

namespace GalnoBex.Utils
{
    public static class DateTimeHelper
    {
        private static readonly DateTime javaOrigin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The earliest date; DateTime.MinValue for none.
        /// </summary>
        public static DateTime GetMinDateTime(DateTime[] dates)
        {
            return dates.Length == 0 ? DateTime.MinValue : dates.Min();
        }

        /// <summary>
        /// The latest date; DateTime.MinValue for none.
        /// </summary>
        public static DateTime GetMaxDateTime(DateTime[] dates)
        {
            return dates.Length == 0 ? DateTime.MinValue : dates.Max();
        }

        /// <summary>
        /// E.g. "1 day 2 hours 5 minutes 3 seconds"; zero parts are left out.
        /// </summary>
        public static string ToReadableString(this TimeSpan span)
        {
            List<string> parts = new List<string>();
            AddPart(parts, span.Days, "day");
            AddPart(parts, span.Hours, "hour");
            AddPart(parts, span.Minutes, "minute");
            AddPart(parts, span.Seconds, "second");
            return parts.Count == 0 ? "0 seconds" : string.Join(" ", parts);
        }

        private static void AddPart(List<string> parts, int value, string unit)
        {
            if (value != 0)
                parts.Add(value + " " + unit + (Math.Abs(value) == 1 ? "" : "s"));
        }

        /// <summary>
        /// Milliseconds since 1970-01-01, the date is taken as it stands (as Json.DateTimeToLong).
        /// </summary>
        public static long DateTimeToJavaDate(DateTime date)
        {
            return (long)date.Subtract(javaOrigin).TotalMilliseconds;
        }

        /// <summary>
        /// The UTC date that many milliseconds after 1970-01-01 (as Json.ToDateTime).
        /// </summary>
        public static DateTime JavaDateToDateTime(long javaDate)
        {
            return javaOrigin.AddMilliseconds(javaDate);
        }
    }
}
