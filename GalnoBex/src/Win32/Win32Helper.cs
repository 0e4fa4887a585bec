/*
 * Small platform helpers around Win32 APIs: a table-driven lookup of window message names, taskbar
 * flashing through FlashWindowEx, file-association queries through AssocQueryString, and raw
 * printing through the winspool spooler functions. Each native path first checks
 * Win32Helper.IsWindows. When that check fails, the flashing and association helpers return false
 * or "", while raw printing runs the lp command instead. The classes share no state beyond that
 * check, and the message-name table is only read after static initialization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GalnoBex.Win32
{
    public static class Win32Helper
    {
        private static readonly Dictionary<uint, string> names = new Dictionary<uint, string>
        {
            { 0x0000, "WM_NULL" }, { 0x0001, "WM_CREATE" }, { 0x0002, "WM_DESTROY" }, { 0x0003, "WM_MOVE" },
            { 0x0005, "WM_SIZE" }, { 0x0006, "WM_ACTIVATE" }, { 0x0007, "WM_SETFOCUS" }, { 0x0008, "WM_KILLFOCUS" },
            { 0x000F, "WM_PAINT" }, { 0x0014, "WM_ERASEBKGND" }, { 0x0020, "WM_SETCURSOR" }, { 0x004E, "WM_NOTIFY" },
            { 0x007B, "WM_CONTEXTMENU" }, { 0x0084, "WM_NCHITTEST" }, { 0x0100, "WM_KEYDOWN" }, { 0x0101, "WM_KEYUP" },
            { 0x0102, "WM_CHAR" }, { 0x0114, "WM_HSCROLL" }, { 0x0115, "WM_VSCROLL" }, { 0x0200, "WM_MOUSEMOVE" },
            { 0x0201, "WM_LBUTTONDOWN" }, { 0x0202, "WM_LBUTTONUP" }, { 0x0203, "WM_LBUTTONDBLCLK" },
            { 0x0204, "WM_RBUTTONDOWN" }, { 0x0205, "WM_RBUTTONUP" }, { 0x020A, "WM_MOUSEWHEEL" },
            { 0x02A3, "WM_MOUSELEAVE" }, { 0x204E, "WM_REFLECT_NOTIFY" }
        };

        /// <summary>
        /// The WM_ name of a window message, or its number in hex.
        /// </summary>
        public static string GetWMName(uint msg)
        {
            string name;
            // Unknown messages fall back to hex with at least four digits: 0x0400 gives "0x0400",
            // and 0x12345 gives "0x12345" because X4 is a minimum width.
            return names.TryGetValue(msg, out name) ? name : "0x" + msg.ToString("X4");
        }

        internal static bool IsWindows
        {
            // Any other platform value makes FlashWindow, FileAssociation and RawPrinterHelper
            // skip their native calls.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }
    }

    /// <summary>
    /// Flashes a window's taskbar button until it is stopped (Windows only; elsewhere nothing).
    /// </summary>
    public static class FlashWindow
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// Start combines FLASHW_ALL and FLASHW_TIMERNOFG (3 | 12 = 15), while Stop passes 0.
        /// </summary>
        private const uint FLASHW_STOP = 0, FLASHW_ALL = 3, FLASHW_TIMERNOFG = 12;

        public static bool Start(Form form)
        {
            return Flash(form, FLASHW_ALL | FLASHW_TIMERNOFG);
        }

        public static bool Stop(Form form)
        {
            return Flash(form, FLASHW_STOP);
        }

        private static bool Flash(Form form, uint flags)
        {
            if (!Win32Helper.IsWindows)
                return false;
            // uCount at its maximum requests as many flash cycles as the field allows, and
            // dwTimeout stays 0.
            FLASHWINFO info = new FLASHWINFO { hwnd = form.Handle, dwFlags = flags, uCount = uint.MaxValue };
            // cbSize is measured with Marshal.SizeOf rather than hard-coded, so it follows the
            // handle width of a 32-bit or 64-bit process.
            info.cbSize = (uint)Marshal.SizeOf(info);
            return FlashWindowEx(ref info);
        }
    }

    /// <summary>
    /// Looks up what the system associates with a file extension (Windows only; elsewhere "").
    /// </summary>
    public static class FileAssociation
    {
        public enum AssocStr
        {
            /// <summary>
            /// Each later member increments by one from 1, so the numbering the native call
            /// receives depends on this order.
            /// </summary>
            Command = 1,
            Executable,
            FriendlyDocName,
            FriendlyAppName,
            NoOpen,
            ShellNewValue,
            DDECommand,
            DDEIfExec,
            DDEApplication,
            DDETopic
        }

        [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint AssocQueryString(uint flags, AssocStr str, string pszAssoc, string pszExtra, StringBuilder pszOut, ref uint pcchOut);

        public static string FileExtentionInfo(AssocStr assocStr, string extension)
        {
            if (!Win32Helper.IsWindows)
                return "";
            // Two calls are made: the first, with a null buffer, only reports the needed size in
            // length, and the second fills a StringBuilder of that capacity.
            uint length = 0;
            AssocQueryString(0, assocStr, extension, null, null, ref length);
            StringBuilder result = new StringBuilder((int)length);
            AssocQueryString(0, assocStr, extension, null, result, ref length);
            return result.ToString();
        }
    }

    /// <summary>
    /// Sends a file's bytes to a printer unchanged: the spooler on Windows, lp elsewhere.
    /// </summary>
    public static class RawPrinterHelper
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            /// <summary>
            /// pDocName is replaced by the file name in SendFileToPrinter, and the "RAW" data type
            /// asks the spooler to pass the bytes through unchanged.
            /// </summary>
            public string pDocName = "Document";
            public string pOutputFile;
            public string pDataType = "RAW";
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv")]
        private static extern bool ClosePrinter(IntPtr printer);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        private static extern bool StartDocPrinter(IntPtr printer, int level, [In] DOCINFO docInfo);
        [DllImport("winspool.drv")]
        private static extern bool EndDocPrinter(IntPtr printer);
        [DllImport("winspool.drv")]
        private static extern bool StartPagePrinter(IntPtr printer);
        [DllImport("winspool.drv")]
        private static extern bool EndPagePrinter(IntPtr printer);
        [DllImport("winspool.drv")]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        public static bool SendFileToPrinter(string printerName, string fileName)
        {
            if (!Win32Helper.IsWindows)
            {
                // The printer and file names are wrapped in double quotes so names with spaces
                // stay single arguments. Success is judged only by an lp exit code of 0.
                using (Process lp = Process.Start(new ProcessStartInfo("lp", "-d \"" + printerName + "\" \"" + fileName + "\"") { UseShellExecute = false }))
                {
                    lp.WaitForExit();
                    return lp.ExitCode == 0;
                }
            }
            // The whole file is read before the printer is opened, so a missing file throws before
            // any spooler handle exists.
            byte[] bytes = File.ReadAllBytes(fileName);
            IntPtr printer;
            if (!OpenPrinter(printerName, out printer, IntPtr.Zero))
                return false;
            try
            {
                int written = 0;
                // && short-circuits, so a failed StartDocPrinter skips the page start and the
                // write. Level 1 selects the DOCINFO layout with these three string fields.
                bool ok = StartDocPrinter(printer, 1, new DOCINFO { pDocName = Path.GetFileName(fileName) })
                    && StartPagePrinter(printer)
                    && WritePrinter(printer, bytes, bytes.Length, out written);
                // EndPagePrinter and EndDocPrinter run whether or not the steps above succeeded.
                EndPagePrinter(printer);
                EndDocPrinter(printer);
                // A partial write counts as failure: 4096 bytes with 2048 written returns false,
                // even though WritePrinter returned true.
                return ok && written == bytes.Length;
            }
            finally
            {
                // Once OpenPrinter has succeeded, the handle is closed on every path out of the
                // try block.
                ClosePrinter(printer);
            }
        }
    }
}
