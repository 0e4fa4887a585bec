/*
 * Maps one row of the notification setup recipients table, which links a user to a notification
 * setup, onto change-tracked fields, and supplies the SQL and parameters used to load, insert,
 * update and soft-delete it. Loading goes through SelectQuery and SetProperties, which also fill
 * read-only display fields from the joined setup and user rows. Saving works from the tracked
 * fields: IsNew decides between InsertQuery and UpdateQuery, and SetParameters binds the matching
 * values. BeforeSave records whether the row was new and which tracks to audit, and AfterSave
 * reads that state to write audit log entries.
 */
using Alravik.VisualCasino.BL.Modules;
using GalnoBex.Data;
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class NotificationSetupRecipient : ILoaderGuid
    {
        /// <summary>
        /// Snapshot of IsNew taken in BeforeSave, because IsNew turns false as soon as
        /// SetParameters assigns a Guid, so AfterSave reads this flag instead.
        /// </summary>
        private bool wasNew;
        private Track<Guid> NotificationSetupRecipientGuidTrack = new Track<Guid>("NotificationSetupRecipientGuid", true, Guid.Empty, Guid.Empty);
        private Track<Guid> NotificationSetupGuidTrack = new Track<Guid>("NotificationSetupGuid", false, Guid.Empty, Guid.Empty);
        private Track<Guid> UserGuidTrack = new Track<Guid>("UserGuid", false, Guid.Empty, Guid.Empty);
        /// <summary>
        /// Left out of trackers on purpose: InsertQuery fills CreationDate with GetDate(), so it is
        /// never bound as a parameter or counted by IsModified.
        /// </summary>
        private Track<DateTime> CreationDateTrack = new Track<DateTime>("CreationDate", false, DateTime.Now);
        private Track<Guid> CreatedByTrack = new Track<Guid>("CreatedBy", false, Guid.Empty, Guid.Empty);
        /// <summary>
        /// SavableStatus is stored as the enum name text, which is the form GetDeleteQuery and the
        /// search criteria compare against.
        /// </summary>
        private Track<string> SavableStatusTrack = new Track<string>("SavableStatus", false, SavableStatus.Active.ToString(), "~WillNeverBeNull~");

        /// <summary>
        /// Tracks that take part in change detection, parameter binding and update query building,
        /// in this order.
        /// </summary>
        private List<ITrack> trackers = new List<ITrack>();
        /// <summary>
        /// Each track mapped to itself; AfterSave reads audit values from the value and resets the
        /// key, which here are the same object.
        /// </summary>
        private Dictionary<ITrack, ITrack> auditTrackers = new Dictionary<ITrack, ITrack>();
        public NotificationSetupRecipient()
        {
            trackers.Add(NotificationSetupRecipientGuidTrack);
            trackers.Add(NotificationSetupGuidTrack);
            trackers.Add(UserGuidTrack);
            trackers.Add(CreatedByTrack);
            trackers.Add(SavableStatusTrack);
        }

        public Guid NotificationSetupRecipientGuid { get { return NotificationSetupRecipientGuidTrack.Value; } set { NotificationSetupRecipientGuidTrack.Value = value; } }
        public Guid NotificationSetupGuid { get { return NotificationSetupGuidTrack.Value; } set { NotificationSetupGuidTrack.Value = value;} }
        public Guid UserGuid { get { return UserGuidTrack.Value; } set { UserGuidTrack.Value = value; } }
        public DateTime CreationDate { get { return CreationDateTrack.Value; } set { CreationDateTrack.Value = value; } }
        public Guid CreatedBy { get { return CreatedByTrack.Value; } set { CreatedByTrack.Value = value; } }
        /// <summary>
        /// Enum.Parse throws if the stored text is not a SavableStatus name.
        /// </summary>
        public SavableStatus SavableStatus { get { return (SavableStatus)Enum.Parse(typeof(SavableStatus), SavableStatusTrack.Value); } set { SavableStatusTrack.Value = value.ToString(); } }
        public Module Module { get; set; }

        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IncludeModule { get; set; }
        public string UserName { get; set;}
        public string FullName { get; set;}
        public string Email { get; set;}

        /// <summary>
        /// An empty Guid marks a record that has not been inserted yet.
        /// </summary>
        public bool IsNew { get { return NotificationSetupRecipientGuid.Equals(Guid.Empty); } set { } }

        /// <summary>
        /// True for every new record; for a stored record, true once any track in trackers reports
        /// a change.
        /// </summary>
        public bool IsModified
        {
            get
            {
                if (IsNew)
                {
                    return true;
                }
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
        /// For a new record this assigns a fresh Guid and binds every track. For a stored record
        /// with no update values it binds nothing. Otherwise it binds the changed tracks plus the
        /// primary track, which the update's key lookup needs.
        /// </summary>
        public void SetParameters(System.Data.Common.DbCommand command)
        {
            // Captured before the Guid assignment below, which would otherwise make IsNew false.
            bool useSetAll = this.IsNew;
            if (useSetAll)
            {
                NotificationSetupRecipientGuid = Guid.NewGuid();
            }
            else if (!Track.HasUpdateValues(trackers))
            {
                return;
            }
            
            foreach(ITrack track in trackers)
            {
                if (track.IsChanged || useSetAll)
                {
                    track.AddParameter(command);
                }
                else if (track.IsPrimary && !useSetAll)
                {
                    track.AddParameter(command);
                }
            }
        }

        public string InsertQuery
        {
            get
            {
                return @"
INSERT INTO [dbo].[NotificationSetupRecipients]
           ([NotificationSetupRecipientGuid]
           ,[NotificationSetupGuid]
           ,[UserGuid]
           ,[CreationDate]
           ,[CreatedBy]
           ,[SavableStatus])
     VALUES
           (@NotificationSetupRecipientGuid
           ,@NotificationSetupGuid
           ,@UserGuid
           ,GetDate()
           ,@CreatedBy
           ,@SavableStatus
)
";
            }
        }
        
        /// <summary>
        /// Built from trackers, so only tracked columns can appear in the update.
        /// </summary>
        public string UpdateQuery
        {
            get
            {
                return Track.GetUpdateQuery(NotificationSetupRecipient.TableName, this.trackers);
            }
        }
        /// <summary>
        /// Alias of NotificationSetupRecipientGuid used by the loader interface.
        /// </summary>
        public Guid RecordGuid { get { return NotificationSetupRecipientGuid; } set { NotificationSetupRecipientGuid = value; } }

        public string RecordFieldName { get { return "NotificationSetupRecipients.NotificationSetupRecipientGuid"; } }

        /// <summary>
        /// The column names must match SelectQuery's aliases, including the joined setup and user
        /// columns.
        /// </summary>
        public void SetProperties(System.Data.Common.DbDataReader reader)
        {   
            
            NotificationSetupRecipientGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "NotificationSetupRecipientGuid"), Guid.Empty);
            NotificationSetupGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "NotificationSetupGuid"), Guid.Empty);
            UserGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "UserGuid"), Guid.Empty);
            CreationDateTrack.InitValue(reader);
            CreatedByTrack.InitValue(reader);
            SavableStatusTrack.InitValue(reader);
            // Enum.Parse throws if the Module text is null or is not a Module name.
            this.Module = (Module)Enum.Parse(typeof(Module),ReaderUtils.ReadString(reader, "Module"));
            this.Subject = ReaderUtils.ReadString(reader, "Subject");
            this.Body = ReaderUtils.ReadString(reader, "Body");
            this.IncludeModule = ReaderUtils.ReadLogicalInt(reader, "IncludeModule");
            this.UserName = ReaderUtils.ReadString(reader, "UserName");
            this.FullName = ReaderUtils.ReadString(reader, "FullName");
            this.Email = ReaderUtils.ReadString(reader, "Email");
        }
        public static string TableName = "NotificationSetupRecipients";

        public string SelectQuery
        {
            get
            {
                // Inner joins drop recipients whose setup or user row is missing; there is no
                // WHERE here because the search criteria append their own.
                return @"
SELECT NotificationSetupRecipients.NotificationSetupRecipientGuid
      ,NotificationSetupRecipients.NotificationSetupGuid
      ,NotificationSetupRecipients.UserGuid
      ,NotificationSetupRecipients.CreationDate
      ,NotificationSetupRecipients.CreatedBy
      ,NotificationSetupRecipients.SavableStatus
      ,NotificationSetups.Subject
      ,NotificationSetups.Body
      ,NotificationSetups.IncludeModule
      ,NotificationSetups.Module
      ,Users.UserName
      ,Users.FullName
      ,Users.Email
  FROM NotificationSetupRecipients
INNER JOIN NotificationSetups
ON NotificationSetups.NotificationSetupGUID = NotificationSetupRecipients.NotificationSetupGUID
INNER JOIN Users
ON Users.UserGUID = NotificationSetupRecipients.UserGuid
";
            }
        }

        /// <summary>
        /// Soft delete: the row is kept and only its status text changes; the caller chooses the
        /// parameter name that carries the Guid.
        /// </summary>
        public string GetDeleteQuery(string guidParamName)
        {
            return "UPDATE [dbo].[NotificationSetupRecipients] SET SavableStatus = '" + SavableStatus.Deleted.ToString() + "' WHERE NotificationSetupRecipientGuid =  " + "@" + guidParamName;
        }

        /// <summary>
        /// Places no restriction on deletion and always returns an empty reason.
        /// </summary>
        public bool CanDelete(out string reason, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            reason = "";
            return true;
        }

        public void BeforeDelete(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            
        }

        public void AfterDelete(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            
        }

        /// <summary>
        /// For a new record auditTrackers stays empty, so AfterSave writes no log entries for an
        /// insert.
        /// </summary>
        public void BeforeSave(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            this.wasNew = this.IsNew;
            auditTrackers.Clear();
            if (!IsNew)
            {
                auditTrackers.Add(NotificationSetupRecipientGuidTrack, NotificationSetupRecipientGuidTrack);
                auditTrackers.Add(NotificationSetupGuidTrack, NotificationSetupGuidTrack);
                auditTrackers.Add(UserGuidTrack, UserGuidTrack);
                auditTrackers.Add(CreatedByTrack, CreatedByTrack);
                auditTrackers.Add(SavableStatusTrack, SavableStatusTrack);
            }
        }

        /// <summary>
        /// The change type is Insert if the record was new, Delete if the status is now Deleted,
        /// and Update otherwise. Each changed track is logged under the parent setup's Guid, and
        /// only when its old and new audit values differ.
        /// </summary>
        public void AfterSave(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            AuditLogChangeType auditLogChangeType = AuditLogChangeType.Update;
            if (this.wasNew)
            {
                auditLogChangeType = AuditLogChangeType.Insert;
            }
            else if (this.SavableStatus == SavableStatus.Deleted)
            {
                auditLogChangeType = AuditLogChangeType.Delete;
            }
            foreach (KeyValuePair<ITrack, ITrack> pair in auditTrackers)
            {
                if (pair.Key.IsChanged)
                {
                    string newValue = "";
                    string oldValue = "";
                    Guid recordGuid = Guid.Empty;
                    string recordDescription = "";
                    if (pair.Value is IAuditValue)
                    {
                        IAuditValue val = (IAuditValue)pair.Value;
                        newValue = val.AuditNewValue;
                        oldValue = val.AuditOldValue;
                    }
                    if (pair.Key is IAuditValue)
                    {
                        IAuditValue val = (IAuditValue)pair.Key;
                        recordGuid = NotificationSetupGuid;
                        recordDescription = "Notification Setup Recipient: " + FullName;
                        // Resetting clears the change, so a later save does not log the same
                        // change again.
                        val.ResetInit();
                    }
                    if (newValue != oldValue)
                    {
                        AuditLogEntry.ManualLogEntry(connection, trans, this.NotificationSetupRecipientGuid, auditLogChangeType, "NotificationSetupRecipients", pair.Key.FieldName, oldValue, newValue, recordGuid, recordDescription);
                    }
                }
            }
        }

        public bool Locked { get; set; }

        /// <summary>
        /// Lock key is the Guid text; every unsaved record shares the empty Guid's text.
        /// </summary>
        public string LockString { get { return NotificationSetupRecipientGuid.ToString(); } }
    }
}
