/*
 * Holds one notification setup row and wraps each column in a Track so the save path can tell
 * which values changed. The trackers list drives IsModified, the parameters SetParameters adds and
 * the UPDATE that Track.GetUpdateQuery builds. auditTrackers is filled in BeforeSave and read in
 * AfterSave to write audit-log entries for changed fields. BeforeSave has to run before
 * SetParameters, because wasNew must be captured before SetParameters assigns the new guid.
 * Deleting only marks the row Deleted, and GetTrigger maps a module to its trigger object.
 */
using System;
using System.Collections.Generic;
using Alravik.VisualCasino.BL.Modules;
using GalnoBex.Data;
using System.Data.Common;
using Alravik.VisualCasino.BL.Notifications;
using System.Data.SqlClient;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class NotificationSetup : ILoaderGuid, ISaverEvents, IDeleterEvents, ILockable
    {
        /// <summary>
        /// Passed to Track.GetUpdateQuery as the table to update.
        /// </summary>
        public static string TableName = "NotificationSetups";

        #region Private variables

        /// <summary>
        /// The only tracker built with true as its second argument; its value is the key, and
        /// Guid.Empty means not yet saved.
        /// </summary>
        Track<Guid> NotificationSetupGuidTrack = new Track<Guid>("NotificationSetupGuid", true, Guid.Empty, Guid.Empty);
        Track<string> NameTrack = new Track<string>("Name", false, "", "~WillNeverBeNull~");
        Track<string> DescriptionTrack = new Track<string>("Description", false, "", "~WillNeverBeNull~");
        /// <summary>
        /// Module is stored as the enum name, defaulting to Incident; the Module property parses it
        /// back.
        /// </summary>
        Track<string> ModuleTrack = new Track<string>("Module", false, Alravik.VisualCasino.BL.Modules.Module.Incident.ToString(), "~WillNeverBeNull~");
        Track<string> SubjectTrack = new Track<string>("Subject", false, "", "~WillNeverBeNull~");
        Track<string> BodyTrack = new Track<string>("Body", false, "", "~WillNeverBeNull~");
        Track<bool> IncludeModuleTrack = new Track<bool>("IncludeModule", false, false);
        /// <summary>
        /// Left out of trackers, so it never counts toward IsModified and is not sent on save;
        /// inserts take GetDate() instead.
        /// </summary>
        Track<DateTime> CreationDateTrack = new Track<DateTime>("CreationDate", false, DateTime.Now);
        Track<Guid> CreatedByTrack = new Track<Guid>("CreatedBy", false, Guid.Empty, Guid.Empty);
        /// <summary>
        /// Stored as the SavableStatus name, Active for new objects; GetDeleteQuery sets it to
        /// Deleted in the database.
        /// </summary>
        Track<string> SavableStatusTrack = new Track<string>("SavableStatus", false, SavableStatus.Active.ToString(), "~WillNeverBeNull~");
        #endregion


        /// <summary>
        /// Drives IsModified, SetParameters and UpdateQuery; parameters are added in this list's
        /// order.
        /// </summary>
        List<ITrack> trackers = new List<ITrack>();
        /// <summary>
        /// Filled by BeforeSave and read by AfterSave, with each tracker as both key and value.
        /// ModuleTrack and CreationDateTrack are never added, so their changes are not audited.
        /// </summary>
        Dictionary<ITrack, ITrack> auditTrackers = new Dictionary<ITrack, ITrack>();

        public NotificationSetup()
        {
            // Add track variables to trackers
            trackers.Add(NotificationSetupGuidTrack);
            trackers.Add(NameTrack);
            trackers.Add(DescriptionTrack);
            trackers.Add(ModuleTrack);
            trackers.Add(SubjectTrack);
            trackers.Add(BodyTrack);
            trackers.Add(IncludeModuleTrack);
            trackers.Add(CreatedByTrack);
            trackers.Add(SavableStatusTrack);
            // DO NOT track CreationDate, this will when an update is made to the 
            // object in the database because CreationDate is not assigned a value
        }

        public Guid NotificationSetupGuid
        {
            get { return this.NotificationSetupGuidTrack.Value; }
            set { this.NotificationSetupGuidTrack.Value = value; }
        }
        public string Name
        {
            get { return this.NameTrack.Value; }
            set { this.NameTrack.Value = value; }
        }
        public string Description
        {
            get { return this.DescriptionTrack.Value; }
            set { this.DescriptionTrack.Value = value; }
        }
        public Module Module
        {
            // Enum.Parse throws ArgumentException if the stored text is not a Module name.
            get { return (Module)Enum.Parse(typeof(Module), this.ModuleTrack.Value); }
            set { this.ModuleTrack.Value = value.ToString(); }
        }
        public string Subject
        {
            get { return this.SubjectTrack.Value; }
            set { this.SubjectTrack.Value = value; }
        }
        public string Body
        {
            get { return this.BodyTrack.Value; }
            set { this.BodyTrack.Value = value; }
        }
        public bool IncludeModule
        {
            get { return this.IncludeModuleTrack.Value; }
            set { this.IncludeModuleTrack.Value = value; }
        }
        public DateTime CreationDate
        {
            get { return this.CreationDateTrack.Value; }
            set { this.CreationDateTrack.Value = value; }
        }
        public Guid CreatedBy
        {
            get { return this.CreatedByTrack.Value; }
            set { this.CreatedByTrack.Value = value; }
        }
        public SavableStatus SavableStatus
        {
            // Enum.Parse throws ArgumentException if the stored text is not a SavableStatus name.
            get { return (SavableStatus)Enum.Parse(typeof(SavableStatus), this.SavableStatusTrack.Value); }
            set { this.SavableStatusTrack.Value = value.ToString(); }
        }

        #region ISaver Members

        public bool IsNew
        {
            get
            {
                return NotificationSetupGuid.Equals(Guid.Empty);
            }
            // The setter ignores its value; a record counts as new only while its guid is
            // Guid.Empty.
            set { } // Not used
        }
        /// <summary>
        /// A new record always counts as modified; otherwise only a changed tracker counts, so a
        /// change to CreationDate alone returns false.
        /// </summary>
        public bool IsModified
        {
            get
            {
                if (IsNew)
                {
                    return true;
                }
                else
                {
                    foreach (ITrack itrack in trackers)
                    {
                        if (itrack.IsChanged)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Only Incident and DailyLog have triggers; any other module returns null, which callers
        /// must check.
        /// </summary>
        public static INotificationTrigger GetTrigger(Module module)
        {
            switch (module)
            {
                case Module.Incident:
                    return new IncidentNotificationTrigger();
                case Module.DailyLog:
                    return new DailyLogNotificationTrigger();
                default:
                    return null;
            }
        }

        /// <summary>
        /// For a new record every tracker is added. For an existing one, only changed trackers plus
        /// those with IsPrimary set are added: e.g. if only Name changed and the guid tracker is
        /// primary, Name and NotificationSetupGuid are added. Nothing at all is added when
        /// Track.HasUpdateValues reports no updates.
        /// </summary>
        public void SetParameters(System.Data.Common.DbCommand command)
        {
            // Captured first, because assigning the new guid below makes IsNew false for the rest
            // of the method.
            bool isNew = IsNew;

            if (isNew)
            {
                NotificationSetupGuid = Guid.NewGuid();
            }
            else
            {
                if (!Track.HasUpdateValues(trackers)) { return; } // If no values to update looks like we don't want to add parameters for update
            }
            foreach (ITrack tracker in trackers)
            {
                if (tracker.IsChanged || isNew)
                {
                    tracker.AddParameter(command);
                }
                else
                {
                    if (tracker.IsPrimary && !isNew)
                    {
                        tracker.AddParameter(command); //For some reason primary keys need to be added every time for update queries.. so they don't get messed up
                    }
                }
            }
        }

        /// <summary>
        /// CreationDate comes from the server's GetDate(); the other nine columns need the
        /// parameters SetParameters adds for a new record.
        /// </summary>
        public string InsertQuery
        {
            get
            {
                return @"
INSERT INTO [dbo].[NotificationSetups]
           ([NotificationSetupGuid]
           ,[Name]
           ,[Description]
           ,[Module]
           ,[Subject]
           ,[Body]
           ,[IncludeModule]
           ,[CreationDate]
           ,[CreatedBy]
           ,[SavableStatus])
     VALUES
           (@NotificationSetupGuid
           ,@Name
           ,@Description
           ,@Module
           ,@Subject
           ,@Body
           ,@IncludeModule
           ,GetDate()
           ,@CreatedBy
           ,@SavableStatus)
";
            }
        }

        /// <summary>
        /// Built by Track.GetUpdateQuery from the same trackers list SetParameters walks.
        /// </summary>
        public string UpdateQuery
        {
            get
            {
                return Track.GetUpdateQuery(TableName, trackers);
            }
        }


        #endregion

        #region ILoaderGuid Members

        public Guid RecordGuid
        {
            get
            {
                return NotificationSetupGuid;
            }
            set
            {
                NotificationSetupGuid = value;
            }
        }

        public string RecordFieldName
        {
            get
            {
                return "NotificationSetups.NotificationSetupGuid";
            }
        }

        /// <summary>
        /// The key is read by column name and passed with Guid.Empty as the second argument; every
        /// other tracker, CreationDate included, is handed the reader to take its own value.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            this.NotificationSetupGuidTrack.InitValue(reader.ReadGuid("NotificationSetupGuid"), Guid.Empty);
            this.NameTrack.InitValue(reader);
            this.DescriptionTrack.InitValue(reader);
            this.ModuleTrack.InitValue(reader);
            this.SubjectTrack.InitValue(reader);
            this.BodyTrack.InitValue(reader);
            this.IncludeModuleTrack.InitValue(reader);
            this.CreationDateTrack.InitValue(reader);
            this.CreatedByTrack.InitValue(reader);
            this.SavableStatusTrack.InitValue(reader);
        }

        public string SelectQuery
        {
            get
            {
                return @"
SELECT [NotificationSetupGuid]
      ,[Name]
      ,[Description]
      ,[Module]
      ,[Subject]
      ,[Body]
      ,[IncludeModule]
      ,[CreationDate]
      ,[CreatedBy]
      ,[SavableStatus]
  FROM [dbo].[NotificationSetups]
";
            }
        }
        #endregion

        #region IDeleterGuid Members

        /// <summary>
        /// A soft delete: the row stays, with SavableStatus set to Deleted, and
        /// NotificationSetupSearchCriteria hides such rows unless ShowDeleted is set.
        /// </summary>
        public string GetDeleteQuery(string guidParamName)
        {
            return "UPDATE [dbo].[NotificationSetups] SET SavableStatus = '" + GalnoBex.Data.SavableStatus.Deleted.ToString() + "' WHERE NotificationSetupGuid =  @" + guidParamName;
        }

        #endregion

        #region IDeleter Members

        /// <summary>
        /// Never blocks a delete; reason is always empty.
        /// </summary>
        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            return true;
        }

        #endregion

        /// <summary>
        /// Set by BeforeSave so AfterSave still knows the record was new after SetParameters has
        /// given it a guid.
        /// </summary>
        private bool wasNew;
        #region IDeleterEvents Members

        public void BeforeDelete(DbConnection connection, DbTransaction trans)
        {
        }

        public void AfterDelete(DbConnection connection, DbTransaction trans)
        {
        }
        #endregion
        #region ISaverEvents Members

        /// <summary>
        /// For a new record auditTrackers stays empty, so AfterSave writes no entries for an
        /// insert; otherwise the audited trackers are registered.
        /// </summary>
        public void BeforeSave(DbConnection connection, DbTransaction trans)
        {
            wasNew = IsNew;
            auditTrackers.Clear();

            if (!IsNew)
            {
                auditTrackers.Add(this.NotificationSetupGuidTrack, this.NotificationSetupGuidTrack);
                auditTrackers.Add(this.NameTrack, this.NameTrack);
                auditTrackers.Add(this.DescriptionTrack, this.DescriptionTrack);
                auditTrackers.Add(this.SubjectTrack, this.SubjectTrack);
                auditTrackers.Add(this.BodyTrack, this.BodyTrack);
                auditTrackers.Add(this.IncludeModuleTrack, this.IncludeModuleTrack);
                auditTrackers.Add(this.CreatedByTrack, this.CreatedByTrack);
                auditTrackers.Add(this.SavableStatusTrack, this.SavableStatusTrack);
            }
        }

        public void AfterSave(DbConnection connection, DbTransaction trans)
        {
            // Insert when the record was new, Delete when the saved status is Deleted, otherwise
            // Update.
            AuditLogChangeType changeType = AuditLogChangeType.Update;
            if (wasNew)
            {
                changeType = AuditLogChangeType.Insert;
            }
            else if (SavableStatus == GalnoBex.Data.SavableStatus.Deleted)
            {
                changeType = AuditLogChangeType.Delete;
            }
            foreach (KeyValuePair<ITrack, ITrack> item in auditTrackers)
            {
                if (item.Key.IsChanged)
                {
                    string oldValue = "";
                    string newValue = "";
                    Guid tagGuid = Guid.Empty;
                    string descriptor = "";

                    // Key and Value are the same tracker, so both checks apply to one object.
                    if (item.Value is IAuditValue)
                    {
                        IAuditValue valueTrack = (IAuditValue)item.Value;
                        newValue = valueTrack.AuditNewValue;
                        oldValue = valueTrack.AuditOldValue;
                    }

                    if (item.Key is IAuditValue)
                    {
                        IAuditValue keyTrack = (IAuditValue)item.Key;
                        tagGuid = keyTrack.TagGuid;
                        descriptor = "Notification Setup: " + this.Name;
                        // ResetInit runs for every changed tracker that implements IAuditValue,
                        // even when no entry is written below.
                        keyTrack.ResetInit();
                    }

                    // An entry is written only when the text differs: e.g. Name changed from 'A'
                    // to 'B' logs the tracker's FieldName with old 'A', new 'B' and descriptor
                    // 'Notification Setup: B'. A tracker without IAuditValue keeps both strings
                    // empty and is skipped.
                    if (newValue != oldValue)
                    {
                        AuditLogEntry.ManualLogEntry(connection, trans, NotificationSetupGuid, changeType, "NotificationSetups", item.Key.FieldName, oldValue, newValue, tagGuid, descriptor);
                    }
                }
            }
        }
        #endregion

        #region ILockable Members

        public bool Locked { get; set; }
        /// <summary>
        /// The lock is identified by the guid text, so it is distinct per record only once a guid
        /// is assigned.
        /// </summary>
        public string LockString
        {
            get { return NotificationSetupGuid.ToString(); }
        }

        #endregion
    }
}
