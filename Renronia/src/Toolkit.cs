/*
 * Provides static helpers used across the program: SQL literal building and typed reads from
 * DbDataReader, string tokenizing and parsing, number, date and duration formatting, fixed region
 * lists, GDI+ gradients and image thumbnails, command-line lookup, Active Directory queries, shell
 * icon lookup and browser automation. The class has no mutable static fields; shared data are
 * constants, read-only fields and color properties that build a new Color on every read. Many
 * overloads funnel into one worker: QuotedStr into its two-argument form, the CurrencyToStr and
 * DecimalToStr range overloads into GeneralDecimalToStr, thumbnails into ScaleSize, and the AD
 * readers into one filtered DirectorySearcher query. Several members only forward to SQLUtils and
 * are marked obsolete.
 */
#nullable disable

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Renronia.Data;
using PInvoke;
using PInvoke.Shell32;
using PInvoke.ShellDocView;
using PInvoke.User32;

namespace Renronia;

public class Toolkit
{

#pragma warning disable CS0618 // Type or member is obsolete
  /// <summary>
  /// Holds the same value as Guid.Empty, so comparing against either gives the same answer.
  /// </summary>
  [Obsolete("Use Guid.Empty instead")]
  public static readonly Guid NULL_GUID = Guid.Empty;
#pragma warning restore CS0618 // Type or member is obsolete

  public static readonly string CONTENT_TYPE_EXCEL = "application/vnd.ms-excel";

  public static readonly DateTime DateTimeZeroValueSqlServer = new DateTime(1900, 1, 1);

  public static readonly DateTime DateTimeZeroValueDelphi = new DateTime(1899, 12, 30);
  
  /// <summary>
  /// Line-break constants; ListToString joins items with CRLF.
  /// </summary>
  public const string CR = "\r";

  public const string LF = "\n";

  public const string CRLF = "\r\n";

  /// <summary>
  /// These ISO patterns are static readonly rather than const, so other assemblies read them at run
  /// time. The same fields drive both the ISO formatters and the ParseExact readers further down.
  /// </summary>
  public static readonly string IsoDateTimeFormat = @"yyyy-MM-ddTHH:mm:ss.fff";

  public static readonly string IsoDateFormat = @"yyyy-MM-dd";

  public static readonly string IsoTimeFormat = @"HH:mm:ss.fff";

  /// <summary>
  /// Win32 button-control message numbers; BCM_SETSHIELD is derived from the BCM_FIRST base, so the
  /// two stay in step.
  /// </summary>
  internal const int BCM_FIRST = 0x1600;

  internal const int BCM_SETSHIELD = BCM_FIRST + 0x000C;

  /// <summary>
  /// Each color property calls MakeColor on every read and returns a fresh Color built from a
  /// packed ARGB constant whose top byte is the alpha channel.
  /// </summary>
  public static Color clPale20Red { get { return MakeColor(0xFFFFCCCC); } }

  public static Color clPale20Orange { get { return MakeColor(0xFFFFE5CC); } }

  public static Color clPale20Yellow { get { return MakeColor(0xFFFFFFCC); } }

  public static Color clPale2090 { get { return MakeColor(0xFFE5FFCC); } }

  public static Color clPale20Green { get { return MakeColor(0xFFCCFFCC); } }

  public static Color clPale20150 { get { return MakeColor(0xFFCCFFE5); } }

  public static Color clPale20Cyan { get { return MakeColor(0xFFCCFFFF); } }

  public static Color clPale20210 { get { return MakeColor(0xFFCCE5FF); } }

  public static Color clPale20Blue { get { return MakeColor(0xFFCCCCFF); } }

  public static Color clPale20270 { get { return MakeColor(0xFFE5CCFF); } }

  public static Color clPale20Magenta { get { return MakeColor(0xFFFFCCFF); } }

  /// <summary>
  /// Unlike the properties around it, this readonly field copies the magenta value once, during
  /// static initialization. It reads a property rather than a field, so field declaration order
  /// cannot leave it empty.
  /// </summary>
  public static readonly Color clPale20Purple = clPale20Magenta;

  public static Color clPale20330 { get { return MakeColor(0xFFFFCCE5); } }

  public static Color clPale10Red { get { return MakeColor(0xFFFFE5E5); } }

  public static Color clPale10Orange { get { return MakeColor(0xFFFFF2E5); } }

  public static Color clPale10Green { get { return MakeColor(0xFFE5FFE5); } }

  public static Color clPale10Cyan { get { return MakeColor(0xFFE5FFFF); } }

  public static Color clPale10Blue { get { return MakeColor(0xFFE5E5FF); } }

  public static Color clPale10Yellow { get { return MakeColor(0xFFFFFFE5); } }

  public static Color clPale10Magenta { get { return MakeColor(0xFFFFE5FF); } }

  public static readonly Color clPale10Purple = clPale10Magenta;

  /// <summary>
  /// The unprefixed clPale* names forward to the clPale20* properties, so changing one of those
  /// constants changes these aliases as well.
  /// </summary>
  public static Color clPaleRed { get { return clPale20Red; } }

  public static Color clPaleOrange { get { return clPale20Orange; } }

  public static Color clPaleYellow { get { return clPale20Yellow; } }

  public static Color clPale90 { get { return clPale2090; } }

  public static Color clPaleGreen { get { return clPale20Green; } }

  public static Color clPale150 { get { return clPale20150; } }

  public static Color clPaleCyan { get { return clPale20Cyan; } }

  public static Color clPale210 { get { return clPale20210; } }

  public static Color clPaleBlue { get { return clPale20Blue; } }

  public static Color clPale270 { get { return clPale20270; } }

  public static Color clPaleMagenta { get { return clPale20Magenta; } }

  public static readonly Color clPalePurple = clPaleMagenta;

  public static Color clPale330 { get { return clPale20330; } }

  /// <summary>
  /// Control-state colors are captured once, when the class is first used: good, bad, background
  /// and required map to the pale green, red, yellow and blue values.
  /// </summary>
  public static readonly Color clControlGood = clPaleGreen;

  public static readonly Color clControlBad = clPaleRed;

  public static readonly Color clControlBk = clPaleYellow;

  public static readonly Color clControlRequired = clPaleBlue;

  public static Color clCobalt { get { return MakeColor(0xFF3D59AB); } }

  public static Color clLuma10 { get { return MakeColor(0xFF1B1B1B); } }

  public static Color clLuma20 { get { return MakeColor(0xFF303030); } }

  public static Color clLuma30 { get { return MakeColor(0xFF474747); } }

  public static Color clLuma40 { get { return MakeColor(0xFF5E5E5E); } }

  public static Color clLuma50 { get { return MakeColor(0xFF777777); } }

  public static Color clLuma60 { get { return MakeColor(0xFF919191); } }

  public static Color clLuma70 { get { return MakeColor(0xFFABABAB); } }

  public static Color clLuma80 { get { return MakeColor(0xFFC6C6C6); } }

  public static Color clLuma90 { get { return MakeColor(0xFFE2E2E2); } }

  public static Color clLuma95 { get { return MakeColor(0xFFF2F2F2); } }

  public static Color clLuma99 { get { return MakeColor(0xFFFCFCFC); } }

  public static Color clVistaDetailsHorizontalStart { get { return MakeColor(0xFFFAFEFF); } }

  public static Color clVistaDetailsHorizontalEnd { get { return MakeColor(0xFFBBD9F1); } }

  public static Color clVistaGlassVerticalStart { get { return MakeColor(0xFF9CB6D6); } }

  public static Color clVistaGlassVerticalEnd { get { return MakeColor(0xFFBDD3EF); } }

  public static Color clLantavexGold { get { return MakeColor(0xFFC5960B); } }

  public static Color clLantavexYellow { get { return MakeColor(0xFFEEB211); } }

  public static Color clLantavexBlack { get { return MakeColor(0xFF000C14); } }

  public static Color clLantavexRed { get { return MakeColor(0xFFB20838); } }

  public static Color clCymenexGold { get { return MakeColor(0xFFD6A20E); } }

  public static Color clCymenexBlue { get { return MakeColor(0xFF00024D); } }

  protected Toolkit()
  {
    // protected constructor, because class only has static methods, and
    // the designer seems to need this.
  }

  /// <summary>
  /// Hands the name straight to Process.Start(string) with no ProcessStartInfo. Whether a document
  /// path opens in its associated application therefore depends on the runtime's default for
  /// UseShellExecute.
  /// </summary>
  public static void ShellExecute(string filename)
  {
    Process.Start(filename);
  }

  /// <summary>
  /// Format "B" gives the braced, hyphenated form. A Guid string cannot contain a quote, so
  /// wrapping it in single quotes is enough to make a SQL literal.
  /// </summary>
  public static string GuidToQuotedStr(Guid guid)
  {
    return "'" + guid.ToString("B") + "'";
  }

  /// <summary>
  /// Uses the single-quote form, so O'Neil becomes 'O''Neil'.
  /// </summary>
  public static string QuotedStr(string s)
  {
    return QuotedStr(s, "'");
  }

  public static string QuotedStr(string s, string quoteCharacter)
  {
    // Each occurrence of the quote string is doubled, which is how SQL embeds a quote. A null
    // input becomes an empty literal, so the result is just the two quote characters.
    string result = (s == null ? "" : s.Replace(quoteCharacter, quoteCharacter + quoteCharacter));

    return quoteCharacter + result + quoteCharacter;
  }

  public static string QuotedStr(string s, int? maxLength)
  {
    if (s == null)
      s = "";

    // Truncation happens before quotes are doubled, so the result can be longer than maxLength
    // plus two. For example, "ab'cd" with maxLength 3 becomes ab' and then 'ab'''. A null or
    // negative maxLength means no limit.
    if (maxLength.HasValue && (maxLength.Value >= 0) && (s.Length > maxLength.Value))
      s = s.Substring(0, maxLength.Value);

    string result = s.Replace("'", "''");

    return "'" + result + "'";
  }

  public static byte[] StringToUnicodeCharArray(string stringToConvert)
  {
    // UnicodeEncoding here is UTF-16 little-endian, and GetBytes writes no byte-order mark, so
    // "AB" gives exactly four bytes.
    return (new UnicodeEncoding()).GetBytes(stringToConvert);
  }

  public static byte[] StringTo8BitCharArray(string stringToConvert)
  {
    // Encoding.Default is the system ANSI code page on .NET Framework but UTF-8 on .NET Core and
    // later. Bytes produced for non-ASCII text therefore depend on the runtime.
    return Encoding.Default.GetBytes(stringToConvert);
  }

  /// <summary>
  /// The obsolete Read* members only forward to SQLUtils, so older call sites keep compiling, with
  /// a warning.
  /// </summary>
  [Obsolete("Use SQLUtils.ReadGuid(reader, columnName) instead")]
  public static Guid ReadGUID(DbDataReader reader, string columnName)
  {
    return SQLUtils.ReadGuid(reader, columnName);
  }

  [Obsolete("Use SQLUtils.ReadInt(reader, columnName) instead.")]
  public static int ReadInt(DbDataReader reader, string columnName)
  {
    return SQLUtils.ReadInt(reader, columnName);
  }

  public static uint ReadUInt32(DbDataReader reader, string columnName)
  {
    // SQLUtils.ReadInt32 yields a signed value and the cast is unchecked by default, so a stored
    // -1 comes back as 4294967295 instead of failing.
    return (uint)SQLUtils.ReadInt32(reader, columnName);
  }

  [Obsolete("Use SQLUtils.ReadLogicalInt instead")]
  public static bool ReadBoolFromTinyint(DbDataReader reader, string columnName)
  {
    return SQLUtils.ReadLogicalInt(reader, columnName);
  }

  [Obsolete("Use SQLUtils.ReadLogicalInt(reader, columnName) instead")]
  public static bool ReadBoolFromBit(DbDataReader reader, string columnName)
  {
    return SQLUtils.ReadLogicalInt(reader, columnName);
  }

  [Obsolete("Use SQLUtils.ReadDecimal(reader, columnName) instead")]
  public static decimal ReadDecimal(DbDataReader reader, string columnName)
  {
    return SQLUtils.ReadDecimal(reader, columnName);
  }

  public static long ReadLong(DbDataReader reader, string fieldName)
  {
    // Unboxing needs the column's boxed type to be exactly long. An int column or DBNull throws
    // InvalidCastException rather than being converted.
    return (long)reader[fieldName];
  }

  public static byte[] ReadByteArray(DbDataReader reader, string fieldName)
  {
    // A DBNull column throws InvalidCastException here; ReadNullableByteArray is the variant that
    // maps DBNull to null.
    return (byte[])reader[fieldName];
  }

  [Obsolete("Use SQLUtils.ReadByte() instead.")]
  public static byte ReadByte(DbDataReader reader, string columnName)
  {
    return SQLUtils.ReadByte(reader, columnName);
  }

  [Obsolete("Use SQLutils.ReadDateTime() instead")]
  public static DateTime ReadDateTime(DbDataReader reader, string columnName)
  {
    return SQLUtils.ReadDateTime(reader, columnName);
  }

  [Obsolete("Use SQLUtils.ReadString() instead")]
  public static string ReadString(DbDataReader reader, string columnName)
  {
    return SQLUtils.ReadString(reader, columnName);
  }

  public static string ReadString(DbDataReader reader, string fieldName, string defaultValue)
  {
    // Builds on ReadNullableString, so only a DBNull column takes defaultValue. An empty string
    // stored in the column is returned as is.
    string value = ReadNullableString(reader, fieldName);

    if (value == null)
    {
      value = defaultValue;
    }
    return value;
  }

