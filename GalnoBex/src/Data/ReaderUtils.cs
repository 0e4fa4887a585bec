/*
 * Extension methods that read a named column of the current DbDataReader row into a .NET value.
 * DBNull maps to a fixed default per type: an empty string, 0, false, Guid.Empty,
 * DateTime.MinValue, an empty array or a null stream. Most reads unbox the column object directly,
 * so the column's stored type must match the target type exactly. The FixBytes pair trims long
 * runs of trailing zero bytes from an array or a stream, using ShrinkBytes to look at shorter
 * tails and DropBytes to cut the array.
 */
using System;
using System.Linq;
using System.Data.Common;
using System.IO;
using GalnoBex.IO;
using System.Data.SqlTypes;
using GalnoBex.Utils;

namespace GalnoBex.Data
{
    public static class ReaderUtils
    {
        #region Public Methods

        /// <summary>
        /// A NULL column gives an empty array; any other value must already be a byte array.
        /// </summary>
        public static byte[] ReadBlob(this DbDataReader reader, string name)
        {
            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return new byte[] { };

            return ((byte[])tmp);
        }

        /// <summary>
        /// Unlike ReadBlob, a NULL column gives null here rather than an empty result. The data is
        /// copied chunk by chunk into a temporary file until ByteHelper.GetBuffer returns an empty
        /// array, and the stream is rewound so the caller reads from the start.
        /// </summary>
        public static FileStreamTemp ReadBlobStreamTemp(this DbDataReader reader, string name)
        {
            int index = reader.GetOrdinal(name);

            if (reader.IsDBNull(index))
                return null;

            //Standard length reader...
            FileStreamTemp stream = new FileStreamTemp(PathHelper.GetTempFileName("ReaderUtils_ReadBlobStreamTemp", "tmp", false));
            int length = 8040000;
            long start = 0;
            byte[] data = ByteHelper.GetBuffer(reader, index, ref start, ref length);
            while (data.Length != 0)
            {
                // length is passed by reference, so the number of bytes written is the value
                // GetBuffer leaves in it for this chunk.
                stream.Write(data, 0, length);
                data = ByteHelper.GetBuffer(reader, index, ref start, ref length);
            }

            stream.Position = 0;
            return stream;
        }

        public static string ReadString(this DbDataReader reader, string name)
        {
            object tmp = reader[name];

            return ReaderStringFromObj(reader, tmp);
        }

        public static string ReaderStringFromObj(this DbDataReader reader, object obj)
        {
            if (obj == DBNull.Value)
                return "";

            return obj.ToString();
        }


        /// <summary>
        /// Guid columns are parsed from their string form, so both a uniqueidentifier and a
        /// GUID-formatted string work. bool accepts a bit (bool) or a tinyint (byte); for example,
        /// byte 3 gives true. Any other T is a plain unboxing cast, so reading an int column as
        /// long throws InvalidCastException.
        /// </summary>
        public static T ReadValue<T>(this DbDataReader reader, string name, T defaultIfNull)
        {
            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return defaultIfNull;

            if (typeof(Guid) == typeof(T))
                return (T)Convert.ChangeType(new Guid(tmp.ToString()), typeof(T));

            // bool is read from a bit value or from a byte (tinyint) value.
            if (typeof(bool) == typeof(T))
                return (T)Convert.ChangeType(tmp is bool ? (bool)tmp : ((byte)tmp) > 0, typeof(T));

            // Use the normal return method
            return (T)tmp;
        }

        /// <summary>
        /// Enum.Parse works on the text form, so a stored name such as "Active" or a stored number
        /// such as 2 both map to an enum value.
        /// </summary>
        public static T ReadEnum<T>(this DbDataReader reader, string name, T defaultIfNull) where T : struct, IConvertible
        {
            // Make sure it is a enumerated type
            if (typeof(T).IsEnum == false)
                throw new ArgumentException("T must be an enumerated type");

            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return defaultIfNull;

            return (T)Enum.Parse(typeof(T), ReaderUtils.ReaderStringFromObj(reader, tmp));
        }

        public static Guid ReadGuid(this DbDataReader reader, string name)
        {
            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return Guid.Empty;

            return new Guid(tmp.ToString());
        }

        public static bool ReadBoolean(this DbDataReader reader, string name)
        {
            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return false;

            return ((bool)tmp);
        }

        public static decimal ReadDecimal(this DbDataReader reader, string name)
        {
            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return 0;

            return ((decimal)tmp);
        }

        public static int ReadInt(this DbDataReader reader, string name)
        {
            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return 0;

            return ((int)tmp);
        }

        public static int ReadInt32(this DbDataReader reader, string name)
        {
            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return 0;

            return ((int)tmp);
        }

        public static long ReadInt64(this DbDataReader reader, string name)
        {
            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return 0;

            return ((long)tmp);
        }

        public static DateTime ReadDateTime(this DbDataReader reader, string name)
        {
            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return DateTime.MinValue;

            return ((DateTime)tmp);
        }

