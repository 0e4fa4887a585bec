/*
 * Copies each distinct, non-empty subject of the source Blotter rows whose action is 'Daily Log
 * Entry' into the destination as an active DailyLogType, unless a type with that name already
 * exists there. Import works in two phases. It first reads every subject into memory over one
 * source connection and closes it. It then opens one destination connection for the lookups and
 * inserts, reporting each step to the ThreadReporter and returning early when cancellation is
 * requested.
 */
using GalnoBex.Data;
using GalnoBex.Threading;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL.ImportExport
{
	public class ITrackImportDailyLogTypes : IImport
	{
		public override string ToString()
		{
			return "3. Daily Log Types";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			// The two StartStep/EndStep pairs before the per-subject loop fit this starting total;
			// the subject count is added once it is known.
			reporter.StepTotal = 2;

			// load all the daily log subjects from iTrack
			reporter.StartStep("Loading ITrack Subjects...");

			string selectString = @"
SELECT 
DISTINCT Subject 
FROM Blotter 
WHERE BlotterAction = 'Daily Log Entry'
"
			;

			if (reporter.CancelRequested || reporter.IsCancelled) return;

			List<string> allStrings = new List<string>();

			DbConnection conn = sourceFactory.CreateConnection();
			try
			{
				using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, null, selectString, new Dictionary<string, object>()))
				{
					while (reader.Read())
					{
						string value = ReaderUtils.ReadString(reader, "Subject");
						// Null and empty subjects are dropped here; DISTINCT in the query has
						// already removed exact duplicates.
						if (!string.IsNullOrEmpty(value))
						{
							allStrings.Add(value);
						}
					}
				}
			}
			finally
			{
				sourceFactory.DisposeConnection(conn);
			}
			
			reporter.EndStep("ITrack Subjects Loaded...");

			if (reporter.CancelRequested || reporter.IsCancelled) return;
			reporter.StartStep("Saving " + allStrings.Count.ToString() + " Daily Log Types");
			reporter.EndStep("Saving " + allStrings.Count.ToString() + " Daily Log Types");

			conn = destFactory.CreateConnection();
			try
			{
				int counter = 1;
				// The per-subject steps are added to the two already counted, so 40 subjects raise
				// the total from 2 to 42.
				reporter.StepTotal = allStrings.Count + reporter.StepTotal;
				foreach (string subjectName in allStrings)
				{
					reporter.StartStep("Saving Daily Log Type " + subjectName + " (" + counter.ToString() + " of " + allStrings.Count.ToString() + ")");

					// Checking by name first means a second run inserts nothing for names already
					// present. There is no try/catch in this loop, so an exception from any lookup
					// or save ends the whole import after finally closes the connection.
					DailyLogType dt = DailyLogType.GetTypeByName(conn, null, subjectName);
					if (dt == null) 
					{
						dt = new DailyLogType();
						dt.IsActive = true;
						dt.DailyLogTypeName = subjectName;
						dt.InDatabase = false;
						dt.SetModifiedFlag();
						dt.Save(conn);
					}

					reporter.EndStep("Saved Daily Log Type " + subjectName + " (" + counter.ToString() + " of " + allStrings.Count.ToString() + ")");
					counter++;
				}
			}
			finally
			{
				destFactory.DisposeConnection(conn);
			}
		}

	}
}