  [Obsolete("Use SQLUtils.ReadGuid instead, and stop using nullable types, guid has a Guid.Empty value, use that.")]
  public static Guid? ReadNullableGUID(DbDataReader reader, string columnName)
  {
    // Any Guid.Empty coming back from SQLUtils.ReadGuid is turned into null, so callers cannot
    // tell a stored Guid.Empty from whatever ReadGuid yields for a missing value.
    Guid value = SQLUtils.ReadGuid(reader, columnName);

    if (value == Guid.Empty)
    {
      return new Guid?();
    }
    else
    {
      return value;
    }
  }

  public static int? ReadNullableInt(DbDataReader reader, string columnName)
  {
    return SQLUtils.ReadNullableInt(reader, columnName);
  }

  public static bool? ReadNullableBoolFromTinyint(DbDataReader reader, string fieldName)
  {
    // The nullable readers below share one shape: read the column by name, compare with
    // DBNull.Value, then unbox to one exact CLR type. Here a tinyint must arrive boxed as byte,
    // and any non-zero byte maps to true.
    object value = reader[fieldName];

    if (!value.Equals(DBNull.Value))
    {
      return (((byte)value) != 0);
    }
    else
    {
      return new bool?();
    }
  }

  public static decimal? ReadNullableDecimal(DbDataReader reader, string fieldName)
  {
    // The boxed value must be decimal; a float or int column throws InvalidCastException.
    object value = reader[fieldName];

    if (!value.Equals(DBNull.Value))
    {
      return (decimal)value;
    }
    else
    {
      return new decimal?();
    }
  }

  public static long? ReadNullableLong(DbDataReader reader, string fieldName)
  {
    object value = reader[fieldName];

    if (!value.Equals(DBNull.Value))
    {
      return (long)value;
    }
    else
    {
      return new long?();
    }
  }

  public static byte[] ReadNullableByteArray(DbDataReader reader, string fieldName)
  {
    object value = reader[fieldName];

    if (!value.Equals(DBNull.Value))
    {
      return (byte[])value;
    }
    else
    {
      return null;
    }
  }

  public static byte? ReadNullableByte(DbDataReader reader, string fieldName)
  {
    object value = reader[fieldName];

    if (!value.Equals(DBNull.Value))
    {
      return ((byte)value);
    }
    else
    {
      return new byte?();
    }
  }

  public static DateTime? ReadNullableDateTime(DbDataReader reader, string fieldName)
  {
    object value = reader[fieldName];

    if (!value.Equals(DBNull.Value))
    {
      return (DateTime)value;
    }
    else
    {
      return new DateTime?();
    }
  }

  public static string ReadNullableString(DbDataReader reader, string fieldName)
  {
    object value = reader[fieldName];

    if (!value.Equals(DBNull.Value))
    {
      // A column that is not string-typed throws on this cast instead of being converted with
      // ToString.
      return (string)value;
    }
    else
    {
      return null;
    }
  }

  /// <summary>
  /// Obsolete with error set to true, so any call is a compile error pointing callers at
  /// Path.ChangeExtension. Being an instance method, it would also need a Toolkit instance.
  /// </summary>
  [Obsolete("Use Path.ChangeExtension instead. This is just to help you find it", true)]
  public string ChangeFileExtension(string filename, string newExtensionWithDot)
  {
    return Path.ChangeExtension(filename, newExtensionWithDot);
  }

  /// <summary>
  /// Adds the separator only when both sides are non-empty. ("a","b",",") gives "a,b" and
  /// (null,"b",",") gives "b". An empty or null token returns s unchanged, with a null s becoming
  /// "".
  /// </summary>
  public static string AddToken(string s, string token, string separator)
  {
    string result = "";

    if (s != null)
    {
      result += s;
    }
    if (!string.IsNullOrEmpty(token))
    {
      if (!"".Equals(result))
      {
        result += separator;
      }
      result += token;
    }
    return result;
  }

  public static string GetNextToken(ref string s, string token)
  {
    // Splits s at the first occurrence of token, returns the part before it and leaves the
    // remainder in s. For example, s "a,b,c" with "," returns "a" and leaves "b,c". When token is
    // absent, the whole string is returned and s becomes "", so a loop calling this can stop once
    // s is empty.
    int position = s.IndexOf(token);
    string result = s;

    if (position >= 0)
    {
      s = result.Substring(position + token.Length);
      return result.Substring(0, position);
    }
    else
    {
      s = "";
      return result;
    }
  }

  public static string GetNextQuotedToken(ref string s, string token)
  {
    int openKeyPos;
    int separatorPos;
    int skipLength;
    string result;

    // Works like GetNextToken, but a double-quoted field may contain the separator. The quote
    // branch runs only when the first quote comes before the first separator, or when there is no
    // separator; any text before that quote is dropped.
    openKeyPos = s.IndexOf("\"");
    skipLength = token.Length;
    separatorPos = s.IndexOf(token);
    result = s;
    if (openKeyPos >= 0)
    {
      if ((openKeyPos < separatorPos) || (separatorPos == -1))
      {
        result = result.Substring(openKeyPos);
        result = result.Remove(0, 1);
        // With the opening quote removed, the closing quote becomes the split point. skipLength
        // starts at 1 to step over that quote and grows by the separator length when the separator
        // follows immediately. Trace: "a,b",c with "," returns a,b and leaves c in s.
        separatorPos = result.IndexOf("\"");
        skipLength = 1;
        if ((separatorPos >= 0) && result.Substring(separatorPos + 1).StartsWith(token, StringComparison.Ordinal))
          skipLength += token.Length;
      }
    }
    // If no closing quote is found, the rest of the string, minus its opening quote, is returned
    // and s becomes empty.
    if (separatorPos >= 0)
    {
      s = result.Substring(separatorPos + skipLength);
      return result.Substring(0, separatorPos);
    }
    else
    {
      s = "";
      return result;
    }
  }

  /// <summary>
  /// The NullToDefault overloads map null to the type's neutral value: "", 0, 0.0M or Guid.Empty.
  /// </summary>
  public static string NullToDefault(string value)
  {
    if (value != null)
    {
      return value;
    }
    else
    {
      return "";
    }
  }

  public static int NullToDefault(int? value)
  {
    if (value.HasValue)
    {
      return value.Value;
    }
    else
    {
      return 0;
    }
  }

  public static decimal NullToDefault(decimal? value)
  {
    if (value.HasValue)
    {
      return value.Value;
    }
    else
    {
      return 0.0M;
    }
  }

  public static Guid NullToDefault(Guid? value)
  {
    if (value.HasValue)
    {
      return value.Value;
    }
    else
    {
      return Guid.Empty;
    }
  }

  public static string NullableObjectToString(object value)
  {
    return NullableObjectToString(value, "");
  }

  /// <summary>
  /// Only null takes defaultString. DBNull.Value is not null and prints as an empty string through
  /// its own ToString.
  /// </summary>
  public static string NullableObjectToString(object value, string defaultString)
  {
    if (value != null)
    {
      return value.ToString();
    }
    else
    {
      return defaultString;
    }
  }

  public static bool TryStrToGuid(string s, out Guid value)
  {
    if (!String.IsNullOrEmpty(s))
    {
      // The pattern accepts 32 hex digits in 8-4-4-4-12 groups with optional braces. The two
      // braces are optional independently, so a string with only an opening brace passes the
      // regex; the Guid constructor then rejects it and the catch turns that into false.
      string regexPattern = @"^(\{{0,1}([0-9a-fA-F]){8}-([0-9a-fA-F]){4}-([0-9a-fA-F]){4}-([0-9a-fA-F]){4}-([0-9a-fA-F]){12}\}{0,1})$";

      if (Regex.IsMatch(s, regexPattern))
      {
        try
        {
          value = new Guid(s);
          return true;
        }
        catch
        {
          value = Guid.Empty;
          return false;
        }
      }
      else
      {
        value = Guid.Empty;
        return false;
      }
    }
    else
    {
      value = Guid.Empty;
      return false;
    }
  }

  public static bool TryStrToBoolean(string s, out bool value)
  {
    // Words are checked without regard to case. Text that is not one of the listed words is tried
    // as an Int32: "0" gives false, "2" or "-1" gives true, and "maybe" returns false with value
    // set to false.
    if (!String.IsNullOrEmpty(s))
    {
      // just try a couple of combinations
      if (s.Equals("true", StringComparison.OrdinalIgnoreCase)
          || s.Equals("yes", StringComparison.OrdinalIgnoreCase)
          || s.Equals("T", StringComparison.OrdinalIgnoreCase)
          || s.Equals("Y", StringComparison.OrdinalIgnoreCase))
      {
        value = true;
        return true;
      }
      else
        if (s.Equals("false", StringComparison.OrdinalIgnoreCase)
            || s.Equals("no", StringComparison.OrdinalIgnoreCase)
            || s.Equals("F", StringComparison.OrdinalIgnoreCase)
            || s.Equals("N", StringComparison.OrdinalIgnoreCase))
      {
        value = false;
        return true;
      }
      else
      {
        int i;

        if (!Int32.TryParse(s, out i))
        {
          value = false;
          return false;
        }
        else
        {
          value = (i != 0);
          return true;
        }
      }
    }
    else
    {
      value = false;
      return false;
    }
  }

  /// <summary>
  /// Validity is decided by whether parsing throws, so null, empty, overflowing and non-numeric
  /// text all return false. Int32.Parse uses the current culture with integer style, so thousands
  /// separators are rejected.
  /// </summary>
  public static bool ValidInt(string value)
  {
    try
    {
      StrToInt(value);
      return true;
    }
    catch
    {
      return false;
    }
  }

  public static int StrToInt(string value)
  {
    return Int32.Parse(value);
  }

  public static bool ValidDecimal(string value)
  {
    try
    {
      StrToDecimal(value);
      return true;
    }
    catch
    {
      return false;
    }
  }

  public static decimal StrToDecimal(string value)
  {
    // NumberStyles.Number allows surrounding white space, a sign, thousands separators and a
    // decimal point, all in the current culture, but no currency symbol or exponent. For example,
    // "1,234.50" parses in en-US, while "$5" throws FormatException.
    return decimal.Parse(value, System.Globalization.NumberStyles.Number);
  }

  public static decimal StrToDecimal(string value, int numDecimals)
  {
    decimal result = StrToDecimal(value);
    // MidpointRounding.ToEven rounds a tie to the even digit: to two places, 2.345 becomes 2.34
    // and 2.355 becomes 2.36.
    return decimal.Round(result, numDecimals, MidpointRounding.ToEven);
  }

  public static bool ValidCurrency(string value)
  {
    try
    {
      StrToCurrency(value);
      return true;
    }
    catch
    {
      return false;
    }
  }

  public static decimal StrToCurrency(string value)
  {
    // NumberStyles.Currency also allows the currency symbol and parenthesized negatives, so
    // "($5.00)" reads as -5 in en-US.
    return decimal.Parse(value, System.Globalization.NumberStyles.Currency);
  }

  public static decimal StrToCurrency(string value, int numDecimals)
  {
    decimal result = StrToCurrency(value);
    return decimal.Round(result, numDecimals, MidpointRounding.ToEven);
  }

  public static string CurrencyToStr(decimal value)
  {
    // The "c" specifier uses the current culture's currency symbol and its default number of
    // decimals.
    return String.Format("{0:c}", value);
  }

  public static string CurrencyToStr(decimal? value)
  {
    // A null value yields an empty string, the same convention as the other nullable formatters.
    if (value.HasValue)
      return CurrencyToStr(value.Value);
    else
      return "";
  }

  public static string CurrencyToStr(decimal value, int minDecimals, int maxDecimals, bool dropTrailingZeroes)
  {
    return GeneralDecimalToStr(value, minDecimals, maxDecimals, dropTrailingZeroes, true);
  }

  public static string CurrencyToStr(decimal? value, int minDecimals, int maxDecimals, bool dropTrailingZeroes)
  {
    if (value.HasValue)
      return CurrencyToStr(value.Value, minDecimals, maxDecimals, dropTrailingZeroes);
    else
      return "";
  }

  /// <summary>
  /// The "n" specifier adds group separators and uses the culture's default decimal count, so
  /// 1234.5 shows as 1,234.50 in en-US.
  /// </summary>
  public static string DecimalToStr(decimal value)
  {
    return String.Format("{0:n}", value);
  }

  public static string DecimalToStr(decimal? value)
  {
    if (value.HasValue)
      return DecimalToStr(value.Value);
    else
      return "";
  }

  public static string DecimalToStr(decimal value, int minDecimals, int maxDecimals, bool dropTrailingZeroes)
  {
    return GeneralDecimalToStr(value, minDecimals, maxDecimals, dropTrailingZeroes, false);
  }

  public static string DecimalToStr(decimal? value, int minDecimals, int maxDecimals, bool dropTrailingZeroes)
  {
    if (value.HasValue)
      return DecimalToStr(value.Value, minDecimals, maxDecimals, dropTrailingZeroes);
    else
      return "";
  }

