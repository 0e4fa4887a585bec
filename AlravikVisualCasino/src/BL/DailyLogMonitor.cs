/*
 * Models the link between a daily log and a monitor, for the same generic loader and saver as the
 * camera link. Column values sit in Track<T> holders filled by SetProperties from a query that
 * joins the Monitors table for the name. A link is only ever inserted or deleted, since
 * UpdateQuery does nothing. BeforeSave keeps IsNew so that AfterSave writes an insert audit entry
 * only for new links. AfterDelete writes a delete entry against the owning daily log. Static
 * helpers load the links for one log, search lists by monitor GUID and draw random monitors.
 */
using System;
using System.Collections.Generic;
using GalnoBex.Data;
using System.Data.Common;
using GalnoBex.RandomHelper;
namespace Alravik.VisualCasino.BL
{
	public class DailyLogMonitor : ILoader, ISelectQuery, ISaver, IDeleterCustom, IDeleterEvents, ISaverEvents
	{
		/// <summary>
		/// Set in BeforeSave from IsNew and read in AfterSave.
		/// </summary>
		bool wasNew = false;
		public static string TableName = "DailyLogMonitors";

		/// <summary>
		/// Each Track carries the column name that InitValue reads from the reader.
		/// </summary>
		private Track<Guid> DailyLogGuidTrack = new Track<Guid>("DailyLogGuid", false, Guid.Empty, Guid.Empty);
		private Track<Guid> MonitorGuidTrack = new Track<Guid>("MonitorGuid", false, Guid.Empty, Guid.Empty);
		private Track<String> MonitorNameTrack = new Track<String>("MonitorName", false, "", "");
		List<ITrack> trackers = new List<ITrack>();
		public DailyLogMonitor()
		{
			trackers.Add(DailyLogGuidTrack);
			trackers.Add(MonitorGuidTrack);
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

		public Guid MonitorGuid
		{
			get
			{
				return MonitorGuidTrack.Value;
			}
			set
			{
				MonitorGuidTrack.Value = value;
			}
		}

		public string MonitorName
		{
			get
			{
				return MonitorNameTrack.Value;
			}
			set
			{
				MonitorNameTrack.Value = value;
			}
		}

		#region ILoader Members
		public bool IsNew { get; set; }
		public bool MarkForDelete { get; set; }

		/// <summary>
		/// Adds the key parameters only for a new link, where InsertQuery needs them.
		/// </summary>
		public void SetParameters(DbCommand command)
		{						
			if (IsNew)
			{
				ConnectionUtils.AddParameter(command, "DailyLogGuid", this.DailyLogGuid);
				ConnectionUtils.AddParameter(command, "MonitorGuid", this.MonitorGuid);
			}					
		}

		#endregion

		#region ISaver Members

		public string InsertQuery
		{
			get
			{
				// Stores just the two keys; MonitorName comes from the Monitors join when reading.
				return @"INSERT INTO [dbo].[DailyLogMonitors]
           ([DailyLogGUID]
           ,[MonitorGUID]
           )
     VALUES
           (@DailyLogGUID
           ,@MonitorGUID
           )";
			}
		}

		public string UpdateQuery
		{
			get
			{
				// Selects a constant so saving an existing link changes nothing.
				return @"SELECT 'Do not need to update camera'";
			}
		}

		/// <summary>
		/// Reads DailyLogGuid, MonitorGuid and MonitorName, matching the columns returned by
		/// SelectQuery.
		/// </summary>
		public void SetProperties(DbDataReader reader)
		{
			DailyLogGuidTrack.InitValue(reader);
			MonitorGuidTrack.InitValue(reader);
			MonitorNameTrack.InitValue(reader);
		}

		#endregion

		#region ISelectQuery Members

		public string SelectQuery
		{
			get
			{
				// With an inner join, links whose MonitorGUID has no row in Monitors are not
				// returned. Callers supply the WHERE.
				return @"SELECT [DailyLogGUID]
      ,[dbo].[Monitors].[MonitorGuid] 
      ,[dbo].[Monitors].[MonitorName]      
  FROM [dbo].[DailyLogMonitors]
  INNER JOIN [dbo].[Monitors]
  ON [dbo].[Monitors].[MonitorGUID] = [dbo].[DailyLogMonitors].[MonitorGUID]
";
			}
		}

		public string GetDeleteQuery()
		{
			return @"DELETE [dbo].[DailyLogMonitors] 
WHERE DailyLogGuid =  @DailyLogGuid
AND MonitorGuid = @MonitorGuid
";
		}

		/// <summary>
		/// The pair of keys selects exactly one link row for GetDeleteQuery.
		/// </summary>
		public void SetDeleteParameters(DbCommand command)
		{
			ConnectionUtils.AddParameter(command, "DailyLogGuid", this.DailyLogGuid);
			ConnectionUtils.AddParameter(command, "MonitorGuid", this.MonitorGuid);

		}

		/// <summary>
		/// Never blocks deletion and always gives an empty reason.
		/// </summary>
		public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
		{
			reason = "";

			return true;
		}

		#endregion

		#region Methods

		/// <summary>
		/// The daily log key is bound as a parameter through the dictionary passed to GetList.
		/// </summary>
		public static List<DailyLogMonitor> FetchDailyLogMonitors(DbConnection con, DbTransaction tx, Guid dailyLogGuid)
		{
			Dictionary<string, object> paramDictionary = new Dictionary<string,object>();
			paramDictionary.Add("DailyLogGuid", dailyLogGuid);
			return con.GetList<DailyLogMonitor>(tx, "WHERE [dbo].[DailyLogMonitors].[DailyLogGuid] = @DailyLogGuid", paramDictionary);
		}

		/// <summary>
		/// Ignores items that are not Monitor and stops at the first GUID match; an empty list
		/// gives false.
		/// </summary>
		public static bool Find(List<IValue> newMonitors, DailyLogMonitor dailyLogMonitor)
		{
			foreach (IValue Mon in newMonitors)
			{
				if (Mon is Monitor)
				{
					if (((Monitor)Mon).MonitorGUID.Equals(dailyLogMonitor.MonitorGuid))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Compares only GUIDs, so a monitor with a different name but the same GUID still counts
		/// as found.
		/// </summary>
		public static bool Find(List<DailyLogMonitor> monitors, Monitor monitorToFind)
		{
			foreach (DailyLogMonitor dlMonitor in monitors)
			{
				if (dlMonitor.MonitorGuid.Equals(monitorToFind.MonitorGUID))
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
		/// Logs the monitor name as the old value and an empty new value, under the owning daily
		/// log's key.
		/// </summary>
		public void AfterDelete(DbConnection connection, DbTransaction trans)
		{
			AuditLogEntry.ManualLogEntry(connection,
						trans,
						this.DailyLogGuid,
						AuditLogChangeType.Delete,
						DailyLogMonitor.TableName,
                        "Monitor",
						MonitorName,
						"",
						MonitorGuid,
						MonitorName);
		}

		#endregion

		#region ISaverEvents Members

		public void BeforeSave(DbConnection connection, DbTransaction trans)
		{
			wasNew = this.IsNew;
		}

		/// <summary>
		/// Logs only links that were new when BeforeSave ran; saves of existing links are not
		/// logged.
		/// </summary>
		public void AfterSave(DbConnection connection, DbTransaction trans)
		{
			if (wasNew)
			{
				AuditLogEntry.ManualLogEntry(connection,
						trans,
						this.DailyLogGuid,
						AuditLogChangeType.Insert,
						DailyLogMonitor.TableName,
						"Monitor",
						"",
                        MonitorName,
						MonitorGuid,
						MonitorName);
			}
		}

		#endregion

		/// <summary>
		/// Removes the drawn monitor from the caller's list, so repeated calls never repeat a
		/// monitor. Returns null once the list is empty. For 4 monitors the bounds passed are 0 and
		/// 3. The returned link's DailyLogGuid is left empty for the caller to set.
		/// </summary>
		internal static DailyLogMonitor GetRandomMonitor(List<Monitor> monitors)
		{
			if (monitors.Count > 0)
			{
				int MonIndex = RandomExtension.GetRandomInt(0, monitors.Count - 1);
				var Mon = monitors[MonIndex];
				monitors.RemoveAt(MonIndex);
				return new DailyLogMonitor { MonitorGuid = Mon.MonitorGUID, MonitorName = Mon.MonitorName };
			}

			return null;
		}
	}
}
