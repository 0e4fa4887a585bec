/*
 * Gives the data classes typed column reads that turn a NULL into a default, SQL literal
 * formatting, parameter building and a few server round trips. Every typed reader looks the column
 * up by name and, apart from the string, Guid and blob readers, goes through Value, which checks
 * for DBNull before handing the object to a Convert method. A non-NULL value that cannot be
 * converted therefore throws rather than falling back to the default. Quoting, server time and
 * blob work go straight to GalnoBex.Data's SqlFormatter and SqlUtils, and GetNextAutoInc uses
 * AddParameter to call a stored procedure in the caller's transaction.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using GalnoBex.Data;

namespace Renronia.Data
{
    /// <summary>
    /// Column readers (a NULL gives the default), SQL literal quoting and small server helpers.
    /// The readers also serve as extensions of the reader; being generic, they give way to
    /// GalnoBex.Data's ReaderUtils where a file imports both namespaces.
    /// </summary>
    public static class SQLUtils
    {
        /// <summary>
        /// The boxed value is compared by reference with the DBNull.Value singleton, the object a
        /// provider returns for a SQL NULL.
        /// </summary>
        public static bool IsDBNull<TReader>(this TReader reader, string name) where TReader : DbDataReader { return reader[name] == DBNull.Value; }

        /// <summary>
        /// With the empty string as the default, a NULL and an empty column read the same; use
        /// IsDBNull or the three-argument form to tell them apart.
        /// </summary>
        public static string ReadString<TReader>(this TReader reader, string name) where TReader : DbDataReader { return ReadString(reader, name, ""); }
        public static string ReadString<TReader>(this TReader reader, string name, string defaultValue) where TReader : DbDataReader
        {
            object value = reader[name];
            // Any non-NULL value becomes text through ToString, so dates and numbers come back in
            // the current culture's format.
            return value == DBNull.Value ? defaultValue : value.ToString();
        }

        public static Guid ReadGuid<TReader>(this TReader reader, string name) where TReader : DbDataReader { return ReadGuid(reader, name, Guid.Empty); }
        public static Guid ReadGuid<TReader>(this TReader reader, string name, Guid defaultValue) where TReader : DbDataReader
        {
            object value = reader[name];
            // A uniqueidentifier column arrives as a Guid and is used as is; any other type is
            // parsed from its text, and text that is not a GUID throws FormatException.
            return value == DBNull.Value ? defaultValue : value is Guid guid ? guid : new Guid(value.ToString());
        }

        public static int ReadInt<TReader>(this TReader reader, string name) where TReader : DbDataReader { return ReadInt(reader, name, 0); }
        /// <summary>
        /// Convert.ToInt32 accepts any IConvertible, so a bigint or decimal column converts too; a
        /// value past the int range throws OverflowException, and a decimal 2.5 becomes 2 by
        /// banker's rounding.
        /// </summary>
        public static int ReadInt<TReader>(this TReader reader, string name, int defaultValue) where TReader : DbDataReader { return Value(reader, name, defaultValue, Convert.ToInt32); }
        public static int ReadInt32<TReader>(this TReader reader, string name) where TReader : DbDataReader { return ReadInt(reader, name, 0); }
        public static long ReadInt64<TReader>(this TReader reader, string name) where TReader : DbDataReader { return Value(reader, name, 0L, Convert.ToInt64); }
        /// <summary>
        /// The lambda lifts the int to int?, so a NULL gives null and a stored 0 stays
        /// distinguishable from it.
        /// </summary>
        public static int? ReadNullableInt<TReader>(this TReader reader, string name) where TReader : DbDataReader { return Value<int?>(reader, name, null, v => Convert.ToInt32(v)); }
        public static double ReadDouble<TReader>(this TReader reader, string name) where TReader : DbDataReader { return Value(reader, name, 0d, Convert.ToDouble); }
        public static decimal ReadDecimal<TReader>(this TReader reader, string name) where TReader : DbDataReader { return Value(reader, name, 0m, Convert.ToDecimal); }
        public static byte ReadByte<TReader>(this TReader reader, string name) where TReader : DbDataReader { return Value(reader, name, (byte)0, Convert.ToByte); }
        /// <summary>
        /// A bit column's bool passes through; a string column must read "True" or "False" in any
        /// case, and other text throws.
        /// </summary>
        public static bool ReadBoolean<TReader>(this TReader reader, string name) where TReader : DbDataReader { return Value(reader, name, false, Convert.ToBoolean); }

        /// <summary>
        /// A bit or any integer column: true when above zero.
        /// </summary>
        public static bool ReadLogicalInt<TReader>(this TReader reader, string name) where TReader : DbDataReader { return Value(reader, name, 0L, Convert.ToInt64) > 0; }

        public static DateTime ReadDateTime<TReader>(this TReader reader, string name) where TReader : DbDataReader { return ReadDateTime(reader, name, DateTime.MinValue); }
        /// <summary>
        /// A datetime column's value is returned as is, while a string column is parsed with the
        /// current culture.
        /// </summary>
        public static DateTime ReadDateTime<TReader>(this TReader reader, string name, DateTime defaultValue) where TReader : DbDataReader { return Value(reader, name, defaultValue, Convert.ToDateTime); }

        /// <summary>
        /// The column's bytes in a stream at position 0; empty for NULL.
        /// </summary>
        public static MemoryStream ReadBlob<TReader>(this TReader reader, string name) where TReader : DbDataReader
        {
            object value = reader[name];
            // The stream wraps the column's array and is fixed-size, so writing past its end
            // throws; a non-binary column fails the cast with InvalidCastException.
            return value == DBNull.Value ? new MemoryStream() : new MemoryStream((byte[])value);
        }

        /// <summary>
        /// The default covers only NULL: a column name the reader lacks makes the reader's indexer
        /// throw before any default applies.
        /// </summary>
        private static T Value<T>(DbDataReader reader, string name, T defaultValue, Func<object, T> convert)
        {
            object value = reader[name];
            return value == DBNull.Value ? defaultValue : convert(value);
        }

        public static string ToQuotedString(Guid value) { return SqlFormatter.ToQuotedString(value); }
        public static string ToQuotedString(string value) { return SqlFormatter.ToQuotedString(value); }
        public static string ToQuotedString(DateTime value) { return SqlFormatter.ToQuotedString(value); }
        public static string ToString(bool value) { return SqlFormatter.ToString(value); }

        /// <summary>
        /// The value a parameter takes: null strings become DBNull.
        /// </summary>
        public static object GetParamValue(string value) { return (object)value ?? DBNull.Value; }
        public static object GetParamValue(Guid value) { return value; }
        public static object GetParamValue(int value) { return value; }
        public static object GetParamValue(bool value) { return value; }

        public static DbParameter AddParameter(DbCommand command, string name, object value)
        {
            return AddParameter(command, name, value, ParameterDirection.Input);
        }

        public static DbParameter AddParameter(DbCommand command, string name, object value, ParameterDirection direction)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A C# null becomes DBNull.Value because ADO.NET providers treat a null Value as no
            // value supplied rather than as SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            parameter.Direction = direction;
            command.Parameters.Add(parameter);
            return parameter;
        }

        public static DbParameter AddParameter(DbCommand command, string name, object value, ParameterDirection direction, DbType dbType)
        {
            DbParameter parameter = AddParameter(command, name, value, direction);
            // The type is set after the value, so it replaces the type the provider inferred from
            // the value.
            parameter.DbType = dbType;
            return parameter;
        }

        /// <summary>
        /// Draws the next number of the named counter from the database's GetNextAutoInc procedure.
        /// </summary>
        public static int GetNextAutoInc(DbConnection connection, DbTransaction trans, string name)
        {
            // The connection must already be open and is left open; the transaction, when given,
            // must belong to this connection.
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "GetNextAutoInc";
                AddParameter(command, "@AutoIncName", name);
                // ExecuteScalar returns the first column of the first row; Convert.ToInt32 gives 0
                // for a null result and throws InvalidCastException for DBNull.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public static DateTime GetServerDateTime(DbConnection connection) { return GetServerDateTime(connection, null); }
        public static DateTime GetServerDateTime(DbConnection connection, DbTransaction trans) { return SqlUtils.GetDate(connection, trans); }

        /// <summary>
        /// The field of the first row matching where (which carries its own WHERE); null when no
        /// row matches.
        /// </summary>
        public static MemoryStream LoadBlob(DbConnection connection, DbTransaction trans, string tableName, string fieldName, string where)
        {
            return SqlUtils.LoadBlobMemory(connection, trans, tableName, fieldName, where);
        }

        public static void SaveBlob(DbConnection connection, DbTransaction trans, string tableName, string fieldName, string where, Stream stream)
        {
            SqlUtils.SaveBlob(connection, trans, tableName, fieldName, where, stream);
        }
    }

    public static class GuidExtensions
    {
        public static string ToQuotedString(this Guid value) { return SqlFormatter.ToQuotedString(value); }
        public static string GuidToQuotedStr(this Guid value) { return SqlFormatter.ToQuotedString(value); }
    }

    /// <summary>
    /// Named settings stored in the database (the GalnoBex.Data table and calls).
    /// </summary>
    public class SystemConfiguration : GalnoBex.Data.SystemConfiguration { }
}