  private static string GeneralDecimalToStr(decimal value, int minDecimals, int maxDecimals, bool dropTrailingZeroes, bool isCurrency)
  {
    // Rounds to maxDecimals, formats with exactly that many digits, and then, if asked, strips
    // trailing zeros but never below minDecimals. An inverted range throws a plain Exception.
    if (maxDecimals < minDecimals)
      throw new Exception("maxDecimals must be greater or equal to minDecimals");

    value = decimal.Round(value, maxDecimals, MidpointRounding.ToEven);

    string decimalSeparator; // needed to find the index of where the decimals start in the string result
    string fullWithDecimals; // the string result from the decimal string values of the passed in value
    if (isCurrency)
    {
      decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
      fullWithDecimals = String.Format("{0:c" + maxDecimals.ToString() + "}", value);
    }
    else
    {
      decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
      fullWithDecimals = String.Format("{0:n" + maxDecimals.ToString() + "}", value);
    }

    string result = fullWithDecimals;

    // The single & evaluates both operands without short-circuiting. With maxDecimals 0 there is
    // nothing to trim, and the separator search is skipped.
    if ((maxDecimals > 0) & dropTrailingZeroes)
    {
      // find the decimal separator
      int pos = result.LastIndexOf(decimalSeparator);
      if (pos == -1)
        throw new Exception("Programming error. Decimal separator not found");
      pos += decimalSeparator.Length;

      // find the end of the decimal digits, not assuming they are all there
      int endOfDecimalDigits = pos;
      // Walks forward over the decimal digits. Text the format places after the number, such as a
      // trailing currency symbol, is located this way and re-attached at the end.
      while ((endOfDecimalDigits < fullWithDecimals.Length) && (char.IsDigit(fullWithDecimals[endOfDecimalDigits])))
        endOfDecimalDigits++;
      endOfDecimalDigits--;
      // now, endOfDecimalDigits points to the last digit of the string

      // find the end of the digits after the decimal position
      int lastDecimalDigitToRemove = endOfDecimalDigits;
      // Steps back over zeros but stops at pos + minDecimals, so at least minDecimals digits
      // remain. Trace for 12.5 with min 1 and max 3 in en-US: the formatted text is "12.500", pos
      // is 3 and the last digit is at index 5; zeros at 5 and 4 are dropped and the walk stops at
      // 3, leaving "12.5".
      while ((lastDecimalDigitToRemove >= pos + minDecimals) && (fullWithDecimals[lastDecimalDigitToRemove].Equals(Convert.ToChar("0"))))
        lastDecimalDigitToRemove--;

      result = fullWithDecimals.Substring(0, lastDecimalDigitToRemove + 1);
      // If every decimal was dropped (minDecimals 0, where 12.000 first becomes "12."), the
      // trailing separator is removed, giving "12".
      if (result.LastIndexOf(decimalSeparator) == (result.Length - decimalSeparator.Length))
        result = result.Substring(0, result.Length - decimalSeparator.Length);

      // add the currency to the result
      result += fullWithDecimals.Substring(endOfDecimalDigits + 1);
    }
    return result;
  }

  /// <summary>
  /// The code and name lists are parallel: index i of one matches index i of the other, including
  /// the trailing PQ/Quebec and NF/Newfoundland pairs. A name can therefore appear twice. Each call
  /// builds a new list, so callers may change it freely.
  /// </summary>
  public static List<string> CanadianProvincesAbr()
  {
    List<string> result = new List<string>(15);

    result.Add("AB");
    result.Add("BC");
    result.Add("MB");
    result.Add("NB");
    result.Add("NL");
    result.Add("NT");
    result.Add("NS");
    result.Add("NU");
    result.Add("ON");
    result.Add("PE");
    result.Add("QC");
    result.Add("SK");
    result.Add("YT");
    result.Add("PQ");
    result.Add("NF");
    return result;
  }

  public static List<string> CanadianProvinces()
  {
    List<string> result = new List<string>(15);

    result.Add("Alberta");
    result.Add("British Columbia");
    result.Add("Manitoba");
    result.Add("New Brunswick");
    result.Add("Newfoundland and Labrador");
    result.Add("Northwest Territories");
    result.Add("Nova Scotia");
    result.Add("Nunavut");
    result.Add("Ontario");
    result.Add("Prince Edward Island");
    result.Add("Quebec");
    result.Add("Saskatchewan");
    result.Add("Yukon Territory");
    result.Add("Quebec");
    result.Add("Newfoundland");
    return result;
  }

  /// <summary>
  /// Codes follow the same order as USStates, including the Armed Forces entries and the
  /// territories, so the two lists can be paired by index.
  /// </summary>
  public static List<string> USStatesAbr()
  {
    List<string> result = new List<string>();

    result.Add("AL");
    result.Add("AK");
    result.Add("AA");
    result.Add("AE");
    result.Add("AP");
    result.Add("AZ");
    result.Add("AR");
    result.Add("CA");
    result.Add("CO");
    result.Add("CT");
    result.Add("DE");
    result.Add("DC");
    result.Add("FL");
    result.Add("GA");
    result.Add("HI");
    result.Add("ID");
    result.Add("IL");
    result.Add("IN");
    result.Add("IA");
    result.Add("KS");
    result.Add("KY");
    result.Add("LA");
    result.Add("ME");
    result.Add("MD");
    result.Add("MA");
    result.Add("MI");
    result.Add("MN");
    result.Add("MS");
    result.Add("MO");
    result.Add("MT");
    result.Add("NE");
    result.Add("NV");
    result.Add("NH");
    result.Add("NJ");
    result.Add("NM");
    result.Add("NY");
    result.Add("NC");
    result.Add("ND");
    result.Add("OH");
    result.Add("OK");
    result.Add("OR");
    result.Add("PA");
    result.Add("RI");
    result.Add("SC");
    result.Add("SD");
    result.Add("TN");
    result.Add("TX");
    result.Add("UT");
    result.Add("VT");
    result.Add("VI");
    result.Add("VA");
    result.Add("WA");
    result.Add("WV");
    result.Add("WI");
    result.Add("WY");
    result.Add("AS");
    result.Add("FM");
    result.Add("GU");
    result.Add("MH");
    result.Add("MP");
    result.Add("PW");
    result.Add("PR");
    return result;
  }

  public static List<string> USStates()
  {
    List<string> result = new List<string>();

    result.Add("Alabama");
    result.Add("Alaska");
    result.Add("Armed Forces (Americas, except Canada)");
    result.Add("Armed Forces (Africa/Canada/Europe/Middle East)");
    result.Add("Armed Forces (Pacific)");
    result.Add("Arizona");
    result.Add("Arkansas");
    result.Add("California");
    result.Add("Colorado");
    result.Add("Connecticut");
    result.Add("Delaware");
    result.Add("District of Columbia");
    result.Add("Florida");
    result.Add("Georgia");
    result.Add("Hawaii");
    result.Add("Idaho");
    result.Add("Illinois");
    result.Add("Indiana");
    result.Add("Iowa");
    result.Add("Kansas");
    result.Add("Kentucky");
    result.Add("Louisiana");
    result.Add("Maine");
    result.Add("Maryland");
    result.Add("Massachusetts");
    result.Add("Michigan");
    result.Add("Minnesota");
    result.Add("Mississippi");
    result.Add("Missouri");
    result.Add("Montana");
    result.Add("Nebraska");
    result.Add("Nevada");
    result.Add("New Hampshire");
    result.Add("New Jersey");
    result.Add("New Mexico");
    result.Add("New York");
    result.Add("North Carolina");
    result.Add("North Dakota");
    result.Add("Ohio");
    result.Add("Oklahoma");
    result.Add("Oregon");
    result.Add("Pennsylvania");
    result.Add("Rhode Island");
    result.Add("South Carolina");
    result.Add("South Dakota");
    result.Add("Tennessee");
    result.Add("Texas");
    result.Add("Utah");
    result.Add("Vermont");
    result.Add("Virgin Islands");
    result.Add("Virginia");
    result.Add("Washington");
    result.Add("West Virginia");
    result.Add("Wisconsin");
    result.Add("Wyoming");
    result.Add("American Samoa");
    result.Add("Federated States of Micronesia");
    result.Add("Guam");
    result.Add("Marshall Islands");
    result.Add("Northern Mariana Islands");
    result.Add("Palau Island");
    result.Add("Puerto Rico");
    return result;
  }

  /// <summary>
  /// Parallel to MexicanProvinces by index. Some codes, such as NL and GU, also appear in the
  /// Canadian or US code lists, so a code alone does not identify the country.
  /// </summary>
  public static List<string> MexicanProvincesAbr()
  {
    List<string> result = new List<string>();

    result.Add("AG");
    result.Add("BA");
    result.Add("BJ");
    result.Add("CE");
    result.Add("CI");
    result.Add("CH");
    result.Add("CU");
    result.Add("CL");
    result.Add("DF");
    result.Add("DO");
    result.Add("GU");
    result.Add("GR");
    result.Add("HL");
    result.Add("JL");
    result.Add("MX");
    result.Add("MC");
    result.Add("MR");
    result.Add("NA");
    result.Add("NL");
    result.Add("OA");
    result.Add("PB");
    result.Add("QU");
    result.Add("QR");
    result.Add("SL");
    result.Add("SI");
    result.Add("SO");
    result.Add("TB");
    result.Add("TA");
    result.Add("TL");
    result.Add("VC");
    result.Add("YU");
    result.Add("ZA");
    return result;
  }

  public static List<string> MexicanProvinces()
  {
    List<string> result = new List<string>();

    result.Add("Aguascalientas");
    result.Add("Baja, California (Territory North)");
    result.Add("Baja California (Territory South)");
    result.Add("Campeche");
    result.Add("Chiapas");
    result.Add("Chihuahua");
    result.Add("Coahuila de Zaragoza");
    result.Add("Colima");
    result.Add("Distrito Federal");
    result.Add("Durango");
    result.Add("Guanajuato");
    result.Add("Guerrero");
    result.Add("Hidalgo");
    result.Add("Jalisco");
    result.Add("Mexico (State)");
    result.Add("Michoacan de Ocampo");
    result.Add("Morelos");
    result.Add("Nayarit");
    result.Add("Nuevo Leon");
    result.Add("Oaxaca");
    result.Add("Puebla");
    result.Add("Queretaro de Arteaga");
    result.Add("Quintana Roo");
    result.Add("San Luis Potosi");
    result.Add("Sinaloa");
    result.Add("Sonora");
    result.Add("Tabasco");
    result.Add("Tamaulipas");
    result.Add("Tlaxcala");
    result.Add("Veracruz-Llave");
    result.Add("Yucatan");
    result.Add("Zacatecas");
    return result;
  }

  public static bool IsCanadianProvince(string s)
  {
    // Builds both lists anew on each call and tests them with List.Contains, which is
    // case-sensitive. "ON" and "Ontario" match, but "on" does not.
    return CanadianProvinces().Contains(s) || CanadianProvincesAbr().Contains(s);
  }

  public static bool IsUSState(string s)
  {
    return USStates().Contains(s) || USStatesAbr().Contains(s);
  }

  public static bool IsMexicianProvince(string s)
  {
    return MexicanProvinces().Contains(s) || MexicanProvincesAbr().Contains(s);
  }

  public static string BooleanToYesNo(bool b)
  {
    if (!b)
    {
      return "No";
    }
    else
    {
      return "Yes";
    }
  }

  public static void Assert(bool condition)
  {
    // Throws a plain Exception rather than a Debug assertion, so it fires in release builds too.
    if (!condition)
      throw new Exception("Assertion failure");
  }

  public static void Assert(bool condition, string errorMessage)
  {
    if (!condition)
      throw new Exception(errorMessage);
  }

  public static int CInt32(uint value)
  {
    // The bits are reinterpreted without a check, so uint.MaxValue becomes -1 and any value above
    // int.MaxValue turns negative.
    return (int)value;
  }

  public static string GetMimeTypeFromFilename(string filename)
  {
    nint mimetype = 0;
    const string DEFAULT = "application/octet-stream";
    // Only a file name is passed, with no data buffer, so the MIME type is inferred from the name.
    // On success, the API allocates a Unicode string that has to be read first and then released
    // with CoTaskMemFree, which is the order the S_OK branch follows.
    int hr = UrlMon.FindMimeFromData(IntPtr.Zero, filename, null, 0, null, 0, out mimetype, 0);

    switch ((uint)hr)
    {
      case 0x80070057: // E_INVALIDARG
      case 0x8007000E: // E_OUTOFMEMORY
        throw Marshal.GetExceptionForHR(hr);

      case 0: // S_OK
        string str = Marshal.PtrToStringUni(mimetype);
        Marshal.FreeCoTaskMem(mimetype);
        return str;

      // Any other HRESULT falls back to the generic binary type instead of throwing.
      default:
        return DEFAULT;
    }
  }

  public static int CompareNullable(IComparable x, IComparable y)
  {
    // Null sorts before any non-null value, and two nulls are equal. Otherwise x.CompareTo
    // decides, which may throw if y is of an incompatible type.
    if ((x == null) && (y == null))
      return 0;
    else
      if (x == null)
      return -1;
    else
        if (y == null)
      return 1;
    else
      return x.CompareTo(y);
  }

  public static int CompareIntegerZeroHigh(int x, int y)
  {
    // Zero sorts after every non-zero number, like a blank: (0,5) gives 1, (5,0) gives -1, (0,0)
    // gives 0, and two non-zero values compare normally.
    if ((x == 0) || (y == 0))
    {
      if ((x != 0))
        return -1;
      else
          if ((y != 0))
        return 1;
      else
        return 0;
    }
    else
      return x.CompareTo(y);
  }

