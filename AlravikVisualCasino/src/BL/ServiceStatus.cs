/*
 * Tracks the run state of a named background process in the ServiceStatus table: start, end and
 * error times, success and error counters, and current messages. Each column lives in a Track<T>
 * registered in trackers, and change detection, parameter binding and the insert and update
 * queries all work over that list rather than over single fields. GetServiceStatus loads the row
 * for a process name or returns an unsaved one. SaveMessage, SaveSuccess and SaveError then update
 * fields and persist them through Save with the caller's connection and transaction.
 */
using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    public class ServiceStatus : ILoaderGuid, ILoader, ISelectQuery, ISaver, IDeleterGuid, IDeleter, ITrackChange, ILockable, ISaverEvents, IDeleterEvents
    {
		#region IDisplayable
		public string Entity
		{
			get { return "Service Status"; }
		}

		public string DisplayDescription
		{
			// The three dates are formatted with VisualCasinoToolkit.DateTimeFormatterDisplay and
			// joined with the counters and messages into one display line.
			get { return ProcessName + ": Last Start = " + VisualCasinoToolkit.DateTimeFormatterDisplay(LastStart) + ", Last End = " + VisualCasinoToolkit.DateTimeFormatterDisplay(LastEnd) + ", Success Count = " + SuccessCount.ToString() + ", Error Count = " + ErrorCount.ToString() + ", Current Message = " + CurrentMessage + ", Last Error = " + VisualCasinoToolkit.DateTimeFormatterDisplay(LastError) + " - " + LastErrorMessage; }
		}
		#endregion

		#region ITrackable
        public Guid RecordGuid { get { return ServiceStatusGuid; } set { ServiceStatusGuid = value; } }

        public const string TableName = "ServiceStatus";
		Track<Guid> ServiceStatusGuidTrack = new Track<Guid>("ServiceStatusGuid", true, Guid.Empty, Guid.Empty);
		Track<string> ProcessNameTrack = new Track<string>("ProcessName", false, "", null);
		Track<string> MachineNameTrack = new Track<string>("MachineName", false, "", null);
		Track<DateTime> FirstRunTrack = new Track<DateTime>("FirstRun", false, DateTime.MinValue, DateTime.MinValue);
		Track<DateTime> LastStartTrack = new Track<DateTime>("LastStart", false, DateTime.MinValue, DateTime.MinValue);
		Track<DateTime> LastEndTrack = new Track<DateTime>("LastEnd", false, DateTime.MinValue, DateTime.MinValue);
		Track<long> SuccessCountTrack = new Track<long>("SuccessCount", false, 0, long.MinValue);
		Track<long> ErrorCountTrack = new Track<long>("ErrorCount", false, 0, long.MinValue);
		Track<long> SuccessAvgTrack = new Track<long>("SuccessAvg", false, 0, long.MinValue);
		Track<long> ErrorAvgTrack = new Track<long>("ErrorAvg", false, 0, long.MinValue);
		Track<string> CurrentMessageTrack = new Track<string>("CurrentMessage", false, "", null);
		Track<string> LastErrorMessageTrack = new Track<string>("LastErrorMessage", false, "", null);
		Track<DateTime> LastErrorTrack = new Track<DateTime>("LastError", false, DateTime.MinValue, DateTime.MinValue);
		Track<bool> IsRunningTrack = new Track<bool>("IsRunning", false, false, false);

		/// <summary>
		/// Every Track field must be added to this list in the constructor, because IsModified,
		/// SetParameters and the insert and update queries see only the trackers listed here.
		/// </summary>
		private List<ITrack> trackers = new List<ITrack>();
		
		public ServiceStatus()
		{
			// A new object stays new until SetProperties loads a row with a non-empty Guid or
			// AfterSave runs once a Guid is assigned.
			IsNew = true;

			trackers.Add(ServiceStatusGuidTrack);
			trackers.Add(ProcessNameTrack);
			trackers.Add(MachineNameTrack);
			trackers.Add(FirstRunTrack);
			trackers.Add(LastStartTrack);
			trackers.Add(LastEndTrack);
			trackers.Add(SuccessCountTrack);
			trackers.Add(ErrorCountTrack);
			trackers.Add(SuccessAvgTrack);
			trackers.Add(ErrorAvgTrack);
			trackers.Add(CurrentMessageTrack);
			trackers.Add(LastErrorMessageTrack);
			trackers.Add(LastErrorTrack);
			trackers.Add(IsRunningTrack);


		}

		public Guid ServiceStatusGuid
		{
			get
			{
				return ServiceStatusGuidTrack.Value;
			}
			set
			{
				ServiceStatusGuidTrack.Value = value;
			}
		}

		public string ProcessName
		{
			get
			{
				return ProcessNameTrack.Value;
			}
			set
			{
				ProcessNameTrack.Value = value;
			}
		}

		public string MachineName
		{
			get
			{
				return MachineNameTrack.Value;
			}
			set
			{
				MachineNameTrack.Value = value;
			}
		}

		public DateTime FirstRun
		{
			get
			{
				return FirstRunTrack.Value;
			}
			set
			{
				FirstRunTrack.Value = value;
			}
		}

		public DateTime LastStart
		{
			get
			{
				return LastStartTrack.Value;
			}
			set
			{
				LastStartTrack.Value = value;
			}
		}

		public DateTime LastEnd
		{
			get
			{
				return LastEndTrack.Value;
			}
			set
			{
				LastEndTrack.Value = value;
			}
		}

		public long SuccessCount
		{
			get
			{
				return SuccessCountTrack.Value;
			}
			set
			{
				SuccessCountTrack.Value = value;
			}
		}

		public long ErrorCount
		{
			get
			{
				return ErrorCountTrack.Value;
			}
			set
			{
				ErrorCountTrack.Value = value;
			}
		}

		public long SuccessAvg
		{
			get
			{
				return SuccessAvgTrack.Value;
			}
			set
			{
				SuccessAvgTrack.Value = value;
			}
		}

		public long ErrorAvg
		{
			get
			{
				return ErrorAvgTrack.Value;
			}
			set
			{
				ErrorAvgTrack.Value = value;
			}
		}

		public string CurrentMessage
		{
			get
			{
				return CurrentMessageTrack.Value;
			}
			set
			{
				CurrentMessageTrack.Value = value;
			}
		}

		public string LastErrorMessage
		{
			get
			{
				return LastErrorMessageTrack.Value;
			}
			set
			{
				LastErrorMessageTrack.Value = value;
			}
		}

		public DateTime LastError
		{
			get
			{
				return LastErrorTrack.Value;
			}
			set
			{
				LastErrorTrack.Value = value;
			}
		}

		public bool IsRunning
		{
			get
			{
				return IsRunningTrack.Value;
			}
			set
			{
				IsRunningTrack.Value = value;
			}
		}
		#endregion

		#region ILoader
		public string RecordFieldName
		{
			get
			{
				return TableName + ".ServiceStatusGuid";
			}
		}

		public static string GetSelectList()
		{
			string query = @"" + TableName + @".*
";
			return query;
		}

		public static string GetSelectQuery()
		{
			string retval = @"SELECT " + GetSelectList() + @"
FROM " + TableName + @"
";
			return retval;
		}

		public string SelectQuery
		{
			get
			{
				return GetSelectQuery();
			}
		}

		public void SetProperties(DbDataReader reader)
		{
			// Each column is loaded through InitValue rather than through the Value setter that
			// the properties use.
			ServiceStatusGuidTrack.InitValue(reader.ReadGuid("ServiceStatusGuid"));
			ProcessNameTrack.InitValue(reader.ReadString("ProcessName"));
			MachineNameTrack.InitValue(reader.ReadString("MachineName"));
			FirstRunTrack.InitValue(reader.ReadDateTime("FirstRun"));
			LastStartTrack.InitValue(reader.ReadDateTime("LastStart"));
			LastEndTrack.InitValue(reader.ReadDateTime("LastEnd"));
			SuccessCountTrack.InitValue(reader.ReadInt64("SuccessCount"));
			ErrorCountTrack.InitValue(reader.ReadInt64("ErrorCount"));
			SuccessAvgTrack.InitValue(reader.ReadInt64("SuccessAvg"));
			ErrorAvgTrack.InitValue(reader.ReadInt64("ErrorAvg"));
			CurrentMessageTrack.InitValue(reader.ReadString("CurrentMessage"));
			LastErrorMessageTrack.InitValue(reader.ReadString("LastErrorMessage"));
			LastErrorTrack.InitValue(reader.ReadDateTime("LastError"));
			IsRunningTrack.InitValue(reader.ReadLogicalInt("IsRunning"));

			// IsNew follows the loaded key, so a row that has a Guid counts as existing.
			IsNew = ServiceStatusGuid.Equals(Guid.Empty);
		}

		/// <summary>
		/// Changes fields in memory only, so the caller must save afterwards; FirstRun takes local
		/// time, and the averages and messages are kept.
		/// </summary>
		public void Reset(string machineName)
		{
			MachineName = machineName;
			FirstRun = DateTime.Now;

			SuccessCount = 0;
			ErrorCount = 0;
		}

		/// <summary>
		/// Counts the error and stamps LastError with local time, and with isEnd also stamps
		/// LastEnd before saving; unlike SaveMessage, exceptions from Save are not caught here.
		/// </summary>
		public void SaveError(DbConnection connection, DbTransaction trans, string errorMessage, bool isEnd = false)
		{
			ErrorCount += 1;
			LastErrorMessage = errorMessage;

			this.LastError = DateTime.Now;
			if (isEnd)
			{
				this.LastEnd = DateTime.Now;
			}

			this.Save(connection, trans);
		}

		/// <summary>
		/// Every success also sets LastEnd, so LastEnd marks the latest completion, whether it was
		/// a success or an error saved with isEnd.
		/// </summary>
		public void SaveSuccess(DbConnection connection, DbTransaction trans, string message)
		{
			SuccessCount += 1;
			CurrentMessage = message;
			this.LastEnd = DateTime.Now;

			this.Save(connection, trans);
		}

		/// <summary>
		/// Failures are written to debug output and swallowed, so a status update never interrupts
		/// the caller's work; with isStart, LastStart is stamped as well.
		/// </summary>
		public void SaveMessage(DbConnection connection, DbTransaction trans, string message, bool isStart = false)
		{
			try
			{
				if (isStart)
				{
					this.LastStart = DateTime.Now;
				}
				this.CurrentMessage = message;
				this.Save(connection, trans);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Debug.WriteLine("ServiceStatus.SaveMessage - Error: " + ex.Message);
			}
		}
		#endregion

		#region ISaver

		public bool IsNew { get; set; }

		/// <summary>
		/// True as soon as any single tracker reports a change.
		/// </summary>
		public bool IsModified
		{
			get
			{
				foreach (ITrack track in trackers)
				{
					if (track.IsChanged)
					{
						return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Adds a parameter for each changed tracker, for every tracker when the record is new, and
		/// for the primary key in all cases, so the key parameter is always present.
		/// </summary>
		public void SetParameters(DbCommand command)
		{
			foreach (ITrack track in trackers)
			{
				if (track.IsChanged || IsNew)
				{
					if (track.IsPrimary)
					{
						track.AddParameter(command);
					}
					else
					{
						track.AddParameter(command);
					}
				}
				else
				{
					if (track.IsPrimary)
					{
						track.AddParameter(command);
					}
				}
			}
		}
		
		public string InsertQuery
		{
			get
			{
				// Reading this property has a side effect: a new record with an empty key is given
				// one here, before the query text is built from the trackers.
				if (IsNew)
				{
					if (ServiceStatusGuid.Equals(Guid.Empty))
					{
						ServiceStatusGuid = Guid.NewGuid();
					}
				}

				return Track.GetInsertQuery(TableName, trackers);
			}
		}
		public string UpdateQuery
		{
			get
			{
				return Track.GetUpdateQuery(TableName, trackers);
			}
		}

		#endregion

		#region IDeleter
		public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
		{
			// Deletion is never blocked, and reason is always empty.
			reason = "";
			return true;
		}


		public string GetDeleteQuery(string guidParamName)
		{
			// The caller supplies the parameter name, and the statement prefixes it with @.
			string retval = @"
DELETE FROM " + TableName + @" WHERE ServiceStatusGuid = @" + guidParamName + @"
";

			return retval;
		}
		#endregion

		#region ILockable

		public bool Locked { get; set; } = false;
		public string LockString { get { return ServiceStatusGuid.ToString(); } }
		#endregion

		#region ISaverEvents

		public void BeforeSave(DbConnection connection, DbTransaction trans)
		{
			// Assigns a fresh Guid whenever IsNew is set, replacing any key already present.
			if (IsNew)
			{
				ServiceStatusGuid = Guid.NewGuid();
			}
		}

		public void AfterSave(DbConnection connection, DbTransaction trans)
		{
			// IsNew is recomputed from the key; once BeforeSave has assigned one this gives false,
			// so later SetParameters calls bind only changed fields plus the key.
			IsNew = ServiceStatusGuid.Equals(Guid.Empty);
		}
		#endregion

		#region IDeleterEvents

		public void BeforeDelete(DbConnection connection, DbTransaction trans)
		{

		}
		public void AfterDelete(DbConnection connection, DbTransaction trans)
		{

		}

		#endregion

		public static ServiceStatus GetServiceStatus(DbConnection connection, DbTransaction trans, string processName)
		{
			ServiceStatus retval = new ServiceStatus();

			// Matches on ProcessName and loads the first row returned; with no row, the result is
			// an unsaved record that carries only the process name and is still IsNew.
			string query = retval.SelectQuery + @"
WHERE ProcessName = @ProcessName";

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText = query;
				command.AddParameter("ProcessName", processName);

				using (DbDataReader reader = command.ExecuteReader())
				{
					if (reader.Read())
					{
						retval.SetProperties(reader);
					}
					else
					{
						retval.ProcessName = processName;
					}
				}
			}

			return retval;
		}
	}
}
