/*
 * Builds file-system paths and temporary file names and manages access to the directories that
 * hold them. Temp names combine a timestamp with a counter or random number, so calls within the
 * same second or millisecond still get different names. The counters are shared static state
 * guarded by locks. Optional scrubbing starts one thread per temp subfolder. That thread deletes
 * files not written for over a day, then waits about 30 minutes between passes until
 * ApplicationHelper reports the app is no longer running. Directories created for temp files are
 * opened to everyone: on Windows through an ACL rule for the world SID, elsewhere through a Unix
 * mode.
 */
using GalnoBex.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace GalnoBex.IO
{
    public class PathHelper
    {
        /// <summary>
        /// Wraps to 0 after 9999, giving 10000 distinct names per second per subfolder; the
        /// timestamp before it has a fixed length, so names stay unambiguous.
        /// </summary>
        private static int tempFileCounter = 0;
        private static object tempFileLock = new object();
        /// <summary>
        /// A separate counter for GetTempFileNameFull that cycles from 0 to 999; it is not shared
        /// with tempFileCounter.
        /// </summary>
        private static int tempCounter = 0;
        private static object tempCounterLock = new object();

        /// <summary>
        /// Supplies the three-digit suffix in the two-argument GetTempFileName.
        /// </summary>
        private static Random rand = new Random(DateTime.Now.Millisecond);
        /// <summary>
        /// Holds one entry per subfolder that already has a scrubbing thread. Entries are never
        /// removed here, so each subfolder gets at most one thread for the life of the process.
        /// </summary>
        private static Dictionary<string, Thread> scrubTempSubFolders = new Dictionary<string, Thread>();

        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public static string GetFullPath(string path)
        {
            // A colon or a leading slash marks the path as rooted, and Path.GetFullPath normalizes
            // it. Anything else is joined to the executable's folder with a backslash, so
            // "data\a.txt" becomes StartupPath followed by "\data\a.txt".
            if (path.Contains(":") || path.StartsWith(@"\") || path.StartsWith("/"))
            {
                return Path.GetFullPath(path);
            }

            return Application.StartupPath + @"\" + path;
        }

        public static string EnsureEndSlash(string path)
        {
            // Either slash style counts as an ending. When neither is present a forward slash is
            // added, so "a\b" becomes "a\b/". The result is always trimmed.
            if (path.Trim().EndsWith(@"\") || path.Trim().EndsWith("/"))
            {
                return path.Trim();
            }

            return path.Trim() + "/";
        }

        public static string RemoveEndSlash(string path)
        {
            string ret = path.Trim();

            // Strips every trailing slash of either kind, so "a//" gives "a". A path made only of
            // slashes, such as "///", ends up as an empty string.
            while (ret.EndsWith(@"\") || ret.EndsWith("/"))
            {
                if(ret.Length == 1)
                {
                    // this is just a path of '\'
                    return "";
                }

                ret = ret.Substring(0, ret.Length - 1);
            }

            return ret;
        }
        
        public static string GetTempFileName(string subDir, string extension, bool startScub = false)
        {
            try
            {
                // subDir is placed directly under the system temp folder, followed by the platform
                // separator.
                string tempPath = Path.GetTempPath() + subDir + Path.DirectorySeparatorChar;

                if (!Directory.Exists(tempPath))
                {
                    PathHelper.CreateDirectoryEveryoneFullControl(tempPath);
                }

                // A leading dot is added when missing, so an empty extension becomes a lone dot.
                string ext = extension;
                if (!ext.StartsWith("."))
                {
                    ext = "." + ext;
                }

                // The counter is read and the name built under the lock, so concurrent calls in
                // the same second get different counters. The name is the 14-digit timestamp, then
                // the unpadded counter, then the extension.
                lock (PathHelper.tempFileLock)
                {
                    PathHelper.tempFileCounter += 1;
                    if (PathHelper.tempFileCounter >= 10000)
                    {
                        PathHelper.tempFileCounter = 0;
                    }

                    tempPath = tempPath + DateTime.Now.ToString("yyyyMMddHHmmss") + PathHelper.tempFileCounter.ToString() + ext;
                }

                return tempPath;
            }
            finally
            {
                // Because this is in finally, scrubbing starts whenever startScub is true, even if
                // building the path threw.
                if (startScub)
                {
                    PathHelper.StartScrubTempFolder(subDir);
                }
            }
        }

        private static int  GetNextTempCounter()
        {
            int ret;

            lock(PathHelper.tempCounterLock)
            {
                // Returns the value before the increment, so callers receive 0 through 999 in
                // turn. The stored value wraps once it reaches 1000.
                ret = PathHelper.tempCounter++;

                if(PathHelper.tempCounter >= 1000)
                {
                    PathHelper.tempCounter = 0;
                }
            }

            return ret;
        }

        public static string GetTempFileNameFull(string fullDir, string extension)
        {
            // Always appends a backslash regardless of platform, unlike the three-argument
            // GetTempFileName, which uses the platform separator.
            string tempPath = fullDir + @"\";

            if (!Directory.Exists(tempPath))
            {
                PathHelper.CreateDirectoryEveryoneFullControl(tempPath);
            }

            string ext = extension;
            // Unlike GetTempFileName, an empty extension stays empty instead of becoming a dot.
            if (!ext.StartsWith(".") && !string.IsNullOrEmpty(ext))
            {
                ext = "." + ext;
            }

            int cnt = GetNextTempCounter();

            // Millisecond timestamp followed by the unpadded 0–999 counter.
            tempPath = tempPath + DateTime.Now.ToString("yyyyMMddHHmmssfff") + cnt.ToString() + ext;

            return tempPath;
        }

        public static string GetTempFileName()
        {
            return GetTempFileName("tmp", false);
        }

        public static string GetTempFileName(string extension, bool startScub)
        {
            // Uses a fixed subfolder name, and unlike the other overloads creates it with default
            // permissions.
            string subDir = "Alravik";

            try
            {
                String tempPath = Path.GetTempPath() + subDir + @"\";

                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                // Month-first timestamp with milliseconds, then a three-digit random suffix from
                // 000 to 998 (Next(999)). A dot is always inserted before the extension.
                string ret = tempPath + DateTime.Now.ToString("MMddyyyyHHmmssfff") + rand.Next(999).ToString("000") + "." + extension;

                return ret;
            }
            finally
            {
                if (startScub)
                {
                    StartScrubTempFolder(subDir);
                }
            }
        }

        public static void StartScrubTempFolder(string subDir)
        {
            // Starts a thread only for a subfolder not seen before; later calls with the same name
            // do nothing.
            if (!PathHelper.scrubTempSubFolders.ContainsKey(subDir))
            {
                // Threads are foreground by default, so this one ends only through the
                // IsAppRunning check in ScrubTempFolder.
                Thread th = new Thread(ScrubTempFolder);
                PathHelper.scrubTempSubFolders.Add(subDir, th);
                th.Start(subDir);
            }
        }

        private static void ScrubTempFolder(object subDirObj)
        {
            string subDir =  (string)subDirObj;
            string tempPath = Path.GetTempPath() + subDir + @"\";

            while (true)
            {
                try
                {
                    // Only top-level files are checked; subfolders are left alone. Errors listing
                    // the folder or deleting a file are ignored, and that file is tried again on
                    // the next pass.
                    string[] files = Directory.GetFiles(tempPath);
                    foreach (string file in files)
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(file);

                            // Deletes files whose last write is more than 24 hours old.
                            if (DateTime.Now.Subtract(fi.LastWriteTime).TotalDays > 1)
                            {
                                File.Delete(file);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                // sleep for 30 minutes
                for (int i = 0; i < 300; i++)
                {
                    // 300 sleeps of 6 seconds make up the 30 minutes. Checking before each sleep
                    // lets the thread stop within about 6 seconds of shutdown.
                    if (!ApplicationHelper.IsAppRunning)
                    {
                        return;
                    }

                    Thread.Sleep(6000);
                }
            }
        }

        public static void CreateDirectoryEveryoneFullControl(string directory)
        {
            if (IsWindows() == true)
            {
                DirectorySecurity ds;

                ds = new DirectorySecurity();
                // The world SID is the Everyone group. ContainerInherit and ObjectInherit pass the
                // rule to child folders and files, and NoPropagateInherit limits that to direct
                // children.
                ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid,
                                                                    null), FileSystemRights.FullControl,
                                                                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit,
                                                                AccessControlType.Allow));

                // Directory.CreateDirectory returns the directory even if it already existed, so
                // the ACL is applied in that case too.
                Directory.CreateDirectory(directory).SetAccessControl(ds);
            }
            else
            {
                // Non-Windows platforms get a Unix mode built from the values 7, 6 and 6 instead
                // of an ACL.
                UnixFileModeBuilder builder = new UnixFileModeBuilder(7, 6, 6);

                UnixDirectory.CreateDirectory(directory, builder.build());            
            }
        }

        public static void DirectoryAddEveryoneFullControl(string directory, bool recursive)
        {
            // Adds the Everyone rule to the directory's existing ACL and keeps its other rules.
            // With recursive, every subdirectory at any depth gets the rule too. There is no
            // platform check here.
            DirectoryInfo dInfo = new DirectoryInfo(directory);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid,
                                                                null), FileSystemRights.FullControl,
                                                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit,
                                                            AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);

            if (recursive)
            {
                string[] dirs = Directory.GetDirectories(directory);

                foreach (string dir in dirs)
                {
                    DirectoryAddEveryoneFullControl(dir, recursive);
                }
            }
        }
    }
}
