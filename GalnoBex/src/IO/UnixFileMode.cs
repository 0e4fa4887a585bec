using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GalnoBex.IO
{
    /// <summary>
    /// Unix permission bits (the values of .NET 7's System.IO.UnixFileMode, which net48 lacks).
    /// </summary>
    [Flags]
    public enum UnixFileMode
    {
        None = 0,
        OtherExecute = 1,
        OtherWrite = 2,
        OtherRead = 4,
        GroupExecute = 8,
        GroupWrite = 16,
        GroupRead = 32,
        UserExecute = 64,
        UserWrite = 128,
        UserRead = 256
    }

    public static class UnixDirectory
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        /// <summary>
        /// Directory.CreateDirectory(string, UnixFileMode) of .NET 7: creates the directory, then
        /// sets its mode.
        /// </summary>
        public static DirectoryInfo CreateDirectory(string path, UnixFileMode mode)
        {
            DirectoryInfo info = Directory.CreateDirectory(path);
            chmod(info.FullName, (int)mode);
            return info;
        }
    }
}