  public static string FetchCmdLineData(string[] args, string commandLineSwitch)
  {
    string result = null;

    // Finds the first argument equal to the switch, ignoring case. The next argument is returned
    // as the value; "" is returned when the switch is last or the next argument starts with "/". A
    // missing switch returns null, so callers can tell missing from empty.
    for (int index = 0; index < args.Length; index++)
    {
      if (SameText(args[index], commandLineSwitch))
      {
        if (index >= (args.Length - 1))
          result = "";
        else
          if (!args[index + 1].StartsWith("/")) // is it another command line switch?
          result = args[index + 1];
        else
          result = "";
        break;
      }
    }

    return result;
  }

  public static bool FindCmdLineSwitch(string switchName)
  {
    return FindCmdLineSwitch(switchName, true);
  }

  public static bool FindCmdLineSwitch(string switchName, bool ignoreCase)
  {
    // Environment.GetCommandLineArgs puts the program path at index 0, which matches only if it
    // starts with / or -. Either prefix is accepted here, whereas FindCmdLineOption looks only for
    // the "/" form.
    StringComparison comparisonType = (ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    string[] args = Environment.GetCommandLineArgs();

    foreach (string arg in args)
    {
      if (arg.StartsWith("/") || arg.StartsWith("-"))
      {
        string option = arg.Substring(1);

        if (string.Equals(option, switchName, comparisonType))
          return true;
      }
    }

    return false;
  }

  public static string FindCmdLineOption(string switchName)
  {
    // FetchCmdLineData returns null for a missing switch, and that is flattened to "", so an
    // absent option and one given without a value both read as empty.
    string switchNameWithSlash = '/' + switchName;
    string result = FetchCmdLineData(Environment.GetCommandLineArgs(), switchNameWithSlash);

    if (result != null)
      return result;
    else
      return "";
  }

  public static void GradientFillHorizontal(Graphics g, Rectangle rectangle, Color color1, Color color2)
  {
    GradientFillDirection(g, rectangle, color1, color2, LinearGradientMode.Horizontal);
  }

  public static void GradientFillVertical(Graphics g, Rectangle rectangle, Color color1, Color color2)
  {
    GradientFillDirection(g, rectangle, color1, color2, LinearGradientMode.Vertical);
  }

  public static void DrawSweep(Graphics g, Rectangle rectangle, Color color1, Color color2)
  {
    if (!rectangle.IsEmpty)
    {
      Rectangle rect = rectangle;
      // Splits the width in half using Math.Round's banker's rounding (a width of 101 gives 50).
      // It draws color1 to color2 on the first part and the mirror image on the second, so both
      // ends share color1 and color2 sits where they meet.
      int middlePoint = (int)Math.Round(rect.Width / 2.0);
      int oldRight = rect.Right;
      PixelOffsetMode oldPixelMode;

      oldPixelMode = g.PixelOffsetMode;
      try
      {
        // A half-pixel offset aligns gradient edges with pixel boundaries. The previous mode is
        // restored in finally, so the caller's Graphics is left as it was even if drawing throws.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        rect.X = 0;
        rect.Width = middlePoint;
        GradientFillHorizontal(g, rect, color1, color2);
        rect.X = middlePoint;
        rect.Width = oldRight - middlePoint;
        GradientFillHorizontal(g, rect, color2, color1);
      }
      finally
      {
        g.PixelOffsetMode = oldPixelMode;
      }
    }
  }

  public static void GradientFillDirection(Graphics graphics, Rectangle rectangle, Color color1, Color color2, LinearGradientMode linearGradientMode)
  {
    // do not attempt to fill an empty rectangle
    if ((!rectangle.IsEmpty) && (rectangle.Width != 0) && (rectangle.Height != 0))
    {
      Brush b;

      // LinearGradientBrush throws when its rectangle has zero width or height, which is why the
      // guard above skips such rectangles.
      b = new LinearGradientBrush(rectangle, color1, color2, linearGradientMode);
      try
      {
        graphics.FillRectangle(b, rectangle);
      }
      finally
      {
        b.Dispose();
      }
    }
  }

  public static Color MakeColor(long color)
  {
    // The long is cut to its low 32 bits, so a constant with a top byte of FF becomes a negative
    // int whose bit pattern Color.FromArgb reads as alpha, red, green, blue. A constant without a
    // top byte would come out fully transparent.
    return Color.FromArgb((int)color);
  }

  public static Point TopLeft(Rectangle rect)
  {
    return new Point(rect.Left, rect.Top);
  }

  public static Point TopRight(Rectangle rect)
  {
    // Rectangle.Right and Bottom equal X+Width and Y+Height, one pixel past the last pixel inside
    // the rectangle.
    return new Point(rect.Right, rect.Top);
  }

  public static Point BottomLeft(Rectangle rect)
  {
    return new Point(rect.Left, rect.Bottom);
  }

  public static Point BottomRight(Rectangle rect)
  {
    return new Point(rect.Right, rect.Bottom);
  }

  public static string FetchHtmlText(string method, string url)
  {
    HttpWebRequest req;
    HttpWebResponse response;

    // The method string is used as given, for example GET. GetResponse throws WebException for
    // HTTP error statuses, so only successful responses are read. The reader is disposed before
    // the response is closed.
    req = (HttpWebRequest)WebRequest.Create(url);
    req.Method = method;

    response = (HttpWebResponse)req.GetResponse();
    try
    {
      StreamReader sr;

      // StreamReader decodes as UTF-8 unless a byte-order mark says otherwise; the charset
      // declared in the response is not consulted.
      sr = new StreamReader(response.GetResponseStream());
      try
      {
        return sr.ReadToEnd();
      }
      finally
      {
        sr.Dispose();
      }
    }
    finally
    {
      response.Close();
    }
  }

  public static string GetComputerName()
  {
    return Environment.MachineName;
  }

  public static string GetUsername()
  {
    return Environment.UserName;
  }

  public static string BytesToKilobytes(long bytes)
  {
    return BytesToKilobytes(bytes, true);
  }

  public static string BytesToKilobytes(long bytes, bool useSIUnits)
  {
    // Integer division rounds down, so 1536 and 2047 bytes both give "1 KiB". Below 1024, the
    // exact count is shown with "bytes". The flag only changes the unit label.
    if (bytes < 1024)
      return bytes.ToString() + " bytes";
    else
    {
      if (!useSIUnits)
        return (bytes / 1024).ToString() + " KB";
      else
        return (bytes / 1024).ToString() + " KiB";
    }
  }

  public static bool IsNullGuid(Guid guid)
  {
    return guid == Guid.Empty;
  }

  public static string Googlizer(string inputSearch, string fieldname, GoogleSearchMode mode)
  {
    // Builds a SQL WHERE fragment from the trimmed term. Every pattern goes through QuotedStr, so
    // quotes inside the term are doubled. A blank term returns "", so callers can leave the clause
    // out.
    string term = inputSearch.Trim();

    if (term.Length > 0)
    {
      string v1 = term;
      string result = "";

      switch (mode)
      {
        case GoogleSearchMode.WholeWord:
          // WholeWord matches the term as a space-delimited word in four places: at the start, in
          // the middle, at the end, or as the whole value. With term cat this tests 'cat %', '%
          // cat %', '% cat' and 'cat'.
          result = "((" + fieldname + " LIKE " + Toolkit.QuotedStr(v1 + " %") + ") OR (" + fieldname + " LIKE " + Toolkit.QuotedStr("% " + v1 + " %") + ") OR (" + fieldname + " LIKE " + Toolkit.QuotedStr("% " + v1) + ") OR (" + fieldname + " LIKE " + Toolkit.QuotedStr(v1) + "))";
          break;
        case GoogleSearchMode.StartsWith:
          // StartsWith matches a word beginning with the term, either at the start of the field or
          // after a space. EndsWith below mirrors it for a word ending with the term.
          result = "((" + fieldname + " LIKE " + Toolkit.QuotedStr(v1 + "%") + ") OR (" + fieldname + " LIKE " + Toolkit.QuotedStr("% " + v1 + "%") + "))";
          break;
        case GoogleSearchMode.EndsWith:
          result = "((" + fieldname + " LIKE " + Toolkit.QuotedStr("%" + v1 + " %") + ") OR (" + fieldname + " LIKE " + Toolkit.QuotedStr("%" + v1) + "))";
          break;
        case GoogleSearchMode.FieldsStartWith:
          // FieldsStartWith tests only the start of the whole value, FieldEquals tests exact
          // equality, and Anywhere tests for a substring. A mode value outside the enum leaves
          // result empty.
          result = "((" + fieldname + " LIKE " + Toolkit.QuotedStr(v1 + "%") + "))";
          break;
        case GoogleSearchMode.FieldEquals:
          result = "((" + fieldname + " = " + Toolkit.QuotedStr(v1) + "))";
          break;
        case GoogleSearchMode.Anywhere:
          result = "((" + fieldname + " LIKE " + Toolkit.QuotedStr("%" + v1 + "%") + "))";
          break;
      }

      return result;
    }
    else
      return "";
  }

  public static bool SameText(string s1, string s2)
  {
    // Compares ordinally and ignores case, so results do not shift with the current culture; two
    // nulls count as equal.
    return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
  }

  public static int CompareNumericText(string s1, string s2)
  {
    float f1;
    // Parses as float in the current culture. A number sorts above non-numeric text, two
    // non-numbers fall back to CompareText, and two numbers compare by value, so "10" sorts above
    // "9" even though it would sort below it as text.
    bool isFloat1 = float.TryParse(s1, out f1);
    float f2;
    bool isFloat2 = float.TryParse(s2, out f2);

    if (isFloat1 && !isFloat2)
    { return 1; }
    else if (!isFloat1 && isFloat2)
    { return -1; }
    else if (!isFloat1 || !isFloat2)
    { return CompareText(s1, s2); }
    // at this point, we have two floats
    else if (f1 > f2)
    { return 1; }
    else if (f1 < f2)
    { return -1; }
    else
    { return 0; }
  }

  public static int CompareText(string s1, string s2)
  {
    return String.Compare(s1, s2, StringComparison.OrdinalIgnoreCase);
  }

  public static int CompareNumericTextBlankHigh(string s1, string s2)
  {
    // Blank means null or empty, and it sorts after everything else: ("", "5") gives 1, ("5", "")
    // gives -1, and two blanks are equal.
    if (String.IsNullOrEmpty(s1))
    {
      if (!String.IsNullOrEmpty(s2))
        return 1;
      else
        return 0;
    }
    else
      if (String.IsNullOrEmpty(s2))
      return -1;
    else
      return CompareNumericText(s1, s2);
  }

  public static int CompareTextBlankHigh(string s1, string s2)
  {
    if (String.IsNullOrEmpty(s1))
    {
      if (!String.IsNullOrEmpty(s2))
        return 1;
      else
        return 0;
    }
    else
      if (String.IsNullOrEmpty(s2))
      return -1;
    else
      return CompareText(s1, s2);
  }

  public static bool InsideXPCheckbox(Rectangle boundsRectangle, Point point)
  {
    Rectangle r;

    // Assumes a 13-by-13 pixel check box centred in the cell, using integer division. Bounds
    // (0,0,20,20) place the box at (3,3), and only points inside it return true.
    r = new Rectangle(boundsRectangle.Left + (boundsRectangle.Width - 13) / 2, boundsRectangle.Top + (boundsRectangle.Height - 13) / 2, 13, 13);
    if (r.Contains(point) == false)
    { return false; }
    else
    { return true; }
  }

  public static Rectangle ScaleRect(Rectangle rect, SizeF scaleFactor)
  {
    // Each coordinate is multiplied and rounded on its own, so the right edge may differ by one
    // from rounding Right directly.
    return new Rectangle((int)Math.Round(rect.X * scaleFactor.Width), (int)Math.Round(rect.Y * scaleFactor.Height), (int)Math.Round(rect.Width * scaleFactor.Width), (int)Math.Round(rect.Height * scaleFactor.Height));
  }

  public static Rectangle ScaleRect(Rectangle targetRect, Rectangle containerRect, ScaleRectMode scaleRectMode)
  {
    int targetRectWidth = targetRect.Width;
    int targetRectHeight = targetRect.Height;
    int containerRectWidth = containerRect.Width;
    int containerRectHeight = containerRect.Height;

    // If the target or the container has both sides zero, the result is an empty size at the
    // target's location. A container with one zero side forces fitting to its other side.
    if ((targetRectWidth != 0) || (targetRectHeight != 0))
    {
      if ((containerRectWidth != 0) || (containerRectHeight != 0))
      {
        if (containerRectWidth == 0)
        {
          scaleRectMode = ScaleRectMode.FitHeight;
        }
        else if (containerRectHeight == 0)
        {
          scaleRectMode = ScaleRectMode.FitWidth;
        }
        else if (scaleRectMode == ScaleRectMode.BestFit)
        {
          // if the target rect's width/height ratio is greater than
          // the containerRect's width/height ratio, we'll pad it
          if (((double)targetRectWidth / (double)targetRectHeight) >= ((double)containerRectWidth / (double)containerRectHeight))
            scaleRectMode = ScaleRectMode.FitWidth;
          else
            scaleRectMode = ScaleRectMode.FitHeight;
        }

        int width = 0;
        int height = 0;

        // BestFit has already been turned into a concrete mode here. Trace: a 200x100 target
        // (ratio 2) in a 100x100 container (ratio 1) chooses FitWidth, giving width 100 and height
        // round(100 * 0.5) = 50.
        switch (scaleRectMode)
        {
          case ScaleRectMode.FitWidth:
            width = containerRectWidth;
            height = (int)Math.Round(targetRectHeight * ((float)width / (float)targetRectWidth));
            break;
          case ScaleRectMode.FitHeight:
            height = containerRectHeight;
            width = (int)Math.Round(targetRectWidth * ((float)height / (float)targetRectHeight));
            break;
          default:
            throw new ArgumentException("Unknown type of ScaleRectMode", "scaleRectMode");
        }
        // Only the size changes; the result keeps targetRect's location, so any centring inside
        // the container is left to the caller.
        return new Rectangle(targetRect.Location, new Size(width, height));
      }
      else
        return new Rectangle(targetRect.Location, Size.Empty);
    }
    else
      return new Rectangle(targetRect.Location, Size.Empty);
  }

  public static Color ColorBlend(Color c1, Color c2, double mix)
  {
    // mix is the weight given to c1: 1 gives c1, 0 gives c2, and 0.25 with red channels 200 and 0
    // gives 50. Channels are truncated rather than rounded, and the result is opaque because alpha
    // is not blended.
    if ((mix < 0) || (mix > 1.0))
      throw new ArgumentOutOfRangeException("mix", mix, "mix value out of range, must be [0..1]");
    double negMix = 1 - mix;

    return Color.FromArgb((int)((c1.R * mix) + (c2.R * negMix)), (int)((c1.G * mix) + (c2.G * negMix)), (int)((c1.B * mix) + (c2.B * negMix)));
  }

  public static void DrawButtonGradient(Graphics graphics, Rectangle rectangle)
  {
    DrawButtonGradient(graphics, rectangle, false, false);
  }

  public static void DrawButtonGradient(Graphics graphics, Rectangle rectangle, Color baseColor)
  {
    DrawButtonGradient(graphics, rectangle, baseColor, false);
  }

  public static void DrawButtonGradient(Graphics graphics, Rectangle rectangle, bool selected, bool hotLight)
  {
    // The selected and normal states choose different base colors; the top of the gradient is
    // always white.
    Color baseColor = selected ? MakeColor(0xFFEE9311) : MakeColor(0xFF8DAED9);

    DrawButtonGradient(graphics, rectangle, baseColor, hotLight);
  }

  public static void DrawButtonGradient(Graphics graphics, Rectangle rectangle, Color baseColor, bool hotLight)
  {
    if (!rectangle.IsEmpty)
    {
      LinearGradientBrush b;

      b = new LinearGradientBrush(rectangle, Color.White, baseColor, LinearGradientMode.Vertical);
      try
      {
        // Blend factors give the fraction of the way from white to the base color at each
        // position, so the color steps sharply between 45% and 55% of the height. No factor
        // reaches 1, so the base color never appears at full strength; the hot-light set uses a
        // flatter curve.
        Blend blend = new Blend();

        if (!hotLight)
        {
          blend.Positions = new[] {
            0.0f,
            (float)0.45,
            (float)0.55,
            1.0f
          };
          blend.Factors = new float[] {
            0.25f,
            0.35f,
            0.53f,
            0.40f
          };
        }
        else
        {
          blend.Positions = new[] {
            0.0f,
            (float)0.45,
            (float)0.55,
            1.0f
          };
          blend.Factors = new float[] {
            0.31f,
            0.37f,
            0.44f,
            0.39f
          };
        }
        b.Blend = blend;
        graphics.FillRectangle(b, rectangle);
      }
      finally
      {
        b.Dispose();
      }
    }
  }

  public static void SpawnIEWithSource(string szHtml)
  {
    // Forwards to the late-bound variant; the temp-file variant runs only when called directly.
    SpawnIEWithSourceNoTempFile(szHtml);
  }

  public static void SpawnIEWithSourceUsingTempFile(string szHtml)
  {
    IWebBrowser2 ieWebBrowser;

    // Creates the browser through its automation interface and navigates to about:blank before
    // loading the real page.
    ieWebBrowser = (IWebBrowser2)new InternetExplorer();
    {
      var withBlock = ieWebBrowser;
      object objM = System.Reflection.Missing.Value;
      object url = "about:blank";

      withBlock.Navigate2(ref url, ref objM, ref objM, ref objM, ref objM);
      // GetTempFileName creates an empty file, which is renamed to .htm so it is rendered as HTML.
      // sTempFileName is updated after the move, so the finally block deletes the renamed file
      // rather than the old name.
      string sTempFileName = Path.GetTempFileName();
      try
      {
        // Rename the temp filename so that we read/treat it as an .htm file
        string sHtmlFileName = Path.ChangeExtension(sTempFileName, "htm");
        File.Move(sTempFileName, sHtmlFileName);
        sTempFileName = sHtmlFileName;
        StreamWriter sw = new StreamWriter(sTempFileName);
        sw.Write(szHtml);
        sw.Close();

        url = sTempFileName;
        withBlock.Navigate2(ref url, ref objM, ref objM, ref objM, ref objM);
        // Polls every 20 ms with no timeout, so the calling thread blocks until loading completes.
        // The file is deleted only after that, once the browser has read it.
        while (!(withBlock.ReadyState == tagREADYSTATE.READYSTATE_COMPLETE))
          // Wait until the window is displayed and ready, because just launching the
          // instance off will result in only an EMPTY window (with "title" only), which
          // could confuse the heck out of 99% of people using this remote diagnosis.
          Thread.Sleep(20);
      }
      finally
      {
        try
        {
          File.Delete(sTempFileName);
        }
        catch (IOException)
        {
          // We really don't care if this times out...  Not sure if we want to check for locking
          // under NT "in case" someone's HORRIBLE disk quota settings actually prevent them from
          // deleting the temp files..  Silence is golden though...
        }
      }
      // Show it -- note - if the window is 'visible', this will just
      // bring it to the top of the z-order
      withBlock.Visible = true;
    }
  }

  public static void SpawnIEWithSourceNoTempFile(string szHtml)
  {
    // Use late-bound types for this object.
    Type oIEprogId;
    object oIE;
    object oDoc;
    object[] myArgs;

    // Every call is late-bound through the ProgID and InvokeMember, so member names are resolved
    // at run time and IgnoreCase lets them match regardless of casing. The HTML is written
    // straight into the about:blank document with Write and then Close, so no file is created.
    oIEprogId = System.Type.GetTypeFromProgID("InternetExplorer.Application");
    oIE = Activator.CreateInstance(oIEprogId);
    myArgs = new object[] { "about:blank" };
    oIE.GetType().InvokeMember("Navigate2", BindingFlags.IgnoreCase | BindingFlags.InvokeMethod, null, oIE, myArgs);
    oDoc = oIE.GetType().InvokeMember("Document", BindingFlags.IgnoreCase | BindingFlags.GetProperty, null, oIE, null);
    myArgs = new object[] { szHtml };
    oDoc.GetType().InvokeMember("Write", BindingFlags.IgnoreCase | BindingFlags.InvokeMethod, null, oDoc, myArgs);
    oDoc.GetType().InvokeMember("Close", BindingFlags.IgnoreCase | BindingFlags.InvokeMethod, null, oDoc, null);
    // Show it -- note - if the window is 'visible', this will just
    // bring it to the top of the z-order
    myArgs = new object[] { true };
    oIE.GetType().InvokeMember("Visible", BindingFlags.IgnoreCase | BindingFlags.SetProperty, null, oIE, myArgs);
  }

  public static string TellMeAboutMethod(object doc, string methodName)
  {
    MethodInfo mi;

    mi = doc.GetType().GetMethod(methodName);
    return mi.GetParameters().ToString();
  }

  public static string TellMeAboutThisObject(object obj)
  {
    Type typ;
    Assembly aasm;

    typ = obj.GetType();
    aasm = typ.Assembly;
    // Builds a multi-line description of the object's runtime type: full name, namespace, the
    // assembly's full name and its file location, which is empty for an assembly loaded from
    // bytes.
    return "Type Name: " + typ.FullName + Environment.NewLine + "Namspace: " + typ.Namespace + Environment.NewLine + "From assembly: " + aasm.FullName + Environment.NewLine + "Located at: " + aasm.Location;
  }

  public static string ListToString(IList list)
  {
    string result = "";

    // Items are joined with CRLF. The separator is added only when the text so far is non-empty,
    // so ["", "b"] gives "b" with no leading blank line. A null item throws
    // NullReferenceException.
    foreach (object o in list)
    {
      if (result != "")
        result += CRLF;
      result += o.ToString();
    }

    return result;
  }

  public static void DisposeAndNull(ref object o)
  {
    // Disposes the object if it implements IDisposable and clears the caller's reference, so a
    // second call does nothing.
    if (o != null)
    {
      if (o is IDisposable)
        ((IDisposable)o).Dispose();
      o = null;
    }
  }

  public static void DisposeAndNull(object o)
  {
    // The argument is passed by value, so this overload disposes the object but leaves the
    // caller's variable pointing at it.
    if ((o != null) && (o is IDisposable))
    {
      ((IDisposable)o).Dispose();
    }
  }

  public static string DateToStr(DateTime value)
  {
    string pattern = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
    // enclose the date separator between separators, in case it may clash
    // with month or day symbols. e.g. dd'/'mm'/'yyyy
    pattern = pattern.Replace("/", "'/'");
    // In .NET format strings, an unquoted "/" is replaced by the culture's date separator; quoting
    // it forces a literal slash wherever the short pattern has one.
    return value.ToString(pattern);
  }

  public static string TimeToStr(DateTime value)
  {
    string pattern = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
    // enclose the time separator between separator chars, in case it may clash
    // with hour symbols. e.g. hh':'mm
    pattern = pattern.Replace(":", "':'");
    // Quoting ":" the same way keeps it from being replaced by the culture's time separator.
    return value.ToString(pattern);
  }

  public static string DateTimeToStr(DateTime datetime)
  {
    // DateTime.MinValue is treated as no value and prints as "". Any other value prints as date, a
    // space, then time, using the current culture's short patterns.
    if (datetime != DateTime.MinValue)
    {
      string pattern = DateToStr(datetime) + " " + TimeToStr(datetime);
      return pattern;
    }
    return "";
  }

  public static string DateTimeToISOStr(DateTime value)
  {
    // No time-zone offset is written, so DateTimeKind is not kept through a round trip.
    return (value.ToString(Toolkit.IsoDateTimeFormat));
  }

  public static string DateToISOStr(DateTime value)
  {
    return (value.ToString(Toolkit.IsoDateFormat));
  }

  public static string TimeToISOStr(DateTime value)
  {
    return (value.ToString(Toolkit.IsoTimeFormat));
  }

  public static DateTime ISOStrToDateTime(string s)
  {
    // ParseExact needs the whole pattern, including three fractional digits; a value without the
    // .fff part throws FormatException.
    return DateTime.ParseExact(s, Toolkit.IsoDateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
  }

  public static DateTime ISOStrToDate(string s)
  {
    return DateTime.ParseExact(s, Toolkit.IsoDateFormat, System.Globalization.CultureInfo.InvariantCulture);
  }

  public static DateTime ISOStrToTime(string s)
  {
    // only grab characters after the T
    int tIndex = s.IndexOf("T");
    // A T at index 0 is not treated as a separator, because tIndex must be positive, so a bare
    // time string is parsed whole.
    string startFrom = (tIndex > 0) ? s.Substring(tIndex + 1) : s;
    return DateTime.ParseExact(startFrom, Toolkit.IsoTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
  }

  public static int Y2kSlidingWindow(int twoDigitYear)
  {
    return Y2kSlidingWindow(twoDigitYear, 80);
  }

  public static int Y2kSlidingWindow(int twoDigitYear, int pivot)
  {
    // Values of 1000 and above are returned unchanged; 100 to 999 and negative values throw.
    // TwoDigitYearMax is set to the current year plus (100 - pivot), and ToFourDigitYear picks the
    // year within the hundred years ending there. With the default pivot of 80, that window ends
    // 20 years ahead.
    if (twoDigitYear < 1000)
    {
      if ((twoDigitYear < 0) || (twoDigitYear > 99))
        throw new ArgumentException("twoDigitYear must be 0..99", "twoDigitYear");
      int currentYear;
      currentYear = DateTime.Now.Year;
      System.Globalization.GregorianCalendar cal = new System.Globalization.GregorianCalendar();

      cal.TwoDigitYearMax = currentYear + (100 - pivot);
      return cal.ToFourDigitYear(twoDigitYear);
    }
    else
      return twoDigitYear;
  }

  public static string DurationToStr(TimeSpan duration)
  {
    return DurationToStr(duration, DurationFormat.Full);
  }

  public static string DurationToStr(TimeSpan duration, DurationFormat format)
  {
    string formatDaysStr, formatHoursStr, formatMinutesStr, formatSecsStr, formatSeparator;
    string formatPluralChar;

    // Full and Compact use words with a plural "s" and a comma with no space, and UltraCompact
    // uses single letters separated by spaces. CompactColon returns hours:mm:ss straight away,
    // built from the Hours, Minutes and Seconds components.
    switch (format)
    {
      case DurationFormat.Compact:
        {
          formatDaysStr = " day";
          formatHoursStr = " hr";
          formatMinutesStr = " min";
          formatSecsStr = " sec";
          formatSeparator = ",";
          formatPluralChar = "s";
          break;
        }

      case DurationFormat.UltraCompact:
        {
          formatDaysStr = "d";
          formatHoursStr = "h";
          formatMinutesStr = "m";
          formatSecsStr = "s";
          formatSeparator = " ";
          formatPluralChar = "";
          break;
        }

      case DurationFormat.CompactColon:
        {
          return (duration.Hours.ToString("0") + ":" + duration.Minutes.ToString("00") + ":" + duration.Seconds.ToString("00"));
        }

      default:
        {
          formatDaysStr = " day";
          formatHoursStr = " hour";
          formatMinutesStr = " minute";
          formatSecsStr = " second";
          formatSeparator = ",";
          formatPluralChar = "s";
          break;
        }
    }

    // Components used are limited by the largest non-zero unit. Trace in Full format: 1 day 2 h 30
    // min 5 s gives "1 day,2 hours", and 1 h 5 min 7 s gives "1 hour,5 minutes".
    int days = duration.Days;
    int hours = duration.Hours;
    int minutes = duration.Minutes;
    int seconds = duration.Seconds;

    // logic to drop the time component, if it can be deduced from the days component
    if (days > 0)
    {
      minutes = 0;
      seconds = 0;
    }
    // logic to drop the minutes and seconds components, if it can be deduced from the hours component
    if (hours > 0)
    {
      seconds = 0;
    }

    // A zero duration skips every component and returns an empty string.
    string result = "";

    if (days > 0)
    {
      result += days.ToString() + formatDaysStr;
      if (days > 1)
      {
        result += formatPluralChar;
      }
    }
    if (hours > 0)
    {
      if (result != "")
      { result += formatSeparator; }
      result += hours.ToString() + formatHoursStr;
      if (hours > 1)
      {
        result += formatPluralChar;
      }
    }
    if (minutes > 0)
    {
      if (result != "")
      { result += formatSeparator; }
      result += minutes.ToString() + formatMinutesStr;
      if (minutes > 1)
      {
        result += formatPluralChar;
      }
    }
    if (seconds > 0)
    {
      if (result != "")
      { result += formatSeparator; }
      result += seconds.ToString() + formatSecsStr;
      if (seconds > 1)
      {
        result += formatPluralChar;
      }
    }
    return result;
  }

  public static DateTime SetTime(DateTime date, TimeSpan newTime)
  {
    // Keeps the calendar day and replaces the time of day. A TimeSpan of 24 hours or more rolls
    // into later days.
    return date.Date.Add(newTime);
  }

  public static DateTime SetTime(DateTime date, DateTime newTime)
  {
    return date.Date.Add(newTime.TimeOfDay);
  }

  public static string Copy(string s, int startIndex, int length)
  {
    // Tolerant substring: a start at or past the end gives "", a length of zero or less means to
    // the end, and an over-long length is clipped, so ("abcdef", 4, 5) gives "ef". A negative
    // start still throws from Substring.
    if (startIndex < s.Length)
    {
      if (length > 0)
      {
        if (startIndex + length > s.Length)
          length = s.Length - startIndex;
        return s.Substring(startIndex, length);
      }
      else
        return s.Substring(startIndex);
    }
    else
      return "";
  }

  public static string Left(string s, int length)
  {
    // Returns at most length characters, or the whole string when length is larger. A null string,
    // or a negative length on a non-empty string, throws.
    if (s.Length > 0)
    {
      if (s.Length < length)
        length = s.Length;
      return s.Substring(0, length);
    }
    else
      return "";
  }

  public static Image ImageResize(Image sourceImage, Size newSize)
  {
    bool isIndexedPixelFormat;
    Bitmap result;

    // Graphics.FromImage cannot draw on indexed pixel formats, so those formats, certain 16-bit
    // formats and undefined formats fall back to the Bitmap default; other formats are kept.
    isIndexedPixelFormat = ((sourceImage.PixelFormat == PixelFormat.Format1bppIndexed) || (sourceImage.PixelFormat == PixelFormat.Format4bppIndexed) || (sourceImage.PixelFormat == PixelFormat.Format8bppIndexed) || (sourceImage.PixelFormat == PixelFormat.Undefined) || (sourceImage.PixelFormat == PixelFormat.DontCare) || (sourceImage.PixelFormat == PixelFormat.Format16bppArgb1555) || (sourceImage.PixelFormat == PixelFormat.Format16bppGrayScale));
    if (isIndexedPixelFormat == true)
    {
      result = new Bitmap(newSize.Width, newSize.Height);
    }
    else
    {
      result = new Bitmap(newSize.Width, newSize.Height, sourceImage.PixelFormat);
    }

    using (Graphics g = Graphics.FromImage(result))
    {
      // Scales with high-quality bicubic interpolation. The returned bitmap is new and belongs to
      // the caller, and the source is not disposed.
      g.SmoothingMode = SmoothingMode.HighQuality;
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      g.DrawImage(sourceImage, 0, 0, result.Width, result.Height);
    }
    return result;
  }

  public static Image GetThumbnail(string path, Size thumbSize)
  {
    // Tries the thumbnail embedded in the file's metadata first, which avoids decoding the full
    // image. Without one, the full image is loaded, shrunk with GetThumbnailImage and then
    // disposed. A file that Image.FromFile cannot load returns null.
    Image image = GetImageThumbnail(path);

    if (image == null)
    {
      Image initialImage;

      try
      {
        initialImage = Image.FromFile(path);
      }
      catch
      {
        // not a format we can convert, return
        return null;
      }
      try
      {
        image = GetThumbnail(initialImage, thumbSize);
      }
      finally
      {
        initialImage.Dispose();
      }

      return image;
    }
    else
    {
      // An embedded thumbnail is resized only when it is larger than thumbSize in either
      // dimension; a smaller one is returned at its own size, not enlarged.
      Size newSize = ScaleSize(image.Size, thumbSize);

      // no point in scaling if the new size has a component that's greater than the current size
      if ((image.Size.Width > thumbSize.Width) || (image.Size.Height > thumbSize.Height))
        return Toolkit.ImageResize(image, newSize);
      else
        return image;
    }
  }

  public static Image GetThumbnail(Image image, Size thumbSize)
  {
    Size newSize = ScaleSize(image.Size, thumbSize);

    // GetThumbnailImage requires an abort-callback delegate, and this one returns false. The size
    // comes from ScaleSize, which keeps the aspect ratio inside thumbSize.
    return image.GetThumbnailImage(newSize.Width, newSize.Height, DummyThumbnailCallback, IntPtr.Zero);
  }

  private static bool DummyThumbnailCallback()
  {
    return false;
  }

  public static Image GetImageThumbnail(string path)
  {
    const int cPropertyTagThumbnailData = 0x501B;
    FileStream stream;
    PropertyItem propertyItem = null;

    stream = File.OpenRead(path);
    try
    {
      // useEmbeddedColorManagement and validateImageData are both false, so the header and
      // property items are read without validating the image data.
      Image image = Image.FromStream(stream, false, false);
      try
      {
        // if the image doesn't have a thumbnail, abort
        bool foundIndex = false;

        for (int i = 0; i < image.PropertyIdList.Length; i++)
        {
          if (image.PropertyIdList[i] == cPropertyTagThumbnailData)
          {
            foundIndex = true;
            break;
          }
        }
        if (!foundIndex)
        {
          return null; // don't want this object reclaimed since the thumbnail may be bigger, or smaller than the required size
        }
        // Only the property item is kept; the Image and FileStream are released in the finally
        // blocks before the thumbnail bytes are used.
        propertyItem = image.GetPropertyItem(cPropertyTagThumbnailData);
      }
      finally
      {
        image.Dispose();
      }
    }
    finally
    {
      stream.Close();
    }

    byte[] buffer;
    MemoryStream memoryStream;

    // A file that cannot be read as an image throws from Image.FromStream above rather than
    // returning null; only a missing thumbnail tag gives null.
    buffer = propertyItem.Value;
    // The MemoryStream is left open because GDI+ needs the stream for the lifetime of an Image
    // created from it, and disposing it would break later use of the returned thumbnail.
    memoryStream = new MemoryStream(buffer.Length);
    // write the bytes for the memory stream
    memoryStream.Write(buffer, 0, buffer.Length);
    memoryStream.Position = 0;
    return Image.FromStream(memoryStream);
  }

  public static Image ImageResize(Icon source, Size newSize)
  {
    // The Icon constructor picks the closest size stored in the icon. When that is not an exact
    // match, the bitmap is rescaled with ImageResize.
    Icon result = new Icon(source, newSize);

    if (result.Size == newSize)
      return result.ToBitmap();
    return ImageResize(result.ToBitmap(), newSize);
  }

  public static bool IsValidUri(string uriString)
  {
    Uri uri;

    // The empty string is rejected explicitly. With RelativeOrAbsolute, Uri.TryCreate accepts most
    // other text as a relative URI, so "abc" counts as valid; null reaches TryCreate and returns
    // false.
    if (uriString == "")
    {
      return false;
    }
    if (Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out uri) == false)
    {
      return false;
    }
    else
    { return true; }
  }

  public static bool IsValidUri(string uriString, bool allowBlank)
  {
    Uri uri;

    if (uriString == "")
    {
      // allowBlank only changes the answer for ""; every other input behaves as in the
      // one-argument overload.
      if (allowBlank == false)
      {
        return false;
      }
      else
      {
        return true;
      }
    }
    if (Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out uri) == false)
    {
      return false;
    }
    else
    { return true; }
  }

  public static bool IsValidUri(string uriString, out string uriCanonicalized)
  {
    bool result = false;

    uriCanonicalized = "";
    if (uriString != "")
    {
      Uri uri;

      // This overload requires an absolute URI and returns its AbsoluteUri, the normalized,
      // escaped form. Relative text such as "abc" fails here, although the other overloads accept
      // it.
      if (Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out uri) && uri.IsAbsoluteUri)
      {
        uriCanonicalized = uri.AbsoluteUri;
        result = true;
      }
    }

    return result;
  }

