/*
 * Models the link between a daily log and a camera, for a generic loader and saver that works
 * through the ILoader, ISaver, ISelectQuery and deleter interfaces. Column values sit in Track<T>
 * holders filled from a reader by SetProperties. SelectQuery joins the Cameras table so each link
 * also carries the camera's name. A link is only ever inserted or deleted, since UpdateQuery does
 * nothing. The save and delete hooks write audit entries against the daily log. Static helpers
 * load the links of one log, search lists by camera GUID and draw random cameras.
 */
using System;
using System.Collections.Generic;
using GalnoBex.Data;
using System.Data.Common;
using GalnoBex.RandomHelper;
namespace Alravik.VisualCasino.BL
{
	public class DailyLogCamera : ILoader, ISelectQuery, ISaver, IDeleterCustom, IDeleterEvents, ISaverEvents
	{
		/// <summary>
		/// Copy of IsNew taken in BeforeSave and read in AfterSave to decide whether an insert is
		/// logged.
		/// </summary>
		bool wasNew = false;
		public static string TableName = "DailyLogCameras";

		/// <summary>
		/// Each Track is given the column name that InitValue reads from the reader.
		/// </summary>
		private Track<Guid> DailyLogGuidTrack = new Track<Guid>("DailyLogGuid", false, Guid.Empty, Guid.Empty);
		private Track<Guid> CameraGuidTrack = new Track<Guid>("CameraGuid", false, Guid.Empty, Guid.Empty);
		private Track<String> CameraNameTrack = new Track<String>("CameraName", false, "", "");
		List<ITrack> trackers = new List<ITrack>();
		public DailyLogCamera()
		{
			trackers.Add(DailyLogGuidTrack);
			trackers.Add(CameraGuidTrack);
		}

		public Guid DailyLogGuid 
		{ 
			get 
			{ 
				return DailyLogGuidTrack.Value; 
			} 
			set 
			{ 
				DailyLogGuidTrack.Value = value; 
			} 
		}

		public Guid CameraGuid
		{
			get
			{
				return CameraGuidTrack.Value;
			}
			set
			{
				CameraGuidTrack.Value = value;
			}
		}

		public string CameraName
		{
			get
			{
				return CameraNameTrack.Value;
			}
			set
			{
				CameraNameTrack.Value = value;
			}
		}

		#region ILoader Members
		public bool IsNew { get; set; }
		public bool MarkForDelete { get; set; }

		/// <summary>
		/// Parameters are added only for a new link. InsertQuery is the one statement that needs
		/// them, and the UpdateQuery used for existing links takes none.
		/// </summary>
		public void SetParameters(DbCommand command)
		{						
			if (IsNew)
			{
				ConnectionUtils.AddParameter(command, "DailyLogGuid", this.DailyLogGuid);
				ConnectionUtils.AddParameter(command, "CameraGuid", this.CameraGuid);
			}					
		}

		#endregion

		#region ISaver Members

		public string InsertQuery
		{
			get
			{
				// Only the two keys are stored; CameraName is not a column here and comes from the
				// Cameras join when reading.
				return @"INSERT INTO [dbo].[DailyLogCameras]
           ([DailyLogGUID]
           ,[CameraGUID]
           )
     VALUES
           (@DailyLogGUID
           ,@CameraGUID
           )";
			}
		}

		public string UpdateQuery
		{
			get
			{
				// Selecting a constant makes saving an existing link change nothing.
				return @"SELECT 'Do not need to update camera'";
			}
		}

		/// <summary>
		/// Reads DailyLogGuid, CameraGuid and CameraName, the three columns that SelectQuery
		/// returns.
		/// </summary>
		public void SetProperties(DbDataReader reader)
		{
			DailyLogGuidTrack.InitValue(reader);
			CameraGuidTrack.InitValue(reader);
			CameraNameTrack.InitValue(reader);
		}

		#endregion

		#region ISelectQuery Members

		public string SelectQuery
		{
			get
			{
				// With an inner join, a link whose CameraGUID has no row in Cameras is not
				// returned. Callers append their own WHERE.
				return @"SELECT [DailyLogGUID]
      ,[dbo].[Cameras].[CameraGuid] 
      ,[dbo].[Cameras].[CameraName]      
  FROM [dbo].[DailyLogCameras]
  INNER JOIN [dbo].[Cameras]
  ON [dbo].[Cameras].[CameraGUID] = [dbo].[DailyLogCameras].[CameraGUID]
";
			}
		}

