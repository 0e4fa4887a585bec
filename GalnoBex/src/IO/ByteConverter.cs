/*
 * Extension methods turn a byte count into whole kilobytes, megabytes or gigabytes by repeated
 * integer division by 1024. BytesToString uses the largest unit whose value is at least 1.
 */
using System;

namespace GalnoBex.IO
{
    public static class ByteConverter
    {
        public static Int64 BytesToKB(this Int64 bytes)
        {
            return bytes / 1024;
        }

        public static Int64 BytesToMB(this Int64 bytes)
        {
            return bytes.BytesToKB() / 1024;
        }

        public static Int64 BytesToGB(this Int64 bytes)
        {
            return bytes.BytesToMB() / 1024;
        }

        /// <summary>
        /// Division truncates, so 1,572,863 bytes gives "1 MB" and not 1.5. Zero and negative
        /// counts fall through to plain bytes, so -2048 gives "-2048 B".
        /// </summary>
        public static string BytesToString(this Int64 bytes)
        {
            Int64 val;
            val = bytes.BytesToGB();
            if (val >= 1)
            {
                return string.Format("{0} GB",val.ToString());
            }
            val = bytes.BytesToMB();
            if (val >= 1)
            {
                return string.Format("{0} MB", val.ToString());
            }
            val = bytes.BytesToKB();
            if (val >= 1)
            {
                return string.Format("{0} KB", val.ToString());
            }
            return string.Format("{0} B",bytes.ToString());
        }
    }
}