  public static string CanonicalizeUri(string uriString)
  {
    string result;
    // Returns the canonical form for an absolute URI; anything else is handed back unchanged.
    if (IsValidUri(uriString, out result))
    {
      return result;
    }
    else
    {
      result = uriString;
      return result;
    }
  }

  public static void LogToFile(string filename, string contents)
  {
    LogToFile(filename, contents, Encoding.UTF8);
  }

  public static void LogToFile(string filename, string contents, Encoding encoding)
  {
    // Let's just use the crude ftp log methodology
    // Try to create a subdirectory to save it in first
    string subdirectory = Path.GetDirectoryName(filename);

    // Missing parent folders are created first, so the append does not fail for lack of a
    // directory. A bare file name has no directory part and is written relative to the current
    // directory. Each call appends contents followed by a newline.
    if (!string.IsNullOrEmpty(subdirectory) && !Directory.Exists(subdirectory))
    {
      Directory.CreateDirectory(subdirectory);
    }
    // Now write it
    File.AppendAllText(filename, contents + Environment.NewLine, encoding);
  }

  public static string HtmlEncode(string s)
  {
    return HttpUtility.HtmlEncode(s);
  }

  public static bool ParseUserDomainAccount(string username, out string domain, out string accountName)
  {
    string sExtractionRE = @"^([a-z][a-z0-9.-]+)\\(?![\x20.]+$)([^\\/""[\]:|<>+=;,?*@]+)$";
    Match result = Regex.Match(username, sExtractionRE, RegexOptions.IgnoreCase);

    if (result.Success == false)
    {
      domain = "";
      accountName = "";
      return false;
    }
    else
    {
      domain = result.Groups[1].Value;
      accountName = result.Groups[2].Value;
      return true;
    }
  }