		public string GetDeleteQuery()
		{
			return @"DELETE [dbo].[DailyLogCameras] 
WHERE DailyLogGuid =  @DailyLogGuid
AND CameraGuid = @CameraGuid
";
		}

		/// <summary>
		/// Both keys are needed because together they identify one link row.
		/// </summary>
		public void SetDeleteParameters(DbCommand command)
		{
			ConnectionUtils.AddParameter(command, "DailyLogGuid", this.DailyLogGuid);
			ConnectionUtils.AddParameter(command, "CameraGuid", this.CameraGuid);

		}

		public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
		{
			reason = "";

			return true;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Passes the daily log key through a parameter dictionary to the GetList extension, which
		/// runs SelectQuery followed by this WHERE.
		/// </summary>
		public static List<DailyLogCamera> FetchDailyLogCameras(DbConnection con, DbTransaction tx, Guid dailyLogGuid)
		{
			Dictionary<string, object> paramDictionary = new Dictionary<string,object>();
			paramDictionary.Add("DailyLogGuid", dailyLogGuid);
			return con.GetList<DailyLogCamera>(tx, "WHERE [dbo].[DailyLogCameras].[DailyLogGuid] = @DailyLogGuid", paramDictionary);
		}

		/// <summary>
		/// Skips items that are not Camera and returns true on the first GUID match; an empty list
		/// gives false.
		/// </summary>
		public static bool Find(List<IValue> newCameras, DailyLogCamera dailyLogCamera)
		{
			foreach (IValue cam in newCameras)
			{
				if (cam is Camera)
				{
					if (((Camera)cam).CameraGUID.Equals(dailyLogCamera.CameraGuid))
					{
						return true;
					}
				}
			}

			return false;
		}

		public static bool Find(List<DailyLogCamera> cameras, Camera cameraToFind)
		{
			foreach (DailyLogCamera dlCamera in cameras)
			{
				if (dlCamera.CameraGuid.Equals(cameraToFind.CameraGUID))
				{
					return true;
				}
			}

			return false;
		}
		#endregion

		#region IDeleterEvents Members

		public void BeforeDelete(DbConnection connection, DbTransaction trans)
		{
			
		}

		/// <summary>
		/// The audit entry records the camera name as the old value and an empty new value, under
		/// the owning daily log's key.
		/// </summary>
		public void AfterDelete(DbConnection connection, DbTransaction trans)
		{
			AuditLogEntry.ManualLogEntry(connection,
						trans,
						this.DailyLogGuid,
						AuditLogChangeType.Delete,
						"DailyLogCameras",
                        "Camera",
						CameraName,
						"",
						CameraGuid,
						CameraName);
		}

		#endregion

		#region ISaverEvents Members

		public void BeforeSave(DbConnection connection, DbTransaction trans)
		{
			wasNew = this.IsNew;
		}

		/// <summary>
		/// Only links that were new when BeforeSave ran are logged as inserts.
		/// </summary>
		public void AfterSave(DbConnection connection, DbTransaction trans)
		{
			if (wasNew)
			{
				AuditLogEntry.ManualLogEntry(connection,
						trans,
						this.DailyLogGuid,
						AuditLogChangeType.Insert,
						DailyLogCamera.TableName,
						"Camera",
						"",
                        CameraName,
						CameraGuid,
						CameraName);
			}
		}

		#endregion

		/// <summary>
		/// Removes the chosen camera from the caller's list, so repeated calls on the same list
		/// never return the same camera twice. Returns null once the list is empty. With 3 cameras
		/// the bounds passed are 0 and 2. The returned link has an empty DailyLogGuid, which the
		/// caller sets.
		/// </summary>
		internal static DailyLogCamera GetRandomCamera(List<Camera> cameras)
		{
			if (cameras.Count > 0)
			{
				int camIndex = RandomExtension.GetRandomInt(0, cameras.Count - 1);
				var cam = cameras[camIndex];
				cameras.RemoveAt(camIndex);
				return new DailyLogCamera { CameraGuid = cam.CameraGUID, CameraName = cam.CameraName};
			}

			return null;
		}
	}
}