        /// <summary>
        /// Accepts bit, int, bigint and tinyint columns and treats any value above zero as true.
        /// For example, int 5 gives true, while 0 or a negative number gives false. Any other
        /// stored type falls through to the byte cast.
        /// </summary>
        public static bool ReadLogicalInt(this DbDataReader reader, string name)
        {
            object tmp = reader[name];

            if (tmp == DBNull.Value)
                return false;

            if (tmp is bool)
                return ((bool)tmp);

            if (tmp is int)
                return ((int)tmp) > 0;

            if (tmp is long)
                return ((long)tmp) > 0;

            return ((byte)tmp) > 0;
        }

        /// <summary>
        /// Fixes extra hasard bytes at the end of an image.
        /// </summary>
        /// <param name="bytes">The data to check</param>
        /// <returns>The fixed data</returns>
        public static byte[] FixBytes(this byte[] bytes)
        {
            //Detect last 8 bytes
            byte[] test = new byte[8];
            // In effect, a trailing run of five or more zero bytes is cut to exactly four. With
            // ten trailing zeros, the loop drops four (six left); the seven-byte tail is not all
            // zero but the six-byte tail is, so two more go and four remain. Shorter runs are left
            // as they are. The array must hold at least eight bytes.
            Array.Copy(bytes, bytes.Length - 8, test, 0, 8);

            //Repeat and try again
            while (test.SequenceEqual(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 }))
            {
                bytes = DropBytes(bytes, 4);
                Array.Copy(bytes, bytes.Length - 8, test, 0, 8);
            }

            // Each ShrinkBytes call drops the first byte of the tail, so the checks below test the
            // last 7, then 6, then 5 bytes.
            test = ShrinkBytes(test, 1);
            if (test.SequenceEqual(new byte[] { 0, 0, 0, 0, 0, 0, 0 }))
            {
                bytes = DropBytes(bytes, 3);
                return bytes;
            }

            test = ShrinkBytes(test, 1);
            if (test.SequenceEqual(new byte[] { 0, 0, 0, 0, 0, 0 }))
            {
                bytes = DropBytes(bytes, 2);
                return bytes;
            }

            test = ShrinkBytes(test, 1);
            if (test.SequenceEqual(new byte[] { 0, 0, 0, 0, 0 }))
            {
                bytes = DropBytes(bytes, 1);
                return bytes;
            }

            return bytes;
        }

        /// <summary>
        /// Fixes extra hasard bytes at the end of an image.
        /// </summary>
        /// <param name="stream">The data to check</param>
        public static void FixBytes(this Stream stream)
        {
            //Detect last 8 bytes
            byte[] test = new byte[8];
            // Does the same trimming as the array overload, but in place with SetLength; the
            // stream position is not restored afterwards.
            stream.Seek((stream.Length - test.Length), SeekOrigin.Begin);
            stream.Read(test, 0, test.Length);

            //Repeat and try again
            while (stream.Length > 0 && test.SequenceEqual(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 }))
            {
                // The Math.Max and Math.Min guards keep Seek and Read within bounds once the
                // stream is shorter than eight bytes, and the loop condition stops at length zero.
                stream.SetLength((Math.Max(0, stream.Length - 4)));
                stream.Seek(Math.Max(0, stream.Length - test.Length), SeekOrigin.Begin);
                stream.Read(test, 0, Convert.ToInt32(Math.Min(stream.Length, test.Length)));
            }

            test = ShrinkBytes(test, 1);
            if (test.SequenceEqual(new byte[] { 0, 0, 0, 0, 0, 0, 0 }))
            {
                stream.SetLength((Math.Max(0, stream.Length - 3)));
                return;
            }

            test = ShrinkBytes(test, 1);
            if (test.SequenceEqual(new byte[] { 0, 0, 0, 0, 0, 0 }))
            {
                stream.SetLength((Math.Max(0, stream.Length - 2)));
                return;
            }

            test = ShrinkBytes(test, 1);
            if (test.SequenceEqual(new byte[] { 0, 0, 0, 0, 0 }))
            {
                stream.SetLength((Math.Max(0, stream.Length - 1)));
                return;
            }
        }

        #endregion
        #region Helpers
        /// <summary>
        /// Returns a copy of data without its first skip bytes.
        /// </summary>
        private static byte[] ShrinkBytes(byte[] data, int skip)
        {
            byte[] tmp = new byte[data.Length - skip];
            Array.Copy(data, skip, tmp, 0, data.Length - skip);
            return tmp;
        }

        /// <summary>
        /// Returns a copy of bytes without its last b bytes.
        /// </summary>
        private static byte[] DropBytes(byte[] bytes, int b)
        {
            byte[] converted = new byte[bytes.Length - b];
            Array.Copy(bytes, converted, (bytes.Length - b));
            return converted;
        } 
        #endregion
    }
}