  public static bool ParseVersionString(string version, out int major, out int minor, out int release, out int build)
  {
    // Requires exactly four dot-separated numbers, so "1.2.3" fails. The regex does not limit the
    // size of each part, so Convert.ToInt32 throws OverflowException for a part beyond the int
    // range.
    string sExtractionRE = @"^([0-9]+)\.([0-9]+)\.([0-9]+)\.([0-9]+)$";
    Match result = Regex.Match(version, sExtractionRE);

    if (result.Success == false)
    {
      major = 0;
      minor = 0;
      release = 0;
      build = 0;
      return false;
    }
    else
    {
      major = Convert.ToInt32(result.Groups[1].Value);
      minor = Convert.ToInt32(result.Groups[2].Value);
      release = Convert.ToInt32(result.Groups[3].Value);
      build = Convert.ToInt32(result.Groups[4].Value);
      return true;
    }
  }

  public static Size ScaleSize(Size size, float widthScaleFactor, float heightScaleFactor)
  {
    // Each side is scaled and rounded on its own, using Math.Round's banker's rounding.
    return new Size((int)Math.Round(size.Width * widthScaleFactor), (int)Math.Round(size.Height * heightScaleFactor));
  }

  public static Size ScaleSize(Size originalSize, Size containingSize)
  {
    // Fits originalSize inside containingSize while keeping its aspect ratio. Trace: 400x300
    // (ratio 1.33) into 100x100 (ratio 1) takes the width branch with scale 0.25, giving 100x75.
    // An all-zero original or container gives Size.Empty, and a container with one zero side
    // returns that container side with zero for the other.
    if ((originalSize.Width != 0) || (originalSize.Height != 0))
    {
      if ((containingSize.Width != 0) || (containingSize.Height != 0))
      {
        // did the initial assumption of the aspect ratio of the image work?
        if (containingSize.Width != 0) // if we have a valid desired width for the image
        {
          if (containingSize.Height != 0) // and we have a valid desired height for the image also
          {
            // then we need to compare aspect ratio
            double originalSizeAspectRatio = ((float)originalSize.Width / (float)originalSize.Height);
            double containingSizeAspectRatio = ((float)containingSize.Width / (float)containingSize.Height);

            // if the containing space is narrower than our image...
            int width;
            int height;

            if (originalSizeAspectRatio >= containingSizeAspectRatio)
            {
              // our image height won't fit, so scale it down to the containing height
              width = containingSize.Width;
              double scaleFactor = (float)containingSize.Width / (float)originalSize.Width;

              height = (int)Math.Round(originalSize.Height * scaleFactor);
            }
            else
            {
              height = containingSize.Height;
              double scaleFactor = (float)containingSize.Height / (float)originalSize.Height;

              width = (int)Math.Round(originalSize.Width * scaleFactor);
            }
            return new Size(width, height);
          }
          else
            return new Size(containingSize.Width, 0);
        }
        else
          return new Size(0, containingSize.Height);
      }
      else
        return Size.Empty;
    }
    else
      return Size.Empty;
  }

