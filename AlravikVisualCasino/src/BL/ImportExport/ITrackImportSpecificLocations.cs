/*
 * Copies each distinct source (Location, SubLocation) pair into the destination as an active
 * SpecificLocation under the GeneralLocation of the same name. It skips pairs whose specific
 * location already exists under that parent. Pairs are read into memory over one source
 * connection, which is closed before one destination connection is used for the parent lookups,
 * existence checks and inserts. The parents have to exist already; the '4. General Locations'
 * import creates them from the same Blotter locations. The list items themselves carry the names
 * read from the source and become the saved records.
 */
using GalnoBex.Data;
using GalnoBex.Threading;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL.ImportExport
{
	public class ITrackImportSpecificLocations : IImport
	{
		public override string ToString()
		{
			return "5. Specific Locations";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the sub locations from iTrack
			reporter.StartStep("Loading ITrack Sub Locations...");

			// DISTINCT applies to the pair, so a SubLocation under two Locations yields two
			// entries. ORDER BY only sets the order in which they are saved.
			string selectString = @"
SELECT DISTINCT Location, SubLocation
FROM Blotter
WHERE SubLocation IS NOT NULL
ORDER BY SubLocation
"
			;

			if (reporter.CancelRequested || reporter.IsCancelled) return;

			List<SpecificLocation> allStrings = new List<SpecificLocation>();

			DbConnection conn = sourceFactory.CreateConnection();
			try
			{
				using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, null, selectString, new Dictionary<string, object>()))
				{
					while (reader.Read())
					{
						string locationName = ReaderUtils.ReadString(reader, "Location");
						string subLocationName = ReaderUtils.ReadString(reader, "SubLocation");
						// The query removes NULL SubLocation, but not NULL Location or empty
						// strings, so those pairs are dropped here.
						if (!string.IsNullOrEmpty(locationName) && !string.IsNullOrEmpty(subLocationName))
						{
							SpecificLocation tmp = new SpecificLocation();
							// Until saved, these objects carry only the two names; the parent GUID
							// is filled in during the save loop.
							tmp.GeneralLocationName = locationName;
							tmp.SpecificLocationName = subLocationName;
							allStrings.Add(tmp);
						}
					}
				}
			}
			finally
			{
				sourceFactory.DisposeConnection(conn);
			}

			reporter.EndStep("ITrack Sub Locations Loaded...");

			if (reporter.CancelRequested || reporter.IsCancelled) return;
			reporter.StartStep("Saving " + allStrings.Count.ToString() + " Specific Locations");
			reporter.EndStep("Saving " + allStrings.Count.ToString() + " Specific Locations");

			conn = destFactory.CreateConnection();
			try
			{
				int counter = 1;
				// For example, 60 pairs give a total of 62.
				reporter.StepTotal = allStrings.Count + reporter.StepTotal;
				foreach (SpecificLocation subjectSpec in allStrings)
				{
					reporter.StartStep("Saving Specific Location " + subjectSpec.SpecificLocationName + " (" + counter.ToString() + " of " + allStrings.Count.ToString() + ")");

					// This resolves the parent by the Location name read from the source and
					// relies on that general location already being in the destination. There is
					// no catch in this loop, so an exception stops the import.
					GeneralLocation parentLocation = GeneralLocation.GetLocationByName(conn, null, subjectSpec.GeneralLocationName);
					// The lookup is scoped to the parent's GUID, so the same specific name under
					// two general locations is treated as two separate records.
					SpecificLocation dt = SpecificLocation.GetLocationByName(conn, null, parentLocation.GeneralLocationGUID, subjectSpec.SpecificLocationName);
					if (dt == null)
					{
						// The loaded object itself is completed with the parent GUID and saved,
						// instead of copying its names into a new instance.
						subjectSpec.IsActive = true;
						subjectSpec.GeneralLocationGUID = parentLocation.GeneralLocationGUID;
						subjectSpec.InDatabase = false;
						subjectSpec.SetModifiedFlag();
						subjectSpec.Save(conn);
					}

					reporter.EndStep("Saved Specific Location " + subjectSpec.SpecificLocationName + " (" + counter.ToString() + " of " + allStrings.Count.ToString() + ")");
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
