// Stand-in for the PInvoke.* declarations Renronia's Toolkit calls (advapi32, urlmon, shell32,
// user32 and the Internet Explorer COM object). Only the called members are declared; they bind
// to the Windows libraries, so elsewhere they fail the way the missing Windows calls do.
using System;
using System.Runtime.InteropServices;

namespace PInvoke
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SidIdentifierAuthority
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] Value;
    }

    public static class Advapi32
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AllocateAndInitializeSid(ref SidIdentifierAuthority pIdentifierAuthority, byte nSubAuthorityCount,
            uint dwSubAuthority0, uint dwSubAuthority1, uint dwSubAuthority2, uint dwSubAuthority3,
            uint dwSubAuthority4, uint dwSubAuthority5, uint dwSubAuthority6, uint dwSubAuthority7, out IntPtr pSid);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CheckTokenMembership(IntPtr tokenHandle, IntPtr sidToCheck, out bool isMember);

        [DllImport("advapi32.dll")]
        public static extern IntPtr FreeSid(IntPtr pSid);
    }

    public static class UrlMon
    {
        [DllImport("urlmon.dll", CharSet = CharSet.Unicode)]
        public static extern int FindMimeFromData(IntPtr pBC, string pwzUrl, byte[] pBuffer, int cbSize,
            string pwzMimeProposed, int dwMimeFlags, out nint ppwzMimeOut, int dwReserved);
    }
}

namespace PInvoke.Shell32
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [Flags]
    public enum SHGFI : uint
    {
        Icon = 0x100,
        TypeName = 0x400,
        SysIconIndex = 0x4000,
        SmallIcon = 0x1,
        UseFileAttributes = 0x10
    }

    public static class ShellFunctions
    {
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, SHGFI uFlags);
    }
}

namespace PInvoke.User32
{
    public static class User32Functions
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);
    }
}

namespace PInvoke.ShellDocView
{
    public enum tagREADYSTATE
    {
        READYSTATE_UNINITIALIZED = 0,
        READYSTATE_LOADING = 1,
        READYSTATE_LOADED = 2,
        READYSTATE_INTERACTIVE = 3,
        READYSTATE_COMPLETE = 4
    }

    /// <summary>
    /// The called members of the browser object, through its dispatch interface.
    /// </summary>
    [ComImport, Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWebBrowser2
    {
        [DispId(500)]
        void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);

        [DispId(-525)]
        tagREADYSTATE ReadyState { get; }

        [DispId(402)]
        bool Visible { get; set; }
    }

    [ComImport, Guid("0002DF01-0000-0000-C000-000000000046")]
    public class InternetExplorer
    {
    }
}
