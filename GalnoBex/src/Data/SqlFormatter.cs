/*
 * Renders values as literal SQL text for queries built by string concatenation.
 */
using System;

namespace GalnoBex.Data
{
  public static class SqlFormatter
  {
    public const String DB_SHORT_DATE_FORMAT = "yyyyMMdd";
    public const String DB_SHORT_DATE_TIME_FORMAT = "yyyyMMdd HH':'mm':'ss.fff";
    public const String DB_SHORT_TIME_FORMAT = "HH':'mm':'ss.fff";

    /// <summary>
    /// DateTime.MinValue stands for no date and becomes an unquoted NULL. The quoted ':' in the
    /// format keeps colons whatever the culture's time separator.
    /// </summary>
    public static String ToQuotedString(DateTime dateTime)
    {
      if (dateTime.Equals(DateTime.MinValue)) return "NULL";
      return ToQuotedString(dateTime.ToString(DB_SHORT_DATE_TIME_FORMAT));
    }

    public static String ToQuotedString(System.Guid guid)
    {
      return ToQuotedString(guid, false);
    }

    /// <summary>
    /// Doubles each single quote before wrapping, so it's becomes 'it''s'.
    /// </summary>
    public static String ToQuotedString(this String value)
    {
      return "'" + value.Replace("'", "''") + "'";
    }

    /// <summary>
    /// Guid.Empty becomes NULL only when nullIfEmpty is set; otherwise it is quoted in hyphenated D
    /// form like any other Guid.
    /// </summary>
    public static String ToQuotedString(System.Guid guid, bool nullIfEmpty)
    {
      if (nullIfEmpty)
        if (guid.Equals(System.Guid.Empty))
          return "NULL";
      return ToQuotedString(guid.ToString("D"));
    }

    public static String ToString(bool value)
    {
      if (value) return "1";
      return "0";
    }
  }
}
