/*
 * Reads and writes large binary column values on SQL Server. Queries are built by pasting the
 * table name, field name and where text into SQL, so where must carry its own WHERE keyword and,
 * for the .WRITE path, a condition that AND can follow. SaveBlob picks a write path. On SQL Server
 * 2000, or when FixVarBinary cannot confirm or create a varbinary(max) column, it uses
 * SaveBlobOld, which inserts chunks through a TEXTPTR pointer with UPDATETEXT; otherwise it resets
 * the column to one byte and inserts chunks with the .WRITE clause. Both paths then remove the
 * placeholder byte left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using GalnoBex.IO;
using System.Diagnostics;
using System.IO;
using System.Data;
using GalnoBex.Utils;
using System.Data.SqlTypes;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;

namespace GalnoBex.Data
{
    public static class SqlUtils
    {
        #region Tables
        /// <summary>
        /// Asks the server for its clock via GETDATE(), so the value is the database server's time,
        /// not the client's.
        /// </summary>
        public static DateTime GetDate(DbConnection connection, DbTransaction trans)
        {
            string query = "SELECT GetDate() as CurrentDate";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;

                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                        return ReaderUtils.ReadDateTime(reader, "CurrentDate");

                    return DateTime.MinValue; //Should never happen
                }
            }
        }

        #endregion
        #region Blobs
        /// <summary>
        /// Streams the first column of the first matching row into a temporary file.
        /// SequentialAccess lets the reader deliver the value in pieces instead of buffering the
        /// whole row. Both no row and a NULL value give an empty stream, never null.
        /// </summary>
        public static FileStreamTemp LoadBlob(DbConnection connection, DbTransaction trans, string tableName, string fieldName, string where)
        {
            string query = "SELECT " + fieldName + " FROM " + tableName + " " + where;

            FileStreamTemp stream = new FileStreamTemp(PathHelper.GetTempFileName("ReaderUtils_LoadBlob", "tmp", false));
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;
                using (DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                {
                    if (reader.Read())
                    {
                        long start = 0;
                        int count = 8040000;

                        if (reader.IsDBNull(0))
                            return stream;

                        byte[] chunk = ByteHelper.GetBuffer(reader, 0, ref start, ref count);
                        // count is passed by reference to GetBuffer; the loop ends once it comes
                        // back as zero.
                        while (count > 0)
                        {
                            stream.Write(chunk, 0, count);
                            chunk = ByteHelper.GetBuffer(reader, 0, ref start, ref count);
                        }
                        stream.Flush();
                        stream.Position = 0;
                        return stream;
                    }

                    return stream;
                }
            }
        }

        /// <summary>
        /// Returns true only when the column is already varbinary(max), which INFORMATION_SCHEMA
        /// reports as a maximum length of -1, or was an image column that has just been converted.
        /// Any other type, an unknown column or any exception gives false, which sends SaveBlob
        /// down the UPDATETEXT path.
        /// </summary>
        private static bool FixVarBinary(DbConnection connection, DbTransaction trans, string tableName, string fieldName)
        {
            try
            {
                // Only the last part of each dotted or bracketed name is kept, so "[dbo].[Docs]"
                // becomes "Docs". The schema is therefore ignored, and the first matching row read
                // decides.
                var tableSplit = tableName.Split(new char[] { '.', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                var fieldSplit = fieldName.Split(new char[] { '.', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);

                string tmpTableName = tableSplit[tableSplit.Length - 1];
                string tmpFieldName = fieldSplit[fieldSplit.Length - 1];

                var query = @"SELECT DATA_TYPE, CHARACTER_MAXIMUM_LENGTH 
FROM INFORMATION_SCHEMA.Columns
WHERE TABLE_NAME = @TableName
AND COLUMN_NAME = @ColumnName";

                var parameters = new Dictionary<string, object>();
                parameters.Add("TableName", tmpTableName);
                parameters.Add("ColumnName", tmpFieldName);

                bool toTransfer = false;

                using (var reader = ConnectionUtils.ExecuteDataReader(connection, trans, query, parameters))
                {
                    if (reader.Read())
                    {
                        var moreInfo = ReaderUtils.ReadString(reader, "DATA_TYPE");

                        if (ReaderUtils.ReadInt(reader, "CHARACTER_MAXIMUM_LENGTH") < 0 &&
                            moreInfo == "varbinary")
                            return true;

                        else if (moreInfo == "image")
                            toTransfer = true;

                        else return false;
                    }
                    else
                        return false;
                }


                if (toTransfer)
                {
                    string quotedTableName = "[" + tmpTableName + "]";
                    string quotedFieldName = "[" + tmpFieldName + "]";

                    // The image column is changed in place to varbinary(max) so that the .WRITE
                    // clause can then be used on it.
                    query = "ALTER TABLE " + quotedTableName + " ALTER COLUMN " + quotedFieldName + " varbinary(max)";

                    ConnectionUtils.ExecuteNonQuery(connection, trans, query, new Dictionary<string, object>());

                    // Creates a statistics object named after the table and column, sampled on
                    // zero rows and marked never to be recomputed.
                    query = @"CREATE STATISTICS [" + tmpTableName + "_" + tmpFieldName + @"_NoStats]
ON " + quotedTableName + "(" + quotedFieldName + @")
WITH
    SAMPLE 0 ROWS, 
    NORECOMPUTE;";
                    ConnectionUtils.ExecuteNonQuery(connection, trans, query, new Dictionary<string, object>());
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Reads the blob into memory 1024 bytes at a time, advancing the read offset by what
        /// GetBytes returned until it returns zero. Unlike LoadBlob, no matching row gives null,
        /// while a NULL value gives an empty stream.
        /// </summary>
        public static MemoryStream LoadBlobMemory(this DbConnection connection, DbTransaction trans, string tableName, string fieldName, string where)
        {
            string query = "SELECT " + fieldName + " FROM " + tableName + " " + where;

            MemoryStream stream = new MemoryStream();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;
                using (DbDataReader reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                {
                    if (reader.Read())
                    {
                        const int size = 1024, startIndex = 0;
                        byte[] buffer = new byte[size];
                        long retval;
                        long startPosition = 0;

                        //Check for NULL and then return empty MemoryStream
                        if (reader.IsDBNull(0))
                            return stream;

                        // Read bytes into buffer
                        while ((retval = reader.GetBytes(0, startPosition, buffer, startIndex, buffer.Length)) > 0)
                        {
                            stream.Write(buffer, 0, (int)retval);
                            startPosition += retval;
                        }
                        stream.Position = 0;
                        return stream;
                    }

                    return null;
                }
            }
        }

        public static void SaveBlob(this DbConnection connection, DbTransaction trans, string tableName, string fieldName, string where, Stream stream)
        {
            if (ConnectionUtils.IsSQL2000(connection, trans))
            {
                GalnoBex.Logging.ApplicationLogs.AddLog("SaveBlob", "Saving Blob in Old Mode (SQL 2000)", LogLevel.Debug);
                SaveBlobOld(connection, trans, tableName, fieldName, where, stream);
            }
            else
            {
                if (!FixVarBinary(connection, trans, tableName, fieldName))
                {
                    GalnoBex.Logging.ApplicationLogs.AddLog("SaveBlob", "Saving Blob in Old Mode (VarBinary)", LogLevel.Debug);
                    SaveBlobOld(connection, trans, tableName, fieldName, where, stream);
                    return;
                }

                // .WRITE cannot modify a NULL value, so the column is first set to a single 0x00
                // byte. That byte ends up after the inserted data and is trimmed by the private
                // overload.
                string query = "UPDATE " + tableName + " SET " + fieldName + " = 0x0 " + where + @"
";
                // Rewound because the BinaryReader in the private overload reads from the current
                // position.
                stream.Position = 0;

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = trans;
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                }

                // The empty array fills the pointer slot of the private overload, which does not
                // use it.
                SaveBlob(connection, trans, tableName, fieldName, new byte[0], stream, where);
            }
        }
        private static void SaveBlob(DbConnection connection, DbTransaction trans, string tableName, string fieldName, byte[] pointer, Stream stream, string where)
        {
            int bufferSize = 8040000;

            string query = "";

            query = @"UPDATE " + tableName + @"
SET " + fieldName + @".WRITE(@Bytes, @Offset, 0)
" + where;
            GalnoBex.Logging.ApplicationLogs.AddLog("SaveBlob", "Saving Blob in New Mode", LogLevel.Debug);

            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;
                // Each chunk statement may run up to 600 seconds before it times out.
                command.CommandTimeout = 600;

                BinaryReader reader = new BinaryReader(stream);
                var buffer = ByteHelper.GetBuffer(reader, ref bufferSize);
                int offset = 0;

                // The parameter is created with the stream, but its value is replaced by each
                // chunk before any statement runs.
                DbParameter param = ConnectionUtils.AddParameter(command, "@Bytes", stream);
                param.Size = buffer.Length;

                DbParameter offsetParam = ConnectionUtils.AddParameter(command, "@Offset", offset);

                int position = 0;

                while (buffer.Length != 0)
                {
                    //Little bit of paranoia here
                    param.Size = buffer.Length;
                    param.Value = buffer;

                    command.ExecuteNonQuery();

                    position += bufferSize;
                    offset = position;

                    offsetParam.Value = offset;
                    buffer = ByteHelper.GetBuffer(reader, ref bufferSize);
                }

                // A NULL expression in .WRITE truncates the value at the given offset. For
                // example, a 10-byte stream over the one-byte placeholder gives 11 bytes with the
                // placeholder at offset 10, and truncating at 10 leaves the 10 data bytes. The
                // DATALENGTH test skips rows with nothing extra.
                query = @"UPDATE " + tableName + @"
SET " + fieldName + ".WRITE(NULL, " + stream.Length.ToString() + @", 1)
" + where + @"
AND DATALENGTH(" + fieldName + ") > " + stream.Length.ToString();

                command.CommandText = query;
                // The chunk parameters are cleared because the trim query uses none.
                command.Parameters.Clear();
                command.ExecuteNonQuery();

                // Closing the BinaryReader also closes the stream passed in, so the caller cannot
                // read it afterwards.
                reader.Close();
            }
        }

        /// <summary>
        /// Sets the column to a single 0x00 byte so it is not NULL when TEXTPTR reads its pointer
        /// into a 16-byte output parameter. The pointer is taken from that parameter after the
        /// command is disposed and handed to the chunk writer.
        /// </summary>
        public static void SaveBlobOld(DbConnection connection, DbTransaction trans, string tableName, string fieldName, string where, Stream stream)
        {
            string query = "UPDATE " + tableName + " SET " + fieldName + " = 0x0 " + where + @"
SELECT @Pointer = TEXTPTR(" + fieldName + ") FROM " + tableName + " " + where + @"
";
            stream.Position = 0;
            DbParameter pointerParam = null;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;
                pointerParam = ConnectionUtils.AddParameter(command, "@Pointer", new byte[16], ParameterDirection.Output);
                command.ExecuteNonQuery();
            }

            SaveBlobOld(connection, trans, tableName, fieldName, (byte[]) pointerParam.Value, stream, where);
        }

        private static void SaveBlobOld(DbConnection connection, DbTransaction trans, string tableName, string fieldName, byte[] pointer, Stream stream, string where)
        {
            int bufferSize = 8040000;

            string query = "";

            if (fieldName.Contains("."))
            {
                query = "UPDATETEXT " + fieldName + " @Pointer @Offset 0 @Bytes";
            }
            else
            {
                query = "UPDATETEXT " + tableName + "." + fieldName + " @Pointer @Offset 0 @Bytes";
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;
                int offset = 0;

                BinaryReader reader = new BinaryReader(stream);
                var buffer = ByteHelper.GetBuffer(reader, ref bufferSize);

                ConnectionUtils.AddParameter(command, "@Pointer", pointer);
                DbParameter param = ConnectionUtils.AddParameter(command, "@Bytes", stream);
                // Size is reset to bufferSize on every pass because GetBuffer may change
                // bufferSize through its reference parameter.
                param.Size = bufferSize;

                DbParameter offsetParam = ConnectionUtils.AddParameter(command, "@Offset", offset);

                int position = 0;

                while (buffer.Length != 0)
                {
                    //Little bit of paranoia here
                    param.Size = bufferSize;
                    param.Value = buffer;

                    command.ExecuteNonQuery();

                    position += bufferSize;
                    offset = position;

                    offsetParam.Value = offset;
                    buffer = ByteHelper.GetBuffer(reader, ref bufferSize);
                    
                }

                // Removes the single placeholder byte left after the written data. position
                // counts whole buffers, so the data length is taken from the stream.
                command.CommandText = query.Replace("@Offset 0 @Bytes", "@Offset 1");
                command.Parameters.Clear();
                ConnectionUtils.AddParameter(command, "@Pointer", pointer);
                // For a 10-byte stream, the placeholder sits at offset 10 after the inserts, so
                // deleting one byte there leaves exactly the data.
                ConnectionUtils.AddParameter(command, "@Offset", (int)stream.Length);
                command.ExecuteNonQuery();

                // Closing the BinaryReader also closes the caller's stream.
                reader.Close();
            }
        }
        #endregion
    }
}
