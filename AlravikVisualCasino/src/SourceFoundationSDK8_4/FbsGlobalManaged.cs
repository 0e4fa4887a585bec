/*
 * Holds the process-wide state of the native face engine: the seat license values, two native
 * template creators (fast and accurate) and a standard image creator. InitGlobals adds the license
 * and, only if that succeeds, creates the native objects. It tries the add in process first and
 * falls back to an elevated helper process. UninitGlobals destroys the objects and clears the
 * flag, so a later InitGlobals starts over. SeatCustomerId and SeatLicenseKey must be set before
 * the first InitGlobals or getter access, because licensing reads them at that moment.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using GalnoBex.Logging;
using System.Collections.Generic;
using GalnoBex.IO;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4

{
	public class FbsGlobalManaged
	{
		public static readonly int MaxTemplates = 100000;
		//the default things that will be initialized
		public static FbsAlgorithm[] faceAlgorithms = new[]
		 {
			FbsAlgorithm.fbsAlgorithmHgmC,
			FbsAlgorithm.fbsAlgorithmDicarC,
			FbsAlgorithm.fbsAlgorithmFastHgmC,
			FbsAlgorithm.fbsAlgorithmStaC,
			FbsAlgorithm.fbsAlgorithmVfaC,
			FbsAlgorithm.fbsAlgorithmLfaC,
			FbsAlgorithm.fbsAlgorithmLfaLowResC
		};

		public static string XmlConfigSettingDuplicates = "verify_engine_hgmSmwOnRef";

		public static string XmlConfigSetting = "verify_engine_hgmSmwOnRef";

		/// <summary>
		/// Set as soon as InitGlobals starts, before licensing. A failed or throwing first attempt
		/// is therefore not retried by later InitGlobals calls or getters until UninitGlobals
		/// clears it.
		/// </summary>
		private static bool initializedCalled = false;
		/// <summary>
		/// Result of the last licensing attempt. Every InitGlobals call after the first returns
		/// this value.
		/// </summary>
		private static bool prevIsLicensed = false;
		/// <summary>
		/// Starts equal to the license result and becomes false if any later init step throws.
		/// </summary>
		private static bool initializedPassed = false;

		// Globals

		// L1ID seat module code
		const String seatProductId = "L1ID_FBS8_FACE_IDENTIFY";
		/// <summary>
		/// Empty until set through the properties. Both license paths read the current values when
		/// they run.
		/// </summary>
		private static String seatCustomerId = "";
		private static string seatLicenseKey = "";

		
		/// <summary>
		/// Native handles owned by this class. They stay IntPtr.Zero until InitGlobals creates them
		/// after licensing succeeds, and UninitGlobals destroys them.
		/// </summary>
		private static IntPtr templateCreatorFast;
		private static IntPtr templateCreatorAccurate;
		private static IntPtr standardImageCreator;

		public static bool InitializedPassed
		{
			get { return initializedPassed; }
			set { initializedPassed = value; }
		}

		/// <summary>
		/// Writable from outside. Setting false makes the next InitGlobals or getter run the full
		/// init again.
		/// </summary>
		public static bool InitializedCalled
		{
			get { return initializedCalled; }
			set { initializedCalled = value; }
		}

		public static string SeatLicenseKey
		{
			get { return seatLicenseKey; }
			set { seatLicenseKey = value; }
		}
		public static string SeatCustomerId
		{
			get { return seatCustomerId; }
			set { seatCustomerId = value; }
		}

		/// <summary>
		/// Runs InitGlobals on first use. If licensing returned false, the handle was never created
		/// and the getter returns IntPtr.Zero instead of throwing.
		/// </summary>
		public static IntPtr TemplateCreatorAccurate
		{
			get
			{
				if (!initializedCalled)
				{
					InitGlobals();
				}
				return templateCreatorAccurate;
			}
		}

		/// <summary>
		/// Same lazy init. The getter also returns zero when any step of InitStandardImageCreator
		/// failed.
		/// </summary>
		public static IntPtr StandardImageCreator
		{
			get
			{
				if (!initializedCalled)
				{
					InitGlobals();
				}
				return standardImageCreator;
			}
		}

		public static bool InitGlobals()
		{

			if (!initializedCalled)
			{

				initializedCalled = true;

				try
				{
					// The license must be in place before any native object is created. After a
					// failed license the method returns at once, leaving every handle unset.
					prevIsLicensed = InitLicense();
					initializedPassed = prevIsLicensed;
					if(!prevIsLicensed)
					{
						return prevIsLicensed;
					}

					ApplicationLogs.AddLog("Init Globals", "Init License();", Microsoft.Extensions.Logging.LogLevel.Debug);

					InitTemplateCreatorFast();


					InitTemplateCreatorAccurate();
					ApplicationLogs.AddLog("Init Globals", "Init Template Accurate();", Microsoft.Extensions.Logging.LogLevel.Debug);

					InitStandardImageCreator();
					ApplicationLogs.AddLog("Init Globals", "Init Standard Image Creator();", Microsoft.Extensions.Logging.LogLevel.Debug);


					InitVerifier();
					ApplicationLogs.AddLog("Init Globals", "Init Verifier();", Microsoft.Extensions.Logging.LogLevel.Debug);
				}
				catch (Exception e)
				{
					ApplicationLogs.AddLog("Init Globals", "Exception Message: " + e.Message, Microsoft.Extensions.Logging.LogLevel.Debug);
					ApplicationLogs.AddLog("Init Globals", "Exception Stack: " + e.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
					// initializedCalled stays true, so handles created before the failure remain
					// until UninitGlobals runs.
					initializedPassed = false;
					throw e;

				}
			}
			return prevIsLicensed;
		}

		/// <summary>
		/// Clears the flag first, then destroys the objects in the same order InitGlobals made
		/// them. A DllNotFoundException is swallowed, so shutting down when the native library
		/// cannot be loaded does not throw. Any other exception propagates.
		/// </summary>
		public static void UninitGlobals()
		{
			if (initializedCalled)
			{
				initializedCalled = false;

				try
				{
					UninitTemplateCreatorFast();

					UninitTemplateCreatorAccurate();

					UninitStandardImageCreator();

					UninitVerifier();
				}
				catch (Exception e)
				{
					if (!(e is DllNotFoundException))
					{
						throw e;
					}
				}
			}
		}


		/// <summary>
		/// If the in-process add fails, the elevated helper adds the license, and on its success
		/// the in-process add runs again and its result is returned. If the helper fails, the
		/// result stays false.
		/// </summary>
		static bool InitLicense()
		{
			var licensed = InitLicenseWithoutUAC();

			if (!licensed)
			{
				ApplicationLogs.AddLog("FR Licensing", "Trying to create FR License with the UAC", Microsoft.Extensions.Logging.LogLevel.Debug);
				licensed = InitLicenseWithUAC();
				if (licensed)
				{
					ApplicationLogs.AddLog("FR Licensing", "UAC FR license was successful", Microsoft.Extensions.Logging.LogLevel.Debug);
					licensed = InitLicenseWithoutUAC();
				}
			}

			return licensed;
		}

		public static bool InitLicenseWithoutUAC()
		{
			// Writes VISG_COMMON_DIR to the user-level environment on every call, before the
			// license handle is made.
			Environment.SetEnvironmentVariable("VISG_COMMON_DIR", "C:\\ProgramData\\L1ID\\ABIS_Foundation_SDK_8.4.ECO.Release", EnvironmentVariableTarget.User);


			IntPtr licenseHandle = FbsCommonManaged.CreateLicense();
			ApplicationLogs.AddLog("FR Licensing", "Created License", Microsoft.Extensions.Logging.LogLevel.Debug);
			// The license handle lives only for this call. The finally destroys it after the add,
			// whether the add succeeded, failed or threw. A failed destroy is logged but does not
			// change the returned value.
			try
			{
				if (!FbsCommonManaged.AddLicense(licenseHandle, seatProductId, seatCustomerId, seatLicenseKey))
				{
					ApplicationLogs.AddLog("FR Licensing", "Add License Failed: " + licenseHandle + ", " + seatProductId + ", " + seatCustomerId, Microsoft.Extensions.Logging.LogLevel.Debug);

					// Reads the native error without throwing, so a rejected license yields false
					// rather than an exception.
					var errorMsgLicense = FbsException.CheckErrors(licenseHandle);
					ApplicationLogs.AddLog("FR Licensing", "Error Creating or Adding License: " + errorMsgLicense, Microsoft.Extensions.Logging.LogLevel.Debug);

					return false;
				}
				ApplicationLogs.AddLog("FR Licensing", "Add License Succeeded", Microsoft.Extensions.Logging.LogLevel.Debug);
				return true;
			}
			finally
			{
				if (!FbsCommonManaged.DestroyLicense(ref licenseHandle))
				{
					ApplicationLogs.AddLog("FR Licensing", "Error Creating or Adding License", Microsoft.Extensions.Logging.LogLevel.Debug);
					var errorMsg = FbsException.CheckErrors(licenseHandle);
					ApplicationLogs.AddLog("FR Licensing", "Error Creating or Adding License: " + errorMsg, Microsoft.Extensions.Logging.LogLevel.Debug);
				}
			}
		}

		/// <summary>
		/// With shell execute, the runas verb asks Windows for elevation. The method waits for the
		/// helper to exit and counts exit code 0 as success. Any exception, such as a declined
		/// elevation prompt, gives false.
		/// </summary>
		public static bool InitLicenseWithUAC()
		{
			try
			{
				// The helper logs to a per-day file under the logs folder of VISG_COMMON_DIR,
				// named AddLicense plus the date in ddMMyyyy form.
				var logPath = Environment.GetEnvironmentVariable("VISG_COMMON_DIR") + "\\logs\\AddLicense" + DateTime.Now.ToString("ddMMyyyy") + ".log";

				var process = new Process();

				process.StartInfo.Verb = "runas";
				process.StartInfo.FileName = "ABIS8_4Elevated.exe";
				// The log path, customer id and key go through QuoteArgument so that spaces or
				// quotes survive as single arguments. The product id is written as a fixed
				// literal.
				process.StartInfo.Arguments = "AddLicense " + QuoteArgument(logPath) + " L1ID_FBS8_FACE_IDENTIFY " + QuoteArgument(SeatCustomerId) + " " + QuoteArgument(SeatLicenseKey);
				process.StartInfo.UseShellExecute = true;
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				process.Start();
				process.WaitForExit();

				return process.ExitCode == 0;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Quotes one argument for the usual Windows command-line parsing. A value with no
		/// whitespace or double quote is returned as is, and null becomes empty. Otherwise the
		/// value is wrapped in quotes, and backslashes change only before a quote or the closing
		/// quote. Examples: a"b becomes "a\"b", and C:\my dir\ becomes "C:\my dir\\".
		/// </summary>
		private static string QuoteArgument(string value)
		{
			if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
			{
				return value ?? "";
			}

			var sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				// A run of n backslashes before a quote becomes 2n+1: 2n keep the backslashes and
				// one escapes the quote. So \" becomes \\\".
				if (c == '"')
				{
					sb.Append('\\', backslashes * 2 + 1);
				}
				else
				{
					sb.Append('\\', backslashes);
				}
				backslashes = 0;
				sb.Append(c);
			}
			// Trailing backslashes are doubled so that the closing quote is not escaped.
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		private static void InitTemplateCreatorFast()
		{
			// FAST
			InitTemplateCreator(out templateCreatorFast, FbsTemplateCreationMode.fbsTemplateCreationModeFastC, faceAlgorithms);

		}

		private static void UninitTemplateCreatorFast()
		{
			FbsTemplateCreationManaged.DestroyTemplateCreator(out templateCreatorFast);
		}

		private static void InitTemplateCreatorAccurate()
		{
			// The Template Creator
			InitTemplateCreator(out templateCreatorAccurate, FbsTemplateCreationMode.fbsTemplateCreationModeAccurateC, faceAlgorithms);
		}


		private static void UninitTemplateCreatorAccurate()
		{
			FbsTemplateCreationManaged.DestroyTemplateCreator(out templateCreatorAccurate);
		}

		/// <summary>
		/// Uses the shared faceAlgorithms array as the algorithm list.
		/// </summary>
		public static void InitTemplateCreator(out IntPtr templateCreator, FbsTemplateCreationMode creationMode)
		{
			InitTemplateCreator(out templateCreator, creationMode, faceAlgorithms);
		}

		/// <summary>
		/// The out handle is assigned before init. When init fails, the caller's variable already
		/// holds the created handle while CheckErrors throws with that handle's error. The
		/// faceAlgorithms parameter hides the static field of the same name.
		/// </summary>
		public static void InitTemplateCreator(out IntPtr templateCreator, FbsTemplateCreationMode creationMode, FbsAlgorithm[] faceAlgorithms)
		{
			templateCreator = FbsTemplateCreationManaged.CreateTemplateCreator();
			if (!FbsTemplateCreationManaged.TemplateCreatorInit(templateCreator, FbsModality.fbsModalityFaceC, creationMode, faceAlgorithms, faceAlgorithms.Length, 1))
			{
				// exception
				FbsException.CheckErrors(templateCreator, true);
			}
		}

		/// <summary>
		/// Each step runs only if the previous one succeeded. Any failure sets the field to
		/// IntPtr.Zero, which StandardImageCreator then returns.
		/// </summary>
		private static void InitStandardImageCreator()
		{
			// The Standard Image Creator
			standardImageCreator = FbsStandardImageCreationManaged.CreateStandardImageCreator();
			if (!FbsStandardImageCreationManaged.StandardImageCreatorInit(standardImageCreator, FbsModality.fbsModalityFaceC, FbsStandardImageCreationMode.fbsStandardImageCreationFaceAnsiC))
			{
				standardImageCreator = IntPtr.Zero;
			}
			else if (!FbsStandardImageCreationManaged.StandardImageCreatorSetParameter(standardImageCreator, FbsStandardImageCreationParameter.fbsStandardImageCreationParameterFullFrontalAspectRatioC, 0.75f))
			{
				standardImageCreator = IntPtr.Zero;
			}
			else if (!FbsStandardImageCreationManaged.StandardImageCreatorSetParameter(standardImageCreator, FbsStandardImageCreationParameter.fbsStandardImageCreationParameterFullFrontalMaxDestWidthToEyeDistRatioC, 4.0f))
			{
				standardImageCreator = IntPtr.Zero;
			}
		}

		private static void UninitStandardImageCreator()
		{
			FbsStandardImageCreationManaged.DestroyStandardImageCreator(out standardImageCreator);
		}

		private static void InitVerifier()
		{
		}

		private static void UninitVerifier()
		{
		}
	}
}
