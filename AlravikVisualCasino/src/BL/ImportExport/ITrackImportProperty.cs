/*
 * Copies source SystemProperty rows that are not property groups into the destination as Property
 * records, inserting only GUIDs not already present. The rows are read into memory over one source
 * connection, which is closed before a single destination connection is opened for the existence
 * checks and inserts. Progress is reported per property, and cancellation is checked before each
 * phase.
 */
using GalnoBex.Data;
using GalnoBex.Threading;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL.ImportExport
{
	public class ITrackImportProperty : IImport
	{
		public override string ToString()
		{
			return "1. Properties";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the properties from iTrack
			reporter.StartStep("Loading ITrack Properties...");

			// IsActive and CreationDate are not stored columns. The query yields them as the
			// constant 1 and the server's current time from GetDate(), so SetPropertiesWithReader
			// can fill them like any other column.
			string selectString = @"
SELECT 
PropertyGuid, PropertyName, 1 as IsActive, GetDate() as CreationDate 
FROM SystemProperty
WHERE IsPropertyGroup = 0
"
			;

			if (reporter.CancelRequested || reporter.IsCancelled) return;

			List<Property> allProperties = new List<Property>();

			DbConnection conn = sourceFactory.CreateConnection();
			try
			{
				using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, null, selectString, new Dictionary<string, object>()))
				{
					while (reader.Read())
					{
						Property prop = new Property();
						prop.SetPropertiesWithReader(reader);
						allProperties.Add(prop);
					}
				}
			}
			finally
			{
				sourceFactory.DisposeConnection(conn);
			}
			
			reporter.EndStep("ITrack Properties Loaded...");

			if (reporter.CancelRequested || reporter.IsCancelled) return;
			reporter.StartStep("Saving " + allProperties.Count.ToString() + " Properties");
			reporter.EndStep("Saving " + allProperties.Count.ToString() + " Properties");

			conn = destFactory.CreateConnection();
			try
			{
				int counter = 1;
				// For example, 8 properties give a total of 10.
				reporter.StepTotal = allProperties.Count + reporter.StepTotal;
				foreach (Property prop in allProperties)
				{
					reporter.StartStep("Saving " + prop.PropertyName + " (" + counter.ToString() + " of " + allProperties.Count.ToString() + ")");

					counter++;
					// Fetch loads into a throwaway Property, so prop keeps the source values. The
					// insert runs only when Fetch returns false for this GUID; a property that
					// already exists is left unchanged.
					if (!new Property().Fetch(conn, null, prop.PropertyGuid, Property.GetPropertiesSelectFrom()))
					{
						// prop was built from the source reader, so it is marked as not in the
						// database and modified before Save.
						prop.InDatabase = false;
						prop.SetModifiedFlag();
						prop.Save(conn);
					}

					reporter.EndStep("Saved " + prop.PropertyName + " (" + counter.ToString() + " of " + allProperties.Count.ToString() + ")");
				}
			}
			finally
			{
				destFactory.DisposeConnection(conn);
			}
		}

	}
}
