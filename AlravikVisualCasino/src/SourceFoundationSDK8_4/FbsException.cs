/*
 * Turns the native last error for a handle into text or an exception. CheckErrors reads the error
 * code and message and formats them as code, dash, message. It then either throws the text as an
 * FbsException or logs it at debug level and returns it. The one-argument overload takes the
 * non-throwing path.
 */
using System;
using System.Diagnostics.Contracts;
using System.Reflection.Metadata;
using GalnoBex.Logging;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4

{
	public class FbsException : Exception
	{
		public FbsException(String message)
			: base(message)
		{
		}
		public static string CheckErrors(IntPtr handle)
		{
			return CheckErrors(handle, false);
		}

		public static string CheckErrors(IntPtr handle, bool throwException)
		{

			string res = "";
			int code = 0;
			string msg = "";
			try
			{
				FbsCommonManaged.GetLastError(handle, ref code, ref msg);
			}
			catch (Exception ex)
			{
				ApplicationLogs.AddLog("FbsException", "Exception during first GetLastError: " + ex.Message, Microsoft.Extensions.Logging.LogLevel.Debug);
				msg = ex.Message;
			}
			// Example: code 5 with message "bad" gives "5 - bad". If GetLastError itself threw,
			// code stays 0 and the caught exception's message replaces the native one.
			res = code + " - " + msg;
			if (throwException)
			{
				// The throwing path skips the debug log below, so the text reaches callers only
				// through the exception message.
				throw new FbsException("FBS Exception: " + res);
			}

			ApplicationLogs.AddLog("FbsException", res, Microsoft.Extensions.Logging.LogLevel.Debug);
			return res;
		}
	}
}
