/*
 * Copies each distinct, non-empty Location value found in the source Blotter table into the
 * destination as an active GeneralLocation, unless a location with that name already exists. All
 * names are read into memory over one source connection, which is then closed. One destination
 * connection is used for the name lookups and inserts, with a progress step per name and cancel
 * checks between phases. Because lookups happen before inserts, running the import again adds only
 * new names.
 */
using GalnoBex.Data;
using GalnoBex.Threading;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL.ImportExport
{
	public class ITrackImportGeneralLocations : IImport
	{
		public override string ToString()
		{
			return "4. General Locations";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the locations from iTrack
			reporter.StartStep("Loading ITrack Locations...");

			// The query has no WHERE clause, so locations from every Blotter action are included.
			// That covers every Location the Specific Locations import later resolves by name.
			string selectString = @"
SELECT 
DISTINCT Location
FROM Blotter 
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
						string value = ReaderUtils.ReadString(reader, "Location");
						// Null and empty locations are skipped, so they never become destination
						// rows.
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

			reporter.EndStep("ITrack Locations Loaded...");

			if (reporter.CancelRequested || reporter.IsCancelled) return;
			reporter.StartStep("Saving " + allStrings.Count.ToString() + " General Locations");
			reporter.EndStep("Saving " + allStrings.Count.ToString() + " General Locations");

			conn = destFactory.CreateConnection();
			try
			{
				int counter = 1;
				// For example, 25 locations raise the total from 2 to 27.
				reporter.StepTotal = allStrings.Count + reporter.StepTotal;
				foreach (string subjectName in allStrings)
				{
					reporter.StartStep("Saving General Location " + subjectName + " (" + counter.ToString() + " of " + allStrings.Count.ToString() + ")");

					// If a lookup or save throws, the loop has no catch, so the import stops and
					// finally closes the connection.
					GeneralLocation dt = GeneralLocation.GetLocationByName(conn, null, subjectName);
					if (dt == null)
					{
						dt = new GeneralLocation();
						dt.IsActive = true;
						dt.GeneralLocationName = subjectName;
						dt.InDatabase = false;
						dt.SetModifiedFlag();
						dt.Save(conn);
					}

					reporter.EndStep("Saved General Location " + subjectName + " (" + counter.ToString() + " of " + allStrings.Count.ToString() + ")");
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
