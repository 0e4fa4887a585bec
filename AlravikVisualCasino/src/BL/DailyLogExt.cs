/*
 * Keeps the extension columns of one daily log in the DailyLogsExt table, wrapping each column in
 * a Track<T> so loading, inserting, updating and auditing can tell which values changed. The
 * constructor ties the object to a primary daily log GUID and number. SetProperties fills the
 * tracks from a reader row, and IsNew compares the two GUIDs to choose between the insert and
 * update paths. SetParameters supplies the parameters for InsertQuery or UpdateQuery from the
 * trackers list. A save calls BeforeSave, then does the write, then calls AfterSave: BeforeSave
 * picks the tracks to audit and remembers IsNew, and AfterSave writes one audit entry for each
 * audited value whose text differs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;
using System.Windows.Forms;
using GalnoBex.Controls;
using Renronia.Data;
using GalnoBex.RandomHelper;
using System.Data.SqlTypes;
using Renronia;

namespace Alravik.VisualCasino.BL
{
    public class DailyLogExt : ILoaderGuid, ISelectQuery, ISaver, IDeleterGuid, ISaverEvents, IDeleterEvents
    {
        /// <summary>
        /// IsNew as captured in BeforeSave; AfterSave reads it so its entries are labelled by the
        /// state before the write.
        /// </summary>
        bool wasNew = false;
        /// <summary>
        /// Key track. Its setter goes through InitValue, and SetParameters handles it apart from
        /// the other tracks.
        /// </summary>
        Track<Guid> DailyLogGuidTrack = new Track<Guid>("DailyLogGuid", true, Guid.Empty, Guid.Empty);
        Track<Guid> DailyLogSubTypeGuidTrack = new Track<Guid>("DailyLogSubTypeGuid", false, Guid.Empty, Guid.Empty);
        /// <summary>
        /// The name tracks are left out of trackers, so they never reach SetParameters, UpdateQuery
        /// or IsModified. BeforeSave pairs each one with its GUID track to give readable audit
        /// values.
        /// </summary>
        Track<string> DailyLogSubTypeNameTrack = new Track<string>("DailyLogSubTypeName", false, String.Empty, String.Empty);

        Track<Guid> GeneralLocationGuidTrack = new Track<Guid>("GeneralLocationGuid", false, Guid.Empty, Guid.Empty);
        Track<string> GeneralLocationNameTrack = new Track<string>("GeneralLocationName", false, String.Empty, String.Empty);


        Track<Guid> SpecificLocationGuidTrack = new Track<Guid>("SpecificLocationGuid", false, Guid.Empty, Guid.Empty);
        Track<string> SpecificLocationNameTrack = new Track<string>("SpecificLocationName", false, String.Empty, String.Empty);

        Track<string> SourceTrack = new Track<string>("Source", false, String.Empty, String.Empty);

        Track<bool> HighPriorityTrack = new Track<bool>("HighPriority", false, false);
        Track<bool> ProceduralViolationTrack = new Track<bool>("ProceduralViolation", false, false);

        Track<bool> ContinuousTrack = new Track<bool>("Continuous", false, false);
        /// <summary>
        /// CreationDate is also left out of trackers. The insert stamps it with GetDate(), and it
        /// is not in the list used for updates.
        /// </summary>
        Track<DateTime> CreationDateTrack = new Track<DateTime>("CreationDate", false, DateTime.Now);
        Track<string> CameraSummaryCacheTrack = new Track<string>("CameraSummaryCache", false, String.Empty);
        Track<string> MonitorSummaryCacheTrack = new Track<string>("MonitorSummaryCache", false, String.Empty);

        /// <summary>
        /// Nullable, so the track can hold null, but the DailyLogStatus getter reads .Value and
        /// throws InvalidOperationException on null. SetProperties always stores a non-null status.
        /// </summary>
        Track<DailyLogStatus?> DailyLogStatusTrack = new Track<DailyLogStatus?>("DailyLogStatus", false, DailyLogStatus.Open, null);

        Track<bool> IsExecutiveSummaryTrack = new Track<bool>("IsExecutiveSummary", false, false);

       /// <summary>
       /// Tracks written to the database, in the order their parameters are added. A track not
       /// listed here is never saved or counted by IsModified.
       /// </summary>
       List<ITrack> trackers = new List<ITrack>();
        /// <summary>
        /// Filled by BeforeSave. Each key is a track whose change triggers an audit entry, and it
        /// maps to the track that supplies the old and new text.
        /// </summary>
        Dictionary<ITrack, ITrack> auditTrackers = new Dictionary<ITrack,ITrack>();

        /// <summary>
        /// The object counts as new until DailyLogGuid holds the same non-empty GUID as
        /// primaryDailyLogGuid, which SetProperties does on load.
        /// </summary>
        public DailyLogExt(Guid primaryDailyLogGuid, string dailyLogNumber)
        {
            DailyLogNumber = dailyLogNumber;
            PrimaryDailyLogGuid = primaryDailyLogGuid;
            trackers.Add(DailyLogGuidTrack);
            trackers.Add(DailyLogSubTypeGuidTrack);
            trackers.Add(GeneralLocationGuidTrack);
            trackers.Add(SpecificLocationGuidTrack);
            trackers.Add(SourceTrack);
            trackers.Add(HighPriorityTrack);
            trackers.Add(ProceduralViolationTrack);
            trackers.Add(ContinuousTrack);
            trackers.Add(CameraSummaryCacheTrack);
            trackers.Add(MonitorSummaryCacheTrack);
            trackers.Add(DailyLogStatusTrack);
            trackers.Add(IsExecutiveSummaryTrack);
        }

        public Guid PrimaryDailyLogGuid { get; set; }
        public string DailyLogNumber { get; set; }
        /// <summary>
        /// The setter calls InitValue instead of assigning Value as the other properties do.
        /// RecordGuid writes through here.
        /// </summary>
        public Guid DailyLogGuid
        {
            get { return DailyLogGuidTrack.Value; }
            set { DailyLogGuidTrack.InitValue(value); }
        }
        public Guid DailyLogSubTypeGuid
        {
            get { return DailyLogSubTypeGuidTrack.Value; }
            set { DailyLogSubTypeGuidTrack.Value = value; }
        }
        public string DailyLogSubTypeName
        {
            get { return DailyLogSubTypeNameTrack.Value; }
            set { DailyLogSubTypeNameTrack.Value = value; }
        }



        public Guid GeneralLocationGuid
        {
            get { return GeneralLocationGuidTrack.Value; }
            set { GeneralLocationGuidTrack.Value = value; }
        }
        public string GeneralLocationName
        {
            get { return GeneralLocationNameTrack.Value; }
            set { GeneralLocationNameTrack.Value = value; }
        }

        public Guid SpecificLocationGuid
        {
            get { return SpecificLocationGuidTrack.Value; }
            set { SpecificLocationGuidTrack.Value = value; }
        }

        public string SpecificLocationName
        {
            get { return SpecificLocationNameTrack.Value; }
            set { SpecificLocationNameTrack.Value = value; }
        }

        public string Source
        {
            get{return SourceTrack.Value;}
            set{SourceTrack.Value = value;}
        }

        public bool HighPriority
        {
            get { return HighPriorityTrack.Value; }
            set { HighPriorityTrack.Value = value; }
        }
        public bool ProceduralViolation
        {
            get { return ProceduralViolationTrack.Value; }
            set { ProceduralViolationTrack.Value = value; }
        }

        public bool Continuous
        {
            get { return ContinuousTrack.Value; }
            set { ContinuousTrack.Value = value; }
        }

        public DateTime CreationDate
        {
            get { return CreationDateTrack.Value; }
            set { CreationDateTrack.Value = value; }
        }
        public string CameraSummaryCache
        {
            get { return CameraSummaryCacheTrack.Value; }
            set { CameraSummaryCacheTrack.Value = value; }
        }

        public string MonitorSummaryCache
        {
            get { return MonitorSummaryCacheTrack.Value; }
            set { MonitorSummaryCacheTrack.Value = value; }
        }

        public DailyLogStatus DailyLogStatus
        {
            get { return DailyLogStatusTrack.Value.Value; }
            set { DailyLogStatusTrack.Value = value; }
        }

        public bool IsExecutiveSummary
        {
            get { return IsExecutiveSummaryTrack.Value; }
            set { IsExecutiveSummaryTrack.Value = value; }
        }

        #region ITrack Members

        /// <summary>
        /// Worked cases: primary G with an empty DailyLogGuid gives true (not stored yet); both
        /// equal to G gives false (loaded); both empty gives true. The setter ignores its value, so
        /// the result follows only the two GUIDs.
        /// </summary>
        public bool IsNew
        {
            get
            {
                //either no primary dailylog or dailylog primary keys are not identical
                return PrimaryDailyLogGuid.Equals(DailyLogGuid) ? PrimaryDailyLogGuid.Equals(Guid.Empty) : true;
            }
            set
            { }
        }


        /// <summary>
        /// Returns true for any new record. Otherwise it returns true only when a track in trackers
        /// reports IsChanged, so edits to a name track or to CreationDate alone don't count.
        /// </summary>
        public bool IsModified
        {
            get
            {
                //a new dailylog is always modified
                if (IsNew)
                    return true;
                foreach (ITrack track in trackers)
                {
                    if (track.IsChanged)
                        return true;
                }
                return false;

            }
        }

        /// <summary>
        /// For a new record, every track except the key is added, and the key column gets
        /// PrimaryDailyLogGuid, which links the extension row to its daily log; these are the
        /// parameters InsertQuery names. For an existing record, only changed tracks and unchanged
        /// primary tracks are added, for UpdateQuery built from the same list.
        /// </summary>
        public void SetParameters(DbCommand command)
        {
            if (this.IsNew == true)
                ConnectionUtils.AddParameter(command, "DailyLogGuid", this.PrimaryDailyLogGuid);
            foreach (ITrack track in this.trackers)
            {
                if (track.IsChanged || this.IsNew == true)
                {
                    // Skipping the key track avoids a second DailyLogGuid parameter on inserts,
                    // where it was already added above.
                    if (track != this.DailyLogGuidTrack) 
                        track.AddParameter(command);
                }
                else if (track.IsPrimary && this.IsNew == false)
                {
                    track.AddParameter(command);
                }
            }
        }
        public string InsertQuery
        {
            get
            {
                // The server clock fills CreationDate through GetDate(), so no CreationDate
                // parameter is needed. Every other column takes a parameter from SetParameters.
                return @"INSERT INTO [dbo].[DailyLogsExt]
           ([DailyLogGUID]
           ,[DailyLogSubTypeGUID]
           ,[GeneralLocationGUID]
           ,[SpecificLocationGUID]
           ,[Source]
           ,[HighPriority]
           ,[ProceduralViolation]
           ,[Continuous]
           ,[CreationDate]
           ,[CameraSummaryCache]
           ,[MonitorSummaryCache]
           ,[DailyLogStatus]
           ,[IsExecutiveSummary]
)
     VALUES
           (@DailyLogGUID
           ,@DailyLogSubTypeGUID
           ,@GeneralLocationGUID
           ,@SpecificLocationGUID
           ,@Source
           ,@HighPriority
           ,@ProceduralViolation
           ,@Continuous
           ,GetDate()
           ,@CameraSummaryCache
           ,@MonitorSummaryCache
           ,@DailyLogStatus
           ,@IsExecutiveSummary
		   )";
            }
        }

        public string UpdateQuery
        {
            // Generated from the same trackers list that SetParameters walks.
            get { return Track.GetUpdateQuery(TableName, trackers); }
        }

        public static string TableName = "DailyLogsExt";
        #endregion

        #region ILoaderGuid Members

        public Guid RecordGuid
        {
            get
            {
                return this.DailyLogGuid;
            }
            set
            {
                this.DailyLogGuid = value;
            }
        }

        public string RecordFieldName
        {
            get { return "DailyLogsExt.DailyLogGuid"; }
        }

        #endregion

        #region ILoader Members

        public void SetProperties(DbDataReader reader)
        {
           // Both GUIDs come from the same column, aliased as DailyLogExtGUID in SelectQuery. A
           // loaded record therefore has two equal, non-empty GUIDs, and IsNew is false.
           PrimaryDailyLogGuid = ReaderUtils.ReadGuid(reader, "DailyLogGuid");
           this.DailyLogGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "DailyLogExtGuid"), Guid.Empty);
           this.DailyLogSubTypeGuidTrack.InitValue(reader);
           this.DailyLogSubTypeNameTrack.InitValue(reader);
           this.GeneralLocationGuidTrack.InitValue(reader);
           this.GeneralLocationNameTrack.InitValue(reader);
           this.SpecificLocationGuidTrack.InitValue(reader);
           this.SpecificLocationNameTrack.InitValue(reader);
           this.SourceTrack.InitValue(reader);
           this.HighPriorityTrack.InitValue(reader);
           this.ProceduralViolationTrack.InitValue(reader);
           this.ContinuousTrack.InitValue(reader);
           this.CreationDateTrack.InitValue(reader);
           this.CameraSummaryCacheTrack.InitValue(reader);
           this.MonitorSummaryCacheTrack.InitValue(reader);
           this.IsExecutiveSummaryTrack.InitValue(reader);
           // Status is stored as text. Null or empty falls back to Open, and text that matches no
           // DailyLogStatus member makes Enum.Parse throw ArgumentException.
           string value = ReaderUtils.ReadString(reader, "DailyLogStatus");
           DailyLogStatus status = DailyLogStatus.Open;
           if (!String.IsNullOrEmpty(value))
           {
               status = (DailyLogStatus)Enum.Parse(typeof(DailyLogStatus), value);
           }
           this.DailyLogStatusTrack.InitValue(status);
        }

        public string SelectQuery
        {
            get 
            {
                // The key column is selected twice so SetProperties can fill both
                // PrimaryDailyLogGuid and the key track from one row.
                return @"SELECT [DailyLogGUID]
      ,[DailyLogGUID] as DailyLogExtGUID
      ,[DailyLogSubTypeGUID]
      ,[GeneralLocationGUID]
      ,[SpecificLocationGUID]
      ,[Source]
      ,[HighPriority]
      ,[ProceduralViolation]
      ,[Continuous]
      ,[CreationDate]
      ,[CameraSummaryCache]
      ,[MonitorSummaryCache]
      ,[DailyLogStatus]
      ,[IsExecutiveSummary]
  FROM [dbo].[DailyLogsExt]";
            }
        }
        #endregion


        #region IDeleterGuid Members

        public string GetDeleteQuery(string guidParamName)
        {
            // The caller names the parameter and must add it to the command with the log's GUID.
            return "DELETE [dbo].[DailyLogsExt] WHERE DailyLogGuid =  @" + guidParamName;
        }

        #endregion

        #region IDeleter Members

        /// <summary>
        /// Extension rows never block a delete: the reason is empty and the answer is always true.
        /// </summary>
        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            return true;
        }

        public void BeforeDelete(DbConnection connection, DbTransaction trans)
        {
        }

        public void AfterDelete(DbConnection connection, DbTransaction trans)
        {
        }

        #endregion



        #region ISaverEvents Members

        /// <summary>
        /// Must run before the write so that wasNew and the audit pairs reflect the state being
        /// saved. Clearing first lets the same object be saved again, since Dictionary.Add throws
        /// on a key that is already present.
        /// </summary>
        public void BeforeSave(DbConnection connection, DbTransaction trans)
        {
            wasNew = IsNew;
            auditTrackers.Clear();
            if (!this.IsNew)// not audited when new record
            {
                // GUID tracks are paired with their name tracks so the audit shows names rather
                // than GUIDs; the remaining tracks report their own values. The camera and monitor
                // summary caches are not audited.
                auditTrackers.Add(DailyLogSubTypeGuidTrack, DailyLogSubTypeNameTrack);
                auditTrackers.Add(GeneralLocationGuidTrack, GeneralLocationNameTrack);
                auditTrackers.Add(SpecificLocationGuidTrack, SpecificLocationNameTrack);
                auditTrackers.Add(SourceTrack, SourceTrack);

                auditTrackers.Add(HighPriorityTrack, HighPriorityTrack);
                auditTrackers.Add(ProceduralViolationTrack, ProceduralViolationTrack);
                auditTrackers.Add(ContinuousTrack, ContinuousTrack);

                auditTrackers.Add(DailyLogStatusTrack, DailyLogStatusTrack);
                auditTrackers.Add(IsExecutiveSummaryTrack, IsExecutiveSummaryTrack);
            }
        }

        /// <summary>
        /// For a new record auditTrackers is empty, so nothing is logged even though changeType
        /// becomes Insert.
        /// </summary>
        public void AfterSave(DbConnection connection, DbTransaction trans)
        {
            AuditLogChangeType changeType = AuditLogChangeType.Update;
            if (wasNew)
            {
                changeType = AuditLogChangeType.Insert;
            }

            foreach (KeyValuePair<ITrack, ITrack> kvp in auditTrackers)
            {
                // The key track decides whether a change happened, while the paired value track
                // supplies the text that is written.
                if (kvp.Key.IsChanged)
                {
                    string newValue = "";
                    string oldValue = "";
                    Guid tagGuid = Guid.Empty;
                    string tagID = "";

                    //get new and old values
                    if (kvp.Value is IAuditValue)
                    {
                        IAuditValue valTr = (IAuditValue)kvp.Value;
                        newValue = valTr.AuditNewValue;
                        oldValue = valTr.AuditOldValue;
                    }

                    //get tag guid and id
                    if (kvp.Key is IAuditValue)
                    {
                        IAuditValue trackTr = (IAuditValue)kvp.Key;
                        tagGuid = trackTr.TagGuid;
                        // Every entry is tagged with DailyLogNumber, as given to the constructor.
                        tagID = DailyLogNumber;

                        //in case more than save is made without reloading
                        trackTr.ResetInit();
                    }

                    // Skips entries whose text did not change. For example, moving the general
                    // location to another GUID with the same name leaves both strings equal and
                    // writes nothing. When neither track is IAuditValue, both strings stay empty
                    // and nothing is written either.
                    if (newValue != oldValue)
                    {
                        // Logged against table DailyLogs under this log's GUID, with the key
                        // track's field name as the column.
                        AuditLogEntry.ManualLogEntry(connection, trans, DailyLogGuid, changeType, "DailyLogs",
                            kvp.Key.FieldName, oldValue, newValue, tagGuid, tagID);
                    }
                }
            }
        }
        #endregion
    }
}
