using System;
using System.Collections.Generic;
using System.Threading;

using GalnoBex;
using GalnoBex.Logging;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Class for periodically deleting old person documents
	/// that are not linked to a person.
	/// </summary>
	public class PersonDocumentCleaner
	{
		/// <summary>
		/// FirstRun is 60000 ms (1 minute) and NextRun is 1800000 ms (30 minutes). They are read
		/// only when StartUploadTimer creates the timer.
		/// </summary>
		private static Timer timer;
		public static bool IsTesting = false;
		public static int FirstRun = 60000;
		public static int NextRun = 1800000;
		static bool requestCancel = false;
		static IDatabaseConnectionFactory factory = null;


		/// <summary>
		/// The lock for the cleanup thread
		/// </summary>
		public static object uploadLock = new object();

		/// <summary>
		/// Starts the cleanup timer.
		/// </summary>
		/// <param name="factory">The database connection factory.</param>
		public static void StartUploadTimer(IDatabaseConnectionFactory factory)
		{
			PersonDocumentCleaner.factory = factory;

			// The first callback comes a minute later, so clearing requestCancel just after this
			// still takes effect before any run.
			timer = new Timer(new TimerCallback(CleanPersonDocumentThread), null, FirstRun, NextRun);
			requestCancel = false;

		}

		private static void CleanPersonDocumentThread(Object stateInfo)
		{
			CleanPersonDocuments();
		}

		private static void DoCancel()
		{
			ApplicationLogs.AddLog("PersonDocumentCleaner", "Cancelled", Microsoft.Extensions.Logging.LogLevel.Debug);
			requestCancel = false;
		}

		/// <summary>
		/// Deletes old person documents that are not linked to a person.
		/// </summary>
		/// <returns>true if the cleanup ran; otherwise false.</returns>
		public static bool CleanPersonDocuments()
		{
			// Serialises timer callbacks with direct calls, so two cleanups never run at once.
			lock (uploadLock)
			{

				ApplicationLogs.AddLog("CleanPersonDocuments", "Start", Microsoft.Extensions.Logging.LogLevel.Debug);

				try
				{
					if (requestCancel == true)
					{
						ApplicationLogs.AddLog("CleanPersonDocuments", "Cancel Requested", Microsoft.Extensions.Logging.LogLevel.Debug);
						return false;
					}

					var conn = factory.CreateConnection();
					try
					{
						// get the keep days
						string sDays = "";
						// Falls back to 7 days when the setting is missing or not an integer.
						int iDays = 7;

						if (SystemConfiguration.ReadValue(conn, "3MScanHistory", out sDays))
						{
							try { iDays = int.Parse(sDays); }
							catch { iDays = 7; }
						}

						// SET ROWCOUNT caps each run at 100 deleted rows, so at the 30-minute
						// interval a backlog drains at no more than 200 rows an hour. GetDate() -
						// @Days subtracts whole days.
						string query = @"
SET ROWCOUNT 100;

DELETE PersonDocuments
FROM PersonDocuments
WHERE PersonGuid IS NULL
AND CreationDate < GetDate() - @Days";

						Dictionary<string, object> parameters = new Dictionary<string, object>();
						parameters.Add("Days", iDays);

						ConnectionUtils.ExecuteNonQuery(conn, null, query, parameters);

						return true;
					}
					finally
					{
						factory.DisposeConnection(conn);
					}
				}
				catch (Exception ex)
				{
					ApplicationLogs.AddLog("PersonDocumentCleaner", ex.Message + "\r\n" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
					return false;
				}
			}
		}


		/// <summary>
		/// Stops the cleanup timer.
		/// </summary>
		public static void StopUploadTimer()
		{
			try
			{
				if (timer != null)
				{
					// Set before stopping the timer, so a callback already queued returns false
					// without deleting.
					requestCancel = true;
					timer.Change(-1, -1);
					timer.Dispose();

				}
			}
			catch (Exception ex)
			{
				ApplicationLogs.AddLog("PersonDocumentCleaner", ex.Message + "\r\n" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
			}
		}


	}




}