  public static string DateToSQL(DateTime value)
  {
    // The invariant culture keeps the digits and calendar fixed whatever the user's settings. The
    // value is wrapped in single quotes as a string literal.
    return ("'" + value.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "'");
  }

  public static string TimeToSQL(DateTime value)
  {
    // The quoted separators keep ":" from being replaced by the culture's time separator, so the
    // SQL text always uses colons.
    return ("'" + value.ToString("HH':'mm':'ss.fff") + "'");
  }

  public static string DateTimeToSQL(DateTime value)
  {
    return ("'" + value.ToString("yyyyMMdd HH':'mm':'ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "'");
  }

  public static DateTime FloorYear(DateTime dayInYear)
  {
    return new DateTime(dayInYear.Year, 1, 1);
  }

  public static DateTime CeilYear(DateTime dayInYear)
  {
    // Returns midnight at the start of the last day, so a timestamp later that day compares
    // greater than this ceiling; CeilMonth behaves the same way.
    return new DateTime(dayInYear.Year, 12, 31);
  }

  public static DateTime FloorMonth(DateTime dayInMonth)
  {
    return new DateTime(dayInMonth.Year, dayInMonth.Month, 1);
  }

  public static DateTime CeilMonth(DateTime dayInMonth)
  {
    int year;
    int month;
    int day;

    year = dayInMonth.Year;
    month = dayInMonth.Month;
    day = dayInMonth.Day;
    // DaysInMonth accounts for leap years, so February ends on the 28th or the 29th.
    return new DateTime(year, month, DateTime.DaysInMonth(year, month));
  }

  public static DateTime FloorDay(DateTime timeInDay)
  {
    // Drops the time of day. Unlike DateTime.Date, the result's Kind is always Unspecified.
    return new DateTime(timeInDay.Year, timeInDay.Month, timeInDay.Day);
  }

  public static int WeekNumber(DateTime date)
  {
    System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;

    // Simple week count on the invariant calendar: week 1 is the week containing the first day of
    // the year, and weeks start on Sunday.
    return ci.Calendar.GetWeekOfYear(date, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
  }

  public static int ISOWeekNumber(DateTime date)
  {
    System.Globalization.Calendar cal;
    DayOfWeek dayofWeek;

    cal = System.Globalization.CultureInfo.InvariantCulture.Calendar;
    dayofWeek = cal.GetDayOfWeek(date);
    // If Monday, Tuesday, or Wednesday, move ahead to the Thursday of the same week
    // For more information, read ISO 8601
    if ((dayofWeek >= DayOfWeek.Monday) && (dayofWeek <= DayOfWeek.Wednesday))
    {
      // The shift lets the Thursday of the week decide the year, which is how ISO numbering
      // assigns weeks. Without it, a Monday at the end of a year could come out as week 53 instead
      // of week 1.
      date = date.AddDays(3);
    }
    return cal.GetWeekOfYear(date, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
  }

  public static bool IsUserAdmin()
  {
    SidIdentifierAuthority siaNtAuthority;
    uint subauthority0;
    uint subauthority1;
    IntPtr administratorsGroup;
    bool result;

    // Initialize the NT Authority SID structure
    siaNtAuthority = new SidIdentifierAuthority();
    siaNtAuthority.Value = new byte[] { 0, 0, 0, 0, 0, 5 };
    subauthority0 = 32;
    subauthority1 = 544; // sub-authorities 32-544 are the local Administrators group on the computer

    // Allocates the two-sub-authority SID; if allocation fails, the method returns false and there
    // is nothing to free.
    result = Advapi32.AllocateAndInitializeSid(ref siaNtAuthority, 2, subauthority0, subauthority1, 0, 0, 0, 0, 0, 0, out administratorsGroup);
    if (result)
    {
      // CheckTokenMembership writes its answer into result, and a failure of the call itself
      // overrides that with false. Passing a null token checks the caller's own token. The SID is
      // freed after the check whenever it was allocated.
      if (!Advapi32.CheckTokenMembership(IntPtr.Zero, administratorsGroup, out result))
      {
        result = false; // if there was an error
      }
      Advapi32.FreeSid(administratorsGroup);
    }
    return result;
  }

  public static string GetADUserFullname(string accountName)
  {
    object result;

    // Uses the first value of the name attribute; no matching user or no value gives "".
    result = GetADUserProperty(accountName, "name");
    if (result == null)
      return "";
    else
      return result.ToString();
  }

  public static string GetADUserEmail(string username)
  {
    object result;

    result = GetADUserProperty(username, "mail");
    if (result == null)
      return "";
    else
      return result.ToString();
  }

  public static Guid GetADUserObjectGUID(string username)
  {
    object result;
    byte[] bytes;

    result = GetADUserProperty(username, "objectGUID");
    if (result == null)
    {
      return Guid.Empty;
    }
    else
    {
      // The attribute arrives as a byte array, and Guid(byte[]) throws unless it has exactly 16
      // bytes.
      bytes = (byte[])result;
      return new Guid(bytes);
    }
  }

  public static object GetADUserProperty(string username, string propertyName)
  {
    string accountName;
    DirectorySearcher search;

    // A backslash selects the domain\account form: the domain becomes the LDAP root to search, and
    // only the account part is matched. Without a backslash, the searcher's default root is used.
    // A malformed name throws ArgumentException.
    if (username.Contains(@"\"))
    {
      string domain;

      if (!ParseUserDomainAccount(username, out domain, out accountName))
        throw new ArgumentException("Invalid username format: " + username, "username");
      search = new DirectorySearcher("LDAP://" + domain);
    }
    else
    {
      accountName = username;
      search = new DirectorySearcher();
    }
    // The account name is escaped before it goes into the filter, so parentheses, asterisks and
    // backslashes in it are matched literally. Only propertyName is requested, and only the first
    // value of a multi-valued attribute is returned.
    search.Filter = "(&(objectCategory=user)(sAMAccountName=" + EscapeLdapFilterValue(accountName) + "))";
    search.PropertiesToLoad.Add(propertyName);
    SearchResult result = search.FindOne();

    if (result != null)
    {
      ResultPropertyValueCollection prop = result.Properties[propertyName];

      if (prop != null)
      {
        if (prop.Count > 0)
        {
          return prop[0];
        }
        else
          return null;
      }
      else
        return null;
    }
    else
      return null;
  }

  public static ADUserInformation GetADUserInformation(string username)
  {
    // One search fetches all eight attributes. Each field then starts at "" or Guid.Empty and
    // takes the first value when one is present, so a user without mail gets Mail "" rather than
    // null. A user who is not found gives null.
    ResultPropertyCollection collection = GetADUserProperties(username, new string[] {
      "name",
      "displayName",
      "givenName",
      "sn",
      "mail",
      "objectGUID",
      "employeeID",
      "description"
    });

    if (collection != null)
    {
      ADUserInformation result = new ADUserInformation();
      ResultPropertyValueCollection prop;

      result.Name = "";
      prop = collection["name"];
      if (prop != null)
      {
        if (prop.Count > 0)
        {
          result.Name = (string)prop[0];
        }
      }

      result.DisplayName = "";
      prop = collection["displayName"];
      if (prop != null)
      {
        if (prop.Count > 0)
        {
          result.DisplayName = (string)prop[0];
        }
      }

      result.LastName = "";
      prop = collection["sn"];
      if (prop != null)
      {
        if (prop.Count > 0)
        {
          result.LastName = (string)prop[0];
        }
      }

      result.FirstName = "";
      prop = collection["givenName"];
      if (prop != null)
      {
        if (prop.Count > 0)
        {
          result.FirstName = (string)prop[0];
        }
      }

      result.Mail = "";
      prop = collection["mail"];
      if (prop != null)
      {
        if (prop.Count > 0)
        {
          result.Mail = (string)prop[0];
        }
      }

      result.ObjectGUID = Guid.Empty;
      prop = collection["objectGUID"];
      if (prop != null)
      {
        if (prop.Count > 0)
        {
          result.ObjectGUID = new Guid((byte[])prop[0]);
        }
      }

      result.EmployeeID = "";
      prop = collection["employeeID"];
      if (prop != null)
      {
        if (prop.Count > 0)
        {
          result.EmployeeID = (string)prop[0];
        }
      }

      result.Description = "";
      prop = collection["description"];
      if (prop != null)
      {
        if (prop.Count > 0)
        {
          result.Description = (string)prop[0];
        }
      }

      return result;
    }
    else
      return null;
  }

  public static bool CheckADUserCredentials(string accountName, string password, string domain)
  {
    // An empty password would bind anonymously, so it is refused before the bind.
    if (string.IsNullOrEmpty(password))
      return false;

    // The bind with these credentials happens when FindOne runs. Any search that completes counts
    // as valid credentials, even if no user matches the filter. A bind failure with the
    // logon-failure code returns false, and any other directory error propagates.
    using (DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://" + domain, accountName, password))
    {
      using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry))
      {
        string sFilter;

        directorySearcher.Filter = sFilter = "(&(objectCategory=user)(sAMAccountName=" + EscapeLdapFilterValue(accountName) + "))";
        try
        {
          SearchResult result = directorySearcher.FindOne();

          return true;
        }
        catch (DirectoryServicesCOMException E)
        {
          if (E.ExtendedError == unchecked((int)0x8009030C))
          {
            // Logon failure: unknown user name or bad password
            return false;
          }
          else
          {
            throw;
          }
        }
      }
    }
  }

  public static ResultPropertyCollection GetADUserProperties(string username, string[] propertyNames)
  {
    string accountName;
    DirectorySearcher search;

    if (username.Contains(@"\"))
    {
      string domain;

      if (!ParseUserDomainAccount(username, out domain, out accountName))
        throw new ArgumentException("Invalid username format: " + username, "username");
      search = new DirectorySearcher("LDAP://" + domain);
    }
    else
    {
      accountName = username;
      search = new DirectorySearcher();
    }
    try
    {
      // search is disposed in finally. GetADUserInformation reads the returned property collection
      // after that disposal.
      search.Filter = "(&(objectCategory=user)(sAMAccountName=" + EscapeLdapFilterValue(accountName) + "))";
      search.PropertiesToLoad.AddRange(propertyNames);
      SearchResult result = search.FindOne();

      if (result != null)
      {
        return result.Properties;
      }
      else
        return null;
    }
    finally
    {
      search.Dispose();
    }
  }

  /// <summary>
  /// Replaces the characters that are special in an LDAP filter value with a backslash and two hex
  /// digits: "a*b" becomes "a\2ab" and "(x)" becomes "\28x\29". Other characters pass through
  /// unchanged, and null is returned as null.
  /// </summary>
  private static string EscapeLdapFilterValue(string value)
  {
    if (value == null)
      return value;

    StringBuilder sb = new StringBuilder(value.Length);

    foreach (char c in value)
    {
      switch (c)
      {
        case '\\': sb.Append(@"\5c"); break;
        case '*': sb.Append(@"\2a"); break;
        case '(': sb.Append(@"\28"); break;
        case ')': sb.Append(@"\29"); break;
        case '\0': sb.Append(@"\00"); break;
        default: sb.Append(c); break;
      }
    }
    return sb.ToString();
  }

  public static void FireEvent(object targetObject, string eventName, EventArgs e)
  {
    // Raises an event through its On-method: "Click" looks up OnClick among non-public instance
    // methods only, so a public OnClick is not found and ArgumentException is thrown. An
    // overloaded name makes GetMethod throw AmbiguousMatchException, and exceptions inside the
    // method arrive wrapped in TargetInvocationException.
    string methodName = "On" + eventName;
    MethodInfo mi;

    mi = targetObject.GetType().GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance);
    if (mi == null)
    {
      throw new ArgumentException("Cannot find event thrower named " + methodName);
    }
    mi.Invoke(targetObject, new object[] { e });
  }

  public static string InchesToFeetStr(int inches)
  {
    int feet;
    // Uses integer division and remainder, so 75 gives 6 and 3, printed with the prime and
    // double-prime marks. Negative input gives negative parts: -14 gives -1 and -2.
    feet = inches / 12;
    inches = inches % 12;

    return feet.ToString() + SpecialCharacters.Prime + " " + inches.ToString() + SpecialCharacters.DoublePrime;
  }

  public static string ExceptionToStr(Exception e)
  {
    string eol = Environment.NewLine;

    // Lists the type name, ParamName for argument exceptions, message, source, target method and
    // stack trace, one per line. InnerException is not followed.
    string result = e.GetType().Name;
    if (e is ArgumentException)
    { result += eol + "ParamName: " + ((ArgumentException)e).ParamName; }
    result += eol + "Message: " + e.Message + eol + "Source: " + e.Source + eol + "TargetSite: " + e.TargetSite + eol + "StackTrace: " + e.StackTrace;

    return result;
  }

  public static string PrettyName(string firstname, string middleInitial, string lastName)
  {
    // Each present part is title-cased and the parts are joined with single spaces; null or empty
    // parts are skipped.
    string name = "";

    if (!string.IsNullOrEmpty(firstname))
    {
      name += Toolkit.TitleCase(firstname);
    }
    if (!string.IsNullOrEmpty(middleInitial))
    {
      if (name != "")
        name += " ";
      name += Toolkit.TitleCase(middleInitial);
    }

    if (!string.IsNullOrEmpty(lastName))
    {
      if (name != "")
        name += " ";
      name += Toolkit.TitleCase(lastName);
    }
    return name;
  }

  public static string PrettyNameLastFirst(string firstname, string middleInitial, string lastName)
  {
    // Produces "Last, First Middle". The comma follows the last name only when a first name comes
    // next, and a middle initial takes a comma when it directly follows the last name.
    // ("ann","b","lee") gives "Lee, Ann B", leaving out the first name gives "Lee, B", and leaving
    // out the last name gives "Ann B".
    string name = "";
    bool lastNameFound = false;
    bool foundFirstName = false;

    // for lastname first
    if (!string.IsNullOrEmpty(lastName))
    {
      name += Toolkit.TitleCase(lastName);
      lastNameFound = true;
    }

    if (!string.IsNullOrEmpty(firstname))
    {
      if (name != "")
      {
        if (lastNameFound)
          name += ", ";
        else
          name += " ";
      }
      name += Toolkit.TitleCase(firstname);
      foundFirstName = true;
    }

    if (!string.IsNullOrEmpty(middleInitial))
    {
      if (name != "")
      {
        if (foundFirstName)
          name += " ";
        else
          name += ", ";
      }
      name += Toolkit.TitleCase(middleInitial);
    }

    return name;
  }

  public static bool IsNumeric(string s)
  {
    // char.IsDigit accepts any Unicode decimal digit, not only 0-9. An empty string returns false,
    // and null throws.
    foreach (char c in s)
    {
      if (!(char.IsDigit(c)))
      {
        return false;
      }
    }

    return (s.Length > 0);
  }

  public static string PrettyTelephoneNumber(string phone)
  {
    // Only all-digit strings are formatted; anything else, such as a number containing dashes or
    // spaces, is returned trimmed but otherwise unchanged. An all-digit string whose value is zero
    // returns "".
    phone = phone.Trim();

    // might as well return early
    if (!IsNumeric(phone))
    {
      return phone;
    }
    else
    {
      decimal test;

      if (decimal.TryParse(phone, out test))
      {
        if (test == 0)
        {
          return "";
        }
      }
    }

    string digitsOnly = TrimToDigits(phone);

    // Ten digits are split 3-3-4 and seven digits 3-4: "1234567890" gives "123-456-7890" and
    // "1234567" gives "123-4567". Other lengths are returned as typed. The string is already all
    // digits here, so only the length of TrimToDigits' result matters.
    switch (digitsOnly.Length)
    {
      case 10:
        if (phone != "0000000000")
        {
          return phone.Substring(0, 3) + "-" + phone.Substring(3, 3) + "-" + phone.Substring(6, 4);
        }
        else
        {
          return "";
        }
      case 7:
        if (phone != "0000000")
        {
          return phone.Substring(0, 3) + "-" + phone.Substring(3, 4);
        }
        else
        {
          return "";
        }
      default:
        return phone;
    }
  }

  private static string TrimToDigits(string stringWithDigits)
  {
    string result = "";

    foreach (char c in stringWithDigits)
    {
      if (char.IsDigit(c))
        result += c;
    }

    return result;
  }

  public static string PrettyPostalCode(string p)
  {
    return p;
  }

  public static string TitleCase(string s)
  {
    System.Globalization.CultureInfo cultureInfo = Thread.CurrentThread.CurrentCulture;
    System.Globalization.TextInfo TextInfo = cultureInfo.TextInfo;

    // Lowercasing first matters because ToTitleCase leaves all-uppercase words alone; lowercased
    // first, "SMITH" becomes "Smith". Null throws.
    return TextInfo.ToTitleCase(s.ToLower(System.Globalization.CultureInfo.CurrentCulture));
  }

  public static List<string> GetFileList(string directory, string searchPattern, int maxDirCount, ref int dirCount)
  {
    string[] filenames;
    List<string> result;
    string[] directories;

    // dirCount is shared across the recursion by ref and counts every directory entered, including
    // the first. It is checked before and after each recursive call, so the walk can stop part-way
    // through a directory's subfolders; files from every directory already entered are kept.
    dirCount++;

    // searchPattern is matched only against files directly in this directory; deeper levels come
    // from the recursion. Access errors from GetFiles or GetDirectories propagate to the caller.
    filenames = Directory.GetFiles(directory, searchPattern);
    result = new List<string>(filenames.Length);
    result.AddRange(filenames);

    directories = Directory.GetDirectories(directory);

    foreach (string dir in directories)
    {
      if (dirCount > maxDirCount)
        break;
      result.AddRange(GetFileList(dir, searchPattern, maxDirCount, ref dirCount));
      if (dirCount >= maxDirCount)
        break;
    }

    return result;
  }

  public static string GetExceptionDetails(Exception exception)
  {
    if (exception != null)
    {
      Type t = exception.GetType();

      // Reads every public property by reflection and prints it as Name=value, one per line,
      // separated by "\n"; a null value prints as empty. A getter that throws surfaces as
      // TargetInvocationException.
      System.Reflection.PropertyInfo[] pi = t.GetProperties();
      List<string> propValues = new List<string>();

      foreach (var info in pi)
      {
        var ov = info.GetValue(exception, null);

        propValues.Add(info.Name + "=" + (ov != null ? ov.ToString() : string.Empty));
      }

      return string.Join("\n", propValues.ToArray());
    }
    return string.Empty;
  }

  public static string IntToStrLocale(int value)
  {
    // N0 groups digits with the current culture's separator and shows no decimals, so 1234567
    // gives "1,234,567" in en-US.
    return (value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));
  }

  public static Icon GetFileSmallIcon(string fileName)
  {
    Icon result;

    GetFileSmallIcon(fileName, out result);
    return result;
  }

  public static Icon GetFolderSmallIcon()
  {
    Icon result;

    GetFolderSmallIcon(out result);
    return result;
  }

  public static int GetFileImageIndex(string filename)
  {
    Icon icon;

    // Returns the index into the system image list; the icon produced alongside it is discarded.
    return GetFileSmallIcon(filename, out icon);
  }

  public static IntPtr GetSmallSystemImageListHandle()
  {
    SHFILEINFO shinfo = default(SHFILEINFO);
    IntPtr result;

    // With SysIconIndex, SHGetFileInfo returns the handle of the system image list rather than a
    // plain success flag; zero means failure and is raised as an exception.
    result = ShellFunctions.SHGetFileInfo("", 0, ref shinfo, (uint)System.Runtime.InteropServices.Marshal.SizeOf(shinfo), SHGFI.SysIconIndex | SHGFI.SmallIcon);
    if (result == IntPtr.Zero)
      throw new Exception("Could not get small system image list handle");
    return result;
  }

  public static int GetFileSmallIcon(string fileName, out Icon icon)
  {
    SHFILEINFO shInfo;
    IntPtr smallIconsImageList;

    shInfo = default(SHFILEINFO);
    // UseFileAttributes tells the shell not to access the file, so the icon is chosen from the
    // name and the file need not exist. The return value is the system image list handle; zero
    // means failure, which gives a null icon and index -1.
    smallIconsImageList = ShellFunctions.SHGetFileInfo(fileName, 0, ref shInfo, (uint)Marshal.SizeOf(shInfo), SHGFI.Icon | SHGFI.SysIconIndex | SHGFI.SmallIcon | SHGFI.UseFileAttributes);

    if (smallIconsImageList != IntPtr.Zero)
    {
      if (shInfo.hIcon != IntPtr.Zero)
      {
        // The Icon from FromHandle does not own the handle, so a clone is kept and the shell's
        // icon is destroyed explicitly; the caller owns the clone. The same pattern repeats in the
        // other icon methods.
        using (Icon filenameIcon = Icon.FromHandle(shInfo.hIcon))
        {
          icon = (Icon)filenameIcon.Clone();
        }
        User32Functions.DestroyIcon(shInfo.hIcon); // Cleanup
      }
      else
        icon = null;
      return shInfo.iIcon;
    }
    else
    {
      icon = null;
      return -1;
    }
  }

  public static Icon GetFileLargeIcon(string filename)
  {
    Icon result;

    GetFileLargeIcon(filename, out result);
    return result;
  }

  public static int GetFileLargeIcon(string fileName, out Icon icon)
  {
    SHFILEINFO shInfo;
    IntPtr largeIconsImageList;

    shInfo = default(SHFILEINFO);
    // Same as the small-icon method, but without SmallIcon the shell returns the large icon.
    largeIconsImageList = ShellFunctions.SHGetFileInfo(fileName, 0, ref shInfo, (uint)Marshal.SizeOf(shInfo), SHGFI.Icon | SHGFI.SysIconIndex | SHGFI.UseFileAttributes);

    if (largeIconsImageList != IntPtr.Zero)
    {
      if (shInfo.hIcon != IntPtr.Zero)
      {
        using (Icon filenameIcon = Icon.FromHandle(shInfo.hIcon))
        {
          icon = (Icon)filenameIcon.Clone();
        }
        User32Functions.DestroyIcon(shInfo.hIcon); // Cleanup
      }
      else
        icon = null;
      return shInfo.iIcon;
    }
    else
    {
      icon = null;
      return -1;
    }
  }

  /// <summary>
  /// Passed with UseFileAttributes and an empty name, so the shell describes a generic folder
  /// rather than any real path.
  /// </summary>
  const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

  public static int GetFolderSmallIcon(out Icon icon)
  {
    SHFILEINFO shInfo;
    IntPtr smallIconsImageList;

    shInfo = default(SHFILEINFO);
    smallIconsImageList = ShellFunctions.SHGetFileInfo("", FILE_ATTRIBUTE_DIRECTORY, ref shInfo, (uint)Marshal.SizeOf(shInfo), SHGFI.Icon | SHGFI.SysIconIndex | SHGFI.SmallIcon | SHGFI.UseFileAttributes);

    if (smallIconsImageList != IntPtr.Zero)
    {
      if (shInfo.hIcon != IntPtr.Zero)
      {
        using (Icon fileNameIcon = Icon.FromHandle(shInfo.hIcon))
        {
          icon = (Icon)fileNameIcon.Clone();
        }
        User32Functions.DestroyIcon(shInfo.hIcon); // Cleanup
      }
      else
        icon = null;
      return shInfo.iIcon;
    }
    else
    {
      icon = null;
      return -1;
    }
  }

  public static Icon GetFolderLargeIcon()
  {
    Icon result;

    GetFolderLargeIcon(out result);
    return result;
  }

  public static int GetFolderLargeIcon(out Icon icon)
  {
    SHFILEINFO shInfo;
    IntPtr largeIconsImageList;

    shInfo = default(SHFILEINFO);
    largeIconsImageList = ShellFunctions.SHGetFileInfo("", FILE_ATTRIBUTE_DIRECTORY, ref shInfo, (uint)Marshal.SizeOf(shInfo), SHGFI.Icon | SHGFI.SysIconIndex | SHGFI.UseFileAttributes);

    if (largeIconsImageList != IntPtr.Zero)
    {
      if (shInfo.hIcon != IntPtr.Zero)
      {
        using (Icon fileNameIcon = Icon.FromHandle(shInfo.hIcon))
        {
          icon = (Icon)fileNameIcon.Clone();
        }
        User32Functions.DestroyIcon(shInfo.hIcon); // Cleanup
      }
      else
        icon = null;
      return shInfo.iIcon;
    }
    else
    {
      icon = null;
      return -1;
    }
  }

  // Returns the TypeName of the File
  public static string GetFileTypeName(string fileName)
  {
    SHFILEINFO shInfo;

    shInfo = default(SHFILEINFO);
    // We can use SHGFI_Icon to get additional icons as well
    ShellFunctions.SHGetFileInfo(fileName, 0, ref shInfo, (uint)Marshal.SizeOf(shInfo), SHGFI.TypeName | SHGFI.UseFileAttributes);
    // Only TypeName is requested, so szTypeName holds the shell's description for the name; the
    // call's return value is not checked.
    return shInfo.szTypeName;
  }

  public static string GetFolderTypeName()
  {
    SHFILEINFO shInfo;

    shInfo = default(SHFILEINFO);
    ShellFunctions.SHGetFileInfo("", FILE_ATTRIBUTE_DIRECTORY, ref shInfo, (uint)Marshal.SizeOf(shInfo), SHGFI.TypeName | SHGFI.UseFileAttributes);
    return shInfo.szTypeName;
  }

  public Image GetFileImage(string filename, int previewSize)
  {
    return null;
  }

  /// <summary>
  /// Output styles for DurationToStr; the default branch there produces the Full style.
  /// </summary>
  public enum DurationFormat
  {
    Full,
    Compact,
    UltraCompact,
    CompactColon
  }

  /// <summary>
  /// Match modes for Googlizer; each one builds a different LIKE or = clause.
  /// </summary>
  public enum GoogleSearchMode
  {
    StartsWith,
    WholeWord,
    FieldsStartWith,
    FieldEquals,
    EndsWith,
    Anywhere
  }

  /// <summary>
  /// ScaleRect turns BestFit into FitWidth or FitHeight by comparing aspect ratios, and it throws
  /// for any other value.
  /// </summary>
  public enum ScaleRectMode
  {
    BestFit,
    FitWidth,
    FitHeight
  }
}
