/*
 * Exposes user32 window functions through P/Invoke, so managed code can bring a window forward,
 * change its show state or send it a message by its handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Renronia
{
	/// <summary>
	/// Helper methods for applications.
	/// </summary>
	public class Win32Helper
	{
		/// <summary>
		/// Values follow the Win32 ShowWindow command codes; ShowMaximized and Maximize share 3 and
		/// are interchangeable.
		/// </summary>
		public enum WindowShowStyle : int
		{
			Hide = 0,
			ShowNormal = 1,
			ShowMinimized = 2,
			ShowMaximized = 3,
			Maximize = 3,
			ShowNormalNoActivate = 4,
			Show = 5,
			Minimize = 6,
			ShowMinNoActivate = 7,
			ShowNoActivate = 8,
			Restore = 9,
			ShowDefault = 10,
			ForceMinimized = 11
		}

		/// <summary>
		/// SetLastError lets a caller read the Win32 error with Marshal.GetLastWin32Error after a
		/// false return.
		/// </summary>
		[DllImport("user32.dll",EntryPoint="SetForegroundWindow", CharSet=CharSet.Unicode, SetLastError=true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool SetForegroundWindow(System.IntPtr handle);


		[DllImport("user32.dll",EntryPoint="ShowWindow", CharSet=CharSet.Unicode, SetLastError=true, CallingConvention = CallingConvention.StdCall)]
		public static extern bool ShowWindow(System.IntPtr handle, WindowShowStyle cmd);


		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		public static extern IntPtr SendMessage(IntPtr hwnd, uint Msg, IntPtr wParam, IntPtr lParam);
	}
}
