/*
 * Byte-array helpers for reading data in chunks. GetBuffer reads from a BinaryReader or from a
 * DbDataReader column. When it gets an OutOfMemoryException, it shrinks the requested length to
 * 75% and retries, recording the failure in static counters. CombineByteArray appends a chunk's
 * valid bytes to the data gathered so far, and IsNullOrEmpty tests a result.
 */
using System;
using System.Data.Common;
using System.IO;

namespace GalnoBex.Utils
{
    public static class ByteHelper
    {
        /// <summary>
        /// Static totals shared by every caller: this counts each OutOfMemoryException caught by
        /// either GetBuffer path, and LastMemoryException keeps the latest one.
        /// </summary>
        public static long GetBufferMemoryExceptionCount = 0;
        public static Exception LastMemoryException = null;

        /// <summary>
        /// Declared as an extension method, so it can be called on a null reference without
        /// throwing.
        /// </summary>
        public static bool IsNullOrEmpty(this byte[] byteArray)
        {
            if (byteArray == null)
            {
                return true;
            }
            if (byteArray.Length == 0)
            {
                return true;
            }
            return false;
        }

        public static byte[] GetBuffer(BinaryReader br, ref int bufferLength)
        {
            int callCount = 0;
            return GetBuffer(br, ref bufferLength, ref callCount);
        }

        /// <summary>
        /// callCount counts attempts, retries included, and bufferLength is ref so the caller sees
        /// the reduced size that finally succeeded.
        /// </summary>
        public static byte[] GetBuffer(BinaryReader br, ref int bufferLength, ref int callCount)
        {
            try
            {
                callCount++;
                return br.ReadBytes(bufferLength);
            }
            catch (OutOfMemoryException oomex)
            {
                LastMemoryException = oomex;
                GetBufferMemoryExceptionCount++;
                // Integer division comes first: 1000 becomes 750, and 3 becomes 0, at which point
                // ReadBytes(0) returns an empty array and the recursion stops.
                bufferLength = 3 * (bufferLength / 4); //75%
                return GetBuffer(br, ref bufferLength, ref callCount);
            }
        }

        /// <summary>
        /// reader.GetBytes(fieldOrdinal, dataOffset, fileByteContent, 0, bufferLength);
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="ordinal"></param>
        /// <param name="dataOffset"></param>
        /// <param name="bufferLength"></param>
        /// <returns></returns>
        public static byte[] GetBuffer(DbDataReader reader, int ordinal, ref long dataOffset, ref int bufferLength)
        {
            int callCount = 0;
            return GetBuffer(reader, ordinal, ref dataOffset, ref bufferLength, ref callCount);
        }

        /// <summary>
        /// reader.GetBytes(fieldOrdinal, dataOffset, fileByteContent, 0, bufferLength);
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="ordinal"></param>
        /// <param name="dataOffset"></param>
        /// <param name="bufferLength"></param>
        /// <returns></returns>
        public static byte[] GetBuffer(DbDataReader reader, int ordinal, ref long dataOffset, ref int bufferLength, ref int callCount)
        {
            // An OutOfMemoryException from the allocation or from GetBytes leads to the
            // shrink-and-retry in the catch block, with dataOffset unchanged.
            try
            {
                callCount++;
                byte[] fileByteContent = new byte[bufferLength];
                long retBytes = reader.GetBytes(ordinal, dataOffset, fileByteContent, 0, bufferLength);
                dataOffset += retBytes;
                // The array keeps its full requested length even when fewer bytes arrive, so
                // bufferLength is reset to the count actually read; pass it as bytesRead2 to
                // CombineByteArray to drop the unused tail. Example: a request of 4096 with 1000
                // bytes left in the column advances dataOffset by 1000 and sets bufferLength to
                // 1000.
                bufferLength = (int)retBytes;
                // Zero bytes at dataOffset means the column is exhausted, and the empty array
                // tells a reading loop to stop.
                if (retBytes < 1)
                {
                    return new byte[0];
                }
                return fileByteContent;
            }
            catch (OutOfMemoryException oomex)
            {
                LastMemoryException = oomex;
                GetBufferMemoryExceptionCount++;
                bufferLength = 3 * (bufferLength / 4); //75%
                return GetBuffer(reader, ordinal, ref dataOffset, ref bufferLength, ref callCount);
            }
        }

        /// <summary>
        /// Takes all of array2.
        /// </summary>
        public static byte[] CombineByteArray(byte[] array1, byte[] array2)
        {
            return CombineByteArray(array1, array2, array2.Length);
        }

        /// <summary>
        /// Neither array may be null. Example: 4 bytes in array1 and a bytesRead2 of 3 give a
        /// 7-byte array with array1's bytes first.
        /// </summary>
        public static byte[] CombineByteArray(byte[] array1, byte[] array2, int bytesRead2)
        {
            byte[] newBytes;

            if (array1.Length == 0)
            {
                newBytes = new byte[bytesRead2];
                Buffer.BlockCopy(array2, 0, newBytes, 0, bytesRead2);
            }
            else
            {

                newBytes = new byte[array1.Length + bytesRead2];
                Buffer.BlockCopy(array1, 0, newBytes, 0, array1.Length);
                Buffer.BlockCopy(array2, 0, newBytes, array1.Length, bytesRead2);
            }

            return newBytes;
        }
    }//class
}
