/*
 * Maps rows of the Cameras table to Camera objects and provides static queries that load, list,
 * check and create cameras. Every query that returns camera rows fills objects through
 * SetPropertiesWithReader, and AddFieldValues supplies the values for saving through the base
 * class. Single-row lookups build their SQL from GetPropertiesSelectFrom, which joins the SELECT
 * and FROM pieces. IsDuplicate and CanDelete only return a result, so a caller has to consult them
 * before saving or deleting. GenerateNew reads the existing "New Camera" names to choose the next
 * number and then saves the new camera on the same connection and transaction.
 */
using System;
using System.Data.Common;
using System.Windows.Forms;
using System.Collections.Generic;
using Renronia;
using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
	public class Camera: DbObject, IValue
	{
		/// <summary>
		/// Maximum length passed with CameraName when its field value is added for saving in
		/// AddFieldValues.
		/// </summary>
		public const int 
			FLEN_CameraName			= 50;

		private string cameraName;
		private bool isActive;

		/// <summary>
		/// Binds every Camera to the Cameras table keyed by CameraGUID, including the blank
		/// placeholder that InitCameraComboBox adds.
		/// </summary>
		public Camera()
		{
			TableName = "Cameras";
			RecordIDFieldName = "CameraGUID";
		}

		/// <summary>
		/// Alias for the base RecordID, so setting it changes which row Refresh and the instance
		/// CanDelete act on; InitCameraComboBox also uses it as the combo box value member.
		/// </summary>
		public Guid CameraGUID
		{
			get { return RecordID; }
			set { RecordID = value; }
		}

		public string CameraName
		{
			get { return cameraName; }
			set { cameraName = value; }
		}

		/// <summary>
		/// Returns the name alone, so any control that shows a Camera by its default text shows the
		/// camera name.
		/// </summary>
		public override string ToString()
		{
			return cameraName;
		}

		public bool IsActive
		{
			get{return isActive;}
			set{isActive = value;}
		}

		#region  Base Overrides
		//---------------------------------------------------------------------------------------
		//
		// SetPropertiesWithReader
		//
		//---------------------------------------------------------------------------------------
		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			// Base columns are read first. The reader must also contain CameraName and IsActive,
			// which the Cameras.* and SELECT * queries in this class supply.
			base.SetPropertiesWithReader(reader);

			CameraName = SQLUtils.ReadString(reader, "CameraName");
			// IsActive is read as a logical int and turned into a bool.
			IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
		}
		
		//---------------------------------------------------------------------------------------
		//
		// Clear
		//
		//---------------------------------------------------------------------------------------
		public override void Clear()
		{
			base.Clear();

			CameraName = "";
			// A cleared camera defaults to active, as GenerateNew and CreateNewFromName also set.
			IsActive = true;
		}
		
		//---------------------------------------------------------------------------------------
		//
		// CanDelete
		//
		//---------------------------------------------------------------------------------------
		public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
		{
			// Delegates to the static overload, passing this object's own RecordID.
			return CanDelete(connection, transaction, this.RecordID, out noDeleteReason);
		}
		
		//---------------------------------------------------------------------------------------
		//
		// GetPropertiesSelectFrom
		//
		//---------------------------------------------------------------------------------------
		public static string GetPropertiesSelectFrom(int? maxResults = null)
		{
			// Example: GetPropertiesSelectFrom(5) gives "SELECT TOP 5 Cameras.*\n\nFROM
			// Cameras\n", and with null the " TOP 5" part is left out; callers append their own
			// WHERE clause.
			return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
		}
		
		//---------------------------------------------------------------------------------------
		//
		// GetPropertiesSelect
		//
		//---------------------------------------------------------------------------------------
		public static string GetPropertiesSelect(int? maxResults)
		{
			string result;

			// Only null leaves out the TOP clause; a value of 0 gives SELECT TOP 0, which returns
			// no rows.
			if(maxResults != null)
				result = "SELECT TOP " + maxResults.Value;
			else
				result = "SELECT";
			
			result += " Cameras.*\n";

			return result;
		}

		//---------------------------------------------------------------------------------------
		//
		// GetPropertiesFrom
		//
		//---------------------------------------------------------------------------------------
		public static string GetPropertiesFrom()
		{
			string result;

			result = "FROM Cameras\n";

			return result;
		}
		
		//---------------------------------------------------------------------------------------
		//
		// Refresh
		//
		//---------------------------------------------------------------------------------------
		public bool Refresh(DbConnection connection, DbTransaction trans) 
		{
			// Reloads this object from the row whose key equals RecordID and returns true. When no
			// row matches it returns false and leaves the current field values untouched.
			using(var cmd = connection.CreateCommand())
			{
				cmd.CommandText = GetPropertiesSelectFrom(null) + 
@"
WHERE Cameras.CameraGuid = @CameraGuid";
				// Attaching trans lets the read see rows written earlier in the same transaction.
				cmd.Transaction = trans;

				ConnectionUtils.AddParameter(cmd, "CameraGuid", this.RecordID);
				using(DbDataReader reader = cmd.ExecuteReader()) 
				{
					if(reader.Read() == true) 
					{
						SetPropertiesWithReader(reader);
						return true;
					}
					else
					{
						return false;
					}
				}
			}
		}

		//-------------------------------------------------------------------------------
		//
		// Refresh - proper database field name for this is CameraName. 
		//
		//-------------------------------------------------------------------------------
		public bool Refresh(DbConnection connection, DbTransaction trans, string name) 
		{
			// Loads the camera whose CameraName exactly equals name, with no trimming. If several
			// rows share the name, only the first row returned is loaded. When none matches it
			// returns false and leaves the fields unchanged.
			using(var cmd = connection.CreateCommand())
			{
				cmd.CommandText = GetPropertiesSelectFrom(null) + 
					@"
WHERE Cameras.CameraName = @CameraName";
				cmd.Transaction = trans;

				ConnectionUtils.AddParameter(cmd, "CameraName", name);
				using(DbDataReader reader = cmd.ExecuteReader()) 
				{
					if(reader.Read() == true) 
					{
						SetPropertiesWithReader(reader);
						return true;
					}
					else
					{
						return false;
					}
				}
			}
		}

		/// <summary>
		/// With activeOnly false, every camera is returned. With true, the result is the active
		/// cameras plus the one whose key is forceIncludeCameraGUID, so an inactive camera that is
		/// already selected still appears. Passing Guid.Empty adds nothing extra unless a row has
		/// that key.
		/// </summary>
		public static List<Camera> FetchCameraList(DbConnection connection, DbTransaction tx, bool activeOnly, Guid forceIncludeCameraGUID)
		{
			List<Camera> result = new List<Camera>();

			using(var cmd = connection.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText = "SELECT * FROM Cameras ";

				if(activeOnly == true)
					cmd.CommandText += @"
WHERE Cameras.CameraGUID = @CameraGUID OR Cameras.IsActive = 1";

				ConnectionUtils.AddParameter(cmd, "CameraGUID", forceIncludeCameraGUID);
				using(DbDataReader reader = cmd.ExecuteReader()) 
				{
					while(reader.Read() == true) 
					{
						Camera obj = new Camera();
						obj.SetPropertiesWithReader(reader);
						result.Add(obj);
					}
				}
			}

			// Order comes from this sort, not from the SQL, since the query has no ORDER BY.
			result.Sort(new ValueComparer<Camera>());
			return result;
		}

		/// <summary>
		/// Sets DisplayMember and ValueMember before DataSource, so the binding uses the name as
		/// text and the GUID as value from the start. The list is read without a transaction.
		/// </summary>
		public static void InitCameraComboBox(DbConnection connection, ComboBox cb, bool ActiveOnly, Guid forceIncludeCameraGUID, bool includeBlank)
		{
			cb.DisplayMember = "CameraName";
			cb.ValueMember = "CameraGUID";

			List<Camera> list = Camera.FetchCameraList(connection, null, ActiveOnly, forceIncludeCameraGUID);

			if(includeBlank == true)
			{
				Camera cam = new Camera();
				
				// Inserted after FetchCameraList has sorted, so the blank entry built by the
				// constructor stays at the top.
				list.Insert(0, cam);
			}

			cb.DataSource = list;
		}

		//---------------------------------------------------------------------------------------
		//
		// CanDelete
		//
		//---------------------------------------------------------------------------------------
		public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid cameraGuid, out string noDeleteReason)
		{
			// The query returns a row only when DailyLogCameras references the camera. That row
			// supplies the reason and the method returns false; with no row the camera counts as
			// deletable and the reason is empty. No other table is checked.
			using(DbCommand cmd = connection.CreateCommand()) 
			{
				cmd.Transaction = trans;
				cmd.CommandText =
@"SELECT 
	                    0 as CanDelete
	                    ,'Camera in use by Daily Logs' as NoDeleteReason
                    WHERE
                    EXISTS (
	                    SELECT * 
	                    FROM DailyLogCameras
	                    WHERE DailyLogCameras.CameraGuid = @CameraGuid
                    )";

				ConnectionUtils.AddParameter(cmd, "CameraGuid", cameraGuid);

				using(DbDataReader reader = cmd.ExecuteReader()) 
				{
					if(reader.Read() == true) 
					{
						noDeleteReason = ReaderUtils.ReadString(reader, "NoDeleteReason");
						return false;
					}
				}
			}
			
			noDeleteReason = "";
			return true;
		}

		//---------------------------------------------------------------------------------------
		//
		// IsDuplicate
		//
		//---------------------------------------------------------------------------------------
		public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid cameraGuid)
		{
			// Returns true when a different camera, one whose key is not cameraGuid, already has
			// the trimmed name. Passing the camera's own key stops its own row from counting.
			// Stored names are compared as stored; only the input is trimmed.
			using(DbCommand cmd = connection.CreateCommand()) 
			{
				cmd.Transaction = trans;
				cmd.CommandText = 
GetPropertiesSelectFrom(null) + 
@"
WHERE Cameras.CameraName = @CameraName
AND Cameras.CameraGuid <> @CameraGuid";

				// Trim is called on name directly, so a null name throws a NullReferenceException.
				ConnectionUtils.AddParameter(cmd, "CameraName", name.Trim());
				ConnectionUtils.AddParameter(cmd, "CameraGuid", cameraGuid);

				using(DbDataReader reader = cmd.ExecuteReader()) 
				{
					return reader.Read();
				}
			};
		}
		
		//---------------------------------------------------------------------------------------
		//
		// GenerateNew
		//
		//---------------------------------------------------------------------------------------
		public static Camera GenerateNew(DbConnection connection, DbTransaction trans)
		{
			// Builds "New Camera N" from the longest existing name that starts with "New Camera".
			// Names of equal length are ordered by suffix text, descending. Example: with "New
			// Camera 9" and "New Camera 10", length-first ordering picks "10" over "9", even
			// though "9" sorts higher as text; the result is "New Camera 11". With no match,
			// typeNumber stays 1, giving "New Camera 1".
			string cameraName;
			int typeNumber;
			int qs;
			
			cameraName = "New Camera";
			// qs is 11. In 1-based SQL SUBSTRING this is the position right after the
			// ten-character prefix, so the space is read too, for example " 12", and is trimmed
			// off below.
			qs = cameraName.Length + 1;
			typeNumber = 1;
			
			using(DbCommand cmd = connection.CreateCommand())
			{
				cmd.Transaction = trans;
				cmd.CommandText = 
@"SELECT Top 1 SUBSTRING(CameraName, " + qs + @", 10) AS TypeNumber
FROM Cameras
WHERE CameraName LIKE " + SQLUtils.ToQuotedString(cameraName + "%") + @"
ORDER BY LEN(CameraName) DESC, 
SUBSTRING(CameraName, " + qs + @", 10) DESC";
			
				using(DbDataReader reader = cmd.ExecuteReader()) 
				{
					if(reader.Read() == true) 
					{
						string s;
						
						s = SQLUtils.ReadString(reader, "TypeNumber").Trim();
						
						// A non-numeric suffix becomes 1 followed by one zero per suffix
						// character, which is one digit longer than the suffix, up to the digits
						// an int can hold. "New Camera abc"
						// gives 1000. An empty suffix, from a name of exactly "New Camera", gives
						// 1.
						if (int.TryParse(s, out typeNumber) == false)
						{
							string _qs;
							
							_qs = "1";
							// int.MaxValue has 10 digits, so the longest value built here is
							// "1000000000", which still parses as an int.
							for(int i = 0; i < s.Length && _qs.Length < int.MaxValue.ToString().Length; i++) 
							{
								_qs += "0";
							}

							typeNumber = int.Parse(_qs);
						}
						else
							typeNumber = typeNumber + 1;
					}
				}
			}

			Camera result;

			result = new Camera();
			result.CameraName = cameraName + " " + typeNumber;
			result.IsActive = true;
			// Save receives the same connection and transaction as the numbering query, so the
			// name is stored straight away.
			result.Save(connection, trans, true);
			
			return result;
		}

		#endregion

		#region Data Layer Methods
		//---------------------------------------------------------------------------------------
		//
		// AddFieldValues (Save)
		//
		//---------------------------------------------------------------------------------------
		protected override void AddFieldValues(FieldValuesList values)
		{
			// Base values are added first, then the two camera columns, with CameraName limited by
			// FLEN_CameraName.
			base.AddFieldValues(values);

			values.AddFieldValue("CameraName", CameraName, FLEN_CameraName);
			values.AddFieldValue("IsActive", IsActive);
		}
		#endregion

		#region IValue Members
		/// <summary>
		/// The IValue value mirrors CameraName, so setting Value renames the camera.
		/// </summary>
		public string Value
		{
			get{return CameraName;}
			set{CameraName = value;}
		}
		#endregion

		/// <summary>
		/// Find a camera in the database by name, and return a new camera object with that information (if it exists). If it does not 
		/// exist, create a new camera with that name. 
		/// </summary>
		public static Camera CreateNewFromName(DbConnection connection, DbTransaction trans, string cameraName)
		{
			// The name is matched exactly, without trimming, and only the first matching row is
			// loaded. When nothing matches, the object is flagged as not in the database, marked
			// active and given the name. Its key is left as the constructor set it, and nothing is
			// saved.
			Camera result = new Camera();
			string cmdText = GetPropertiesSelectFrom(null);
			cmdText += " WHERE Cameras.CameraName = @CameraName";
			Dictionary<string, object> pmDict = new Dictionary<string, object>();
			pmDict.Add("CameraName", cameraName);

			using(DbCommand cmd = connection.CreateCommand())
			{
				cmd.Transaction = trans;
				// The parameter dictionary's key "CameraName" matches @CameraName in the command
				// text.
				using(DbDataReader reader = ConnectionUtils.ExecuteReader(cmd, cmdText, pmDict))
				{
					if(reader.Read())
					{
						result.SetPropertiesWithReader(reader);
					}
					else
					{
						result.InDatabase = false;
						result.IsActive = true;
						result.CameraName = cameraName;
					}
				}
			}

			return result;
		}

	}
}
