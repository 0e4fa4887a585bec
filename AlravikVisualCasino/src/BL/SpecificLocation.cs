/*
 * Represents a named specific location under one general location, with an active flag, stored as
 * a DbObject in table SpecificLocations and keyed by SpecificLocationGUID. Lists are built with
 * inline SQL: FetchSpecificLocationList filters by general location and optionally by active
 * state, keeps one forced GUID from that general location, and sorts the result with
 * NumericObjectComparer. InitSpecificLocationComboBox binds that list, optionally behind a blank
 * entry, and sets up auto-complete. Name lookup and the duplicate check are scoped by general
 * location. GenerateNew's numbering query scans all rows. GetRandomGuid picks an active location
 * at random on a connection of its own.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Forms;
using GalnoBex.Controls;
using GalnoBex.Data;

using Renronia;
using Renronia.Data;


namespace Alravik.VisualCasino.BL
{
	public class SpecificLocation : DbObject
	{

		public const int FLEN_SpecificLocationName = 50;

		public SpecificLocation()
		{
			TableName = "SpecificLocations";
			RecordIDFieldName = "SpecificLocationGUID";
		}

		private Guid generalLocationGUID;
		private string specificLocationName;
		private bool isActive;

		// This field should only be used when populating a DataGrid
		private string generalLocationName;

		#region Properties

		public Guid SpecificLocationGUID
		{
			get { return RecordID; }
			set { RecordID = value; }
		}

		public Guid GeneralLocationGUID
		{
			get { return generalLocationGUID; }
			set { generalLocationGUID = value; }
		}

		public string SpecificLocationName
		{
			get { return specificLocationName; }
			set { specificLocationName = value; }
		}

		/// <summary>
		/// Not read by SetPropertiesWithReader, reset by Clear or added by AddFieldValues, so it
		/// holds only what a caller assigns.
		/// </summary>
		public string GeneralLocationName
		{
			get { return generalLocationName; }
			set { generalLocationName = value; }
		}

		public bool IsActive
		{
			get { return isActive; }
			set { isActive = value; }
		}


		#endregion // Properties

		#region SetProperties/Clear/CanDelete

		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			GeneralLocationGUID = SQLUtils.ReadGuid(reader, "GeneralLocationGUID");
			SpecificLocationName = SQLUtils.ReadString(reader, "SpecificLocationName");
			IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");

		}

		public override void Clear()
		{
			base.Clear();
			GeneralLocationGUID = Guid.Empty;
			SpecificLocationName = "";
			IsActive = true;
		}

		/// <summary>
		/// Passes this object's RecordID to the static overload, keeping the caller's transaction.
		/// </summary>
		public override bool CanDelete(DbConnection connection, DbTransaction trans, out string noDeleteReason)
		{
			return CanDelete(connection, trans, RecordID, out noDeleteReason);
		}

		#endregion // SetProperties/Clear/CanDelete


		#region Misc methods

		public override string ToString()
		{
			return specificLocationName;
		}
		
		#endregion // Misc methods


		#region Select From

		/// <summary>
		/// maxResults defaults to null, so GetPropertiesSelectFrom() gives the query with no TOP
		/// clause.
		/// </summary>
		public static string GetPropertiesSelectFrom(int? maxResults = null)
		{
			return GetPropertiesSelect(maxResults) + "\n" +
				GetPropertiesFrom();
		}

		public static string GetPropertiesSelect(int? maxResults)
		{
			string ret = "SELECT";
			if (maxResults.HasValue)
			{
				ret = "SELECT TOP " + maxResults.Value.ToString();
			}
			ret += " SpecificLocations.*\n";
			return ret;
		}

		public static string GetPropertiesFrom()
		{
			string ret =
				"FROM SpecificLocations\n";
			return ret;
		}

		/// <summary>
		/// Returns rows of one general location and sorts them in memory after the reader is
		/// closed. The list order is whatever NumericObjectComparer gives, not the database order.
		/// </summary>
		public static List<SpecificLocation> FetchSpecificLocationList(
			DbConnection connection, DbTransaction tx, Guid generalLocationGUID, bool activeOnly, 
			Guid forceIncludeSpecificLocationGUID)
		{
			var ret = new List<SpecificLocation>();
			DbCommand cmd = connection.CreateCommand();
			cmd.Transaction = tx;
			cmd.CommandText =
				"SELECT * FROM SpecificLocations WHERE (SpecificLocations.GeneralLocationGuid = @GeneralLocationGuid";

			// The active filter sits inside the first parenthesis only. With activeOnly set, an
			// inactive forced location still appears, but only if it belongs to the same general
			// location; Guid.Empty as the forced GUID adds a row only if one has that key.
			if (activeOnly)
				cmd.CommandText += "\r\nAND SpecificLocations.IsActive = 1";

			cmd.CommandText +=
				")\r\n" +
				"OR (SpecificLocations.GeneralLocationGuid = @GeneralLocationGuid AND SpecificLocations.SpecificLocationGuid = @SpecificLocationGuid)";

			// One GeneralLocationGuid parameter serves both branches of the OR.
			ConnectionUtils.AddParameter(cmd, "GeneralLocationGuid", generalLocationGUID);
			ConnectionUtils.AddParameter(cmd, "SpecificLocationGuid", forceIncludeSpecificLocationGUID);
			try
			{
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var row = new SpecificLocation();
						row.SetPropertiesWithReader(reader);
						ret.Add(row);
					}
				}
			}
			finally
			{
				cmd.Dispose();
			}
			ret.Sort(new GalnoBex.Utils.NumericObjectComparer<SpecificLocation>());
			return ret;
		}

		public static void InitSpecificLocationComboBox(DbConnection connection, ComboBox cb, Guid generalLocationGUID, bool ActiveOnly,
			Guid forceIncludeSpecificLocationGUID, bool includeBlank)
		{
			cb.DisplayMember = "SpecificLocationName";
			cb.ValueMember = "SpecificLocationGUID";

			List<SpecificLocation> list = FetchSpecificLocationList(connection, null, generalLocationGUID, ActiveOnly, 
				forceIncludeSpecificLocationGUID);
			// The blank entry is an unsaved SpecificLocation inserted after sorting, so it stays
			// first.
			if (includeBlank)
			{
				SpecificLocation obj = new SpecificLocation();
				list.Insert(0, obj);
			}
			cb.DataSource = list;
			ComboBoxAutoComplete.InitAutoComplete(cb, false);
		}

		#endregion

		#region public static methods

		/// <summary>
		/// Matches name and general location exactly. The name is not trimmed here, as it is in
		/// IsDuplicate. Returns the first row read, or null when none matches.
		/// </summary>
		public static SpecificLocation GetLocationByName(DbConnection connection, DbTransaction trans, Guid generalLocationGuid, string name)
		{
			var args = new Dictionary<string, object>();
			args.Add("generalLocationGuid", generalLocationGuid);
			args.Add("locationName", name);
			using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(
				connection, trans, 
				GetPropertiesSelectFrom(null) +
				" WHERE GeneralLocationGuid = @generalLocationGuid AND SpecificLocationName = @locationName", 
				args))
			{
				if (reader.Read())
				{
					SpecificLocation ret = new SpecificLocation();
					ret.SetPropertiesWithReader(reader);
					return ret;
				}
				return null;
			}
		}

		/// <summary>
		/// Runs CanDeleteSpecificLocation inside trans and reads one row; a result with no rows
		/// raises an exception.
		/// </summary>
		public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid SpecificLocationGuid, out string noDeleteReason)
		{
			using (DbDataReader reader = ADOHelper.ExecuteReader(connection, trans,
				"EXECUTE dbo.CanDeleteSpecificLocation @SpecificLocationGUID = " +
				SpecificLocationGuid.GuidToQuotedStr()))
			{
				if (reader.Read())
				{
					noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
					return SQLUtils.ReadLogicalInt(reader, "CanDelete");
				}
				else
					throw new Exception("No rows returned from CanDeleteSpecificLocation stored procedure");
			}
		}

		/// <summary>
		/// True when another location under the same general location has the trimmed name. The row
		/// with specificLocationGuid is left out so a record is not its own duplicate. The same
		/// name under a different general location is allowed.
		/// </summary>
		public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid generalLocationGuid, Guid specificLocationGuid)
		{
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText =
					SpecificLocation.GetPropertiesSelectFrom(null) +
					"\r\nWHERE SpecificLocations.SpecificLocationName = @SpecificLocationName" +
					"\r\nAND SpecificLocations.GeneralLocationGUID = " + generalLocationGuid.ToQuotedString() +
					"\r\nAND SpecificLocations.SpecificLocationGUID <> " + specificLocationGuid.ToQuotedString();
				ConnectionUtils.AddParameter(command, "SpecificLocationName", name.Trim());
				using (DbDataReader reader = command.ExecuteReader())
				{
					return reader.Read();
				}
			}
		}

		/// <summary>
		/// The numbering query below has no general-location filter, so the number is one past the
		/// highest across all general locations. The new row is then saved under
		/// generalLocationGuid.
		/// </summary>
		public static SpecificLocation GenerateNew(DbConnection connection, DbTransaction trans, Guid generalLocationGuid)
		{
			string baseName = "New Specific Location";
			int startPos = baseName.Length + 1;
			int typeNumber = 1;

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				// Length-first ordering puts "New Specific Location 10" ahead of "New Specific
				// Location 9". The read starts at the space after the base name, which Trim
				// removes.
				command.CommandText =
					"SELECT Top 1 SUBSTRING(SpecificLocationName, " + startPos.ToString() + ", 10) AS SpecificNumber\r\nFROM SpecificLocations\r\n" +
					"WHERE SpecificLocationName LIKE " + (baseName + "%").ToQuotedString() + "\r\n" +
					"ORDER BY LEN(SpecificLocationName) DESC, \r\n" +
					"SUBSTRING(SpecificLocationName, " + startPos.ToString() + ", 10) DESC";
				using (DbDataReader reader = command.ExecuteReader())
				{
					// No matching row leaves typeNumber at 1; a numeric tail such as "12" gives
					// 13.
					if (reader.Read())
					{
						string correctPart = SQLUtils.ReadString(reader, "SpecificNumber").Trim();

						if(!int.TryParse(correctPart, out typeNumber))
						{
							//Use next power of 10 if part after "New Specific Location " is entirely not numeric
							string typeStr = "1";
							// One zero per character, at most nine so the value fits in an int.
							// "New Specific Locations" leaves "s" and gives 10; a tail of "abc" gives 1000.
							for (int i = 0; i < correctPart.Length && i < 9; i++)
							{
								typeStr += "0";
							}
							typeNumber = int.Parse(typeStr);
						}
						else
						{
							typeNumber++;
						}
					}
				}
			}

			// The initializer sets the private fields directly, which has the same effect as the
			// properties because they only assign. The object is saved with the caller's
			// transaction before it is returned.
			SpecificLocation ret = new SpecificLocation()
			{
				specificLocationName = baseName + " " + typeNumber.ToString(),
				generalLocationGUID = generalLocationGuid,
				IsActive = true
			};

			ret.Save(connection, trans, true);
			return ret;
		}

		#endregion

		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("GeneralLocationGUID", GeneralLocationGUID);
			values.AddFieldValue("SpecificLocationName", SpecificLocationName, FLEN_SpecificLocationName);
			values.AddFieldValue("IsActive", IsActive);
		}

		#region GetRandomGuid

		/// <summary>
		/// Returns the GUID of an active location under generalLocationGuid. Each key is compared
		/// against NEWID() and the results are ordered by NEWID(). With foward set, keys above the
		/// random value pass (newID() &lt; key); otherwise keys below pass. The connection comes
		/// from factory and is disposed in finally, and Guid.Empty means no row qualified.
		/// </summary>
		private static Guid GetRandomGuid(IDbConnectionFactory factory, string name, bool foward, Guid generalLocationGuid)
		{
			string correspondingSign = ">";
			if (foward)
				correspondingSign = "<";
			string sql = @"SELECT SpecificLocationGuid
            FROM SpecificLocations
WHERE newID() " + correspondingSign + @" SpecificLocationGuid
            AND SpecificLocations.IsActive <> 0
            AND SpecificLocations.GeneralLocationGuid = @GeneralLocationGuid
ORDER BY newID()
";
			DbConnection connection = factory.CreateConnection();
			try
			{
				var args = new Dictionary<string, object>();
				args.Add("GeneralLocationGuid", generalLocationGuid);
				using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, null, sql, args))
				{
					if (reader.Read())
						return ReaderUtils.ReadGuid(reader, "SpecificLocationGuid");

					return Guid.Empty;
				}
			}
			finally
			{
				factory.DisposeConnection(connection);
			}
		}

		/// <summary>
		/// Tries keys above a random value first and falls back to keys below. Guid.Empty is
		/// returned when both passes find nothing, as when no active location exists under
		/// generalLocationGuid.
		/// </summary>
		internal static Guid GetRandomGuid(IDbConnectionFactory factory, Guid generalLocationGuid)
		{
			string name = GalnoBex.RandomHelper.RandomExtension.GetRandomText("");
			Guid retGuid = GetRandomGuid(factory, name, true, generalLocationGuid);
			if (retGuid == Guid.Empty)
				retGuid = GetRandomGuid(factory, name, false, generalLocationGuid);
			return retGuid;
		}

		#endregion GetRandomGuid

	}

}
