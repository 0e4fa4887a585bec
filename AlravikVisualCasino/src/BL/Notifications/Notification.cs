/*
 * Maps one row of the Notifications table to an object whose persisted fields are each held in a
 * Track, so the object can report whether it is new or modified and bind only the command
 * parameters it needs. The persistence helpers drive it: SetProperties fills it from a row shaped
 * like SelectQuery, SetParameters binds values before InsertQuery or UpdateQuery runs, and
 * GetDeleteQuery removes the row with its attachments. BeforeSave and AfterSave bracket a save:
 * the first records which fields to audit, and the second writes audit entries for the ones that
 * changed. GetNotificationAttachments exports a module's files for the referenced entity and
 * stores them as attachments keyed by NotificationCommonGuid.
 */
using GalnoBex.Data;
using Alravik.VisualCasino.BL.Modules;
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Utils;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class Notification : ILoaderGuid, ISelectQuery
        , ISaver, IDeleterGuid, IDeleterEvents, ISaverEvents, ILockable
    {
        #region Trackers
        /// <summary>
        /// Set by BeforeSave and read by AfterSave to choose Insert or Update as the audit change
        /// type.
        /// </summary>
        private bool wasNew = false;
        /// <summary>
        /// Keyed to the NotificationGuid column; an empty Guid here is what makes IsNew true.
        /// </summary>
        Track<Guid> NotificationGuidTrack = new Track<Guid>("NotificationGuid", true, Guid.Empty, Guid.Empty);
        Track<Guid> NotificationCommonGuidTrack = new Track<Guid>("NotificationCommonGuid", false, Guid.Empty, Guid.Empty);
        Track<Guid> NotificationSetupGuidTrack = new Track<Guid>("NotificationSetupGuid", false, Guid.Empty, Guid.Empty);
        Track<Guid> ToUserGuidTrack = new Track<Guid>("ToUserGuid", false, Guid.Empty, Guid.Empty);
        Track<Guid> EntityGuidTrack = new Track<Guid>("EntityGuid", false, Guid.Empty, Guid.Empty);
        Track<string> EntityDisplayTrack = new Track<string>("EntityDisplay", false, "", NullableHandlingMode.WillNeverBeNull);
        Track<DateTime> SendDateTrack = new Track<DateTime>("SendDate", false, DateTime.MinValue, DateTime.MinValue);
        /// <summary>
        /// Status is stored as the enum name string and defaults to NotSent, which the sending pass
        /// selects together with Error.
        /// </summary>
        Track<string> SendStatusTrack = new Track<string>("SendStatus", false, NotificationSendStatus.NotSent.ToString(), NullableHandlingMode.WillNeverBeNull);
        Track<string> SubjectTrack = new Track<string>("Subject", false, "", NullableHandlingMode.WillNeverBeNull);
        Track<string> BodyTrack = new Track<string>("Body", false, "", NullableHandlingMode.WillNeverBeNull);
        Track<int> AttemptCountTrack = new Track<int>("AttemptCount", false, 0);
        Track<DateTime> LastAttemptTrack = new Track<DateTime>("LastAttempt", false, DateTime.MinValue, DateTime.MinValue);
        /// <summary>
        /// CreationDate is not added to trackers below, so it is never bound as a parameter, never
        /// counted by IsModified and never passed to the update query builder; the insert stamps
        /// the column with GetDate() instead.
        /// </summary>
        Track<DateTime> CreationDateTrack = new Track<DateTime>("CreationDate", false, DateTime.Now);

        /// <summary>
        /// Drives IsModified, SetParameters and UpdateQuery; a new persisted field has to be added
        /// to this list in the constructor to be saved.
        /// </summary>
        List<ITrack> trackers = new List<ITrack>();
        #endregion
        #region Initialization
        public Notification()
        {
            trackers.Add(NotificationGuidTrack);
            trackers.Add(NotificationCommonGuidTrack);
            trackers.Add(NotificationSetupGuidTrack);
            trackers.Add(ToUserGuidTrack);
            trackers.Add(EntityGuidTrack);
            trackers.Add(EntityDisplayTrack);
            trackers.Add(SendDateTrack);
            trackers.Add(SendStatusTrack);
            trackers.Add(SubjectTrack);
            trackers.Add(BodyTrack);
            trackers.Add(AttemptCountTrack);
            trackers.Add(LastAttemptTrack);

            // Module, IncludeModule and ToEmail are not persisted; SetProperties fills them from
            // the joined NotificationSetups and Users columns, and these defaults apply only until
            // then.
            Module = Modules.Module.Incident;
            IncludeModule = false;
            ToEmail = "";
        }

        #endregion
        #region Properties
        public Guid NotificationGuid
        {
            get { return NotificationGuidTrack.Value; }
            set { NotificationGuidTrack.Value = value; }
        }

        public Guid NotificationCommonGuid
        {
            get { return NotificationCommonGuidTrack.Value; }
            set { NotificationCommonGuidTrack.Value = value; }
        }

        public Guid NotificationSetupGuid
        {
            get { return NotificationSetupGuidTrack.Value; }
            set { NotificationSetupGuidTrack.Value = value; }
        }

        public Guid ToUserGuid
        {
            get { return ToUserGuidTrack.Value; }
            set { ToUserGuidTrack.Value = value; }
        }

        public Guid EntityGuid
        {
            get { return EntityGuidTrack.Value; }
            set { EntityGuidTrack.Value = value; }
        }

        public string EntityDisplay
        {
            get { return EntityDisplayTrack.Value; }
            set { EntityDisplayTrack.Value = value; }
        }

        public DateTime SendDate
        {
            get { return SendDateTrack.Value; }
            set { SendDateTrack.Value = value; }
        }

        public NotificationSendStatus SendStatus
        {
            // Enum.Parse with this overload is case-sensitive and throws if the stored string is
            // not a NotificationSendStatus member name.
            get { return (NotificationSendStatus)Enum.Parse(typeof(NotificationSendStatus), SendStatusTrack.Value); }
            set { SendStatusTrack.Value = value.ToString(); }
        }

        public string Subject
        {
            get { return SubjectTrack.Value; }
        }

        public string Body
        {
            get { return BodyTrack.Value; }
        }

        /// <summary>
        /// Subject has no setter, so this is how it is filled: the #Number placeholder in the
        /// template is replaced with number, e.g. "Incident #Number updated" with "42" becomes
        /// "Incident 42 updated".
        /// </summary>
        public void SetSubject(string subject, string number)
        {
            SubjectTrack.Value = StringHelper.Replace(subject, "#Number", number, false);
        }

        /// <summary>
        /// Same placeholder substitution as SetSubject, applied to the body template.
        /// </summary>
        public void SetBody(string body, string number)
        {
            BodyTrack.Value = StringHelper.Replace(body, "#Number", number, false);
        }

        public int AttemptCount
        {
            get { return AttemptCountTrack.Value; }
            set { AttemptCountTrack.Value = value; }
        }

        public DateTime LastAttempt
        {
            get { return LastAttemptTrack.Value; }
            set { LastAttemptTrack.Value = value; }
        }

        public DateTime CreationDate
        {
            get { return CreationDateTrack.Value; }
            set { CreationDateTrack.Value = value; }
        }

        //Not Saved
        public Modules.Module Module { get; set; }
        public bool IncludeModule { get; set; }
        public string ToEmail { get; set; }

        #endregion
        #region ISaver, IDeleter Members

        /// <summary>
        /// New-ness is derived only from an empty NotificationGuid; assigning to this property has
        /// no effect.
        /// </summary>
        public bool IsNew
        {
            get
            {
                return NotificationGuid.Equals(Guid.Empty);
            }
            set {; }
        }

        /// <summary>
        /// A new record always counts as modified; otherwise any changed tracker in the list does,
        /// which leaves CreationDate out.
        /// </summary>
        public bool IsModified
        {
            get
            {
                if (IsNew)
                    return true;
                foreach (ITrack track in trackers)
                    if (track.IsChanged)
                        return true;
                return false;
            }
        }

        public void SetParameters(DbCommand command)
        {
            // IsNew has to be read before the key is assigned, because the assignment makes IsNew
            // false and the loop would then bind only changed fields for an insert.
            bool isNew = IsNew;
            if (isNew)
                NotificationGuid = Guid.NewGuid();

            // For an insert every listed tracker is bound, matching the twelve parameters in
            // InsertQuery; for an update only changed trackers plus the primary key are bound, so
            // only those parameters exist on the command.
            foreach (ITrack track in trackers)
            {
                if (track.IsChanged || isNew)
                {
                    track.AddParameter(command);
                }
                else if (track.IsPrimary && !isNew)
                {
                    track.AddParameter(command);
                }
            }
        }

        /// <summary>
        /// Used by UpdateQuery; the other queries spell the table name out.
        /// </summary>
        public static string TableName = "Notifications";


        public string InsertQuery
        {
            get
            {
                // After inserting, the batch removes other pending notifications (status neither
                // Sent nor Ignored) for the same setup, entity and user. Their attachments are
                // deleted first, because that delete finds them through the Notifications rows. It
                // then deletes attachments whose NotificationCommonGuid matches a Sent
                // notification or no notification at all, which the LEFT JOIN yields as a NULL
                // SendStatus. The new row is excluded by NotificationGuid, so it remains the only
                // pending one for that setup, entity and user.
                return @"
INSERT INTO [dbo].[Notifications]
           ([NotificationGuid]
           ,[NotificationCommonGuid]
           ,[NotificationSetupGuid]
           ,[ToUserGuid]
           ,[EntityGuid]
           ,[EntityDisplay]
           ,[SendDate]
           ,[SendStatus]
           ,[Subject]
           ,[Body]
           ,[AttemptCount]
           ,[LastAttempt]
           ,[CreationDate]
           )
     VALUES
           (@NotificationGuid
           ,@NotificationCommonGuid
           ,@NotificationSetupGuid
           ,@ToUserGuid
           ,@EntityGuid
           ,@EntityDisplay
           ,@SendDate
           ,@SendStatus
           ,@Subject
           ,@Body
           ,@AttemptCount
           ,@LastAttempt
           ,GetDate()
           )

--Removes Duplicates
DELETE NotificationAttachments FROM NotificationAttachments
INNER JOIN Notifications
ON Notifications.NotificationCommonGUID = NotificationAttachments.NotificationCommonGUID
WHERE Notifications.NotificationSetupGUID = @NotificationSetupGuid
AND Notifications.EntityGuid = @EntityGuid
AND Notifications.ToUserGuid = @ToUserGuid
AND Notifications.NotificationGuid <> @NotificationGuid
AND Notifications.SendStatus NOT IN ('Sent', 'Ignored')

--Removes Duplicates
DELETE Notifications
WHERE Notifications.NotificationSetupGUID = @NotificationSetupGuid
AND Notifications.EntityGuid = @EntityGuid
AND Notifications.ToUserGuid = @ToUserGuid
AND Notifications.NotificationGuid <> @NotificationGuid
AND Notifications.SendStatus NOT IN ('Sent', 'Ignored')

--Remove Sent attachments
DELETE NotificationAttachments FROM NotificationAttachments
LEFT JOIN Notifications
ON Notifications.NotificationCommonGUID = NotificationAttachments.NotificationCommonGUID
WHERE Notifications.SendStatus = 'Sent' OR Notifications.SendStatus IS NULL
";

            }
        }

        public string UpdateQuery
        {
            get { return Track.GetUpdateQuery(TableName, trackers); }
        }

        #endregion
        #region ILoaderGuid Members

        /// <summary>
        /// Exposes the key to the generic loader, which filters on RecordFieldName; the name is
        /// table-qualified so it can be used against SelectQuery's joined FROM clause.
        /// </summary>
        public Guid RecordGuid
        {
            get { return NotificationGuid; }
            set { NotificationGuid = value; }
        }

        public string RecordFieldName
        {
            get { return "Notifications.NotificationGuid"; }
        }

        #endregion
        #region ILoader, ISelector Members

        /// <summary>
        /// Expects a row shaped like SelectQuery, including the joined NotificationSetups and Users
        /// columns that fill the unsaved properties.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            NotificationGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "NotificationGuid"), Guid.Empty);
            NotificationCommonGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "NotificationCommonGuid"), Guid.Empty);
            NotificationSetupGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "NotificationSetupGuid"), Guid.Empty);
            ToUserGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "ToUserGuid"), Guid.Empty);
            EntityGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "EntityGuid"), Guid.Empty);
            EntityDisplayTrack.InitValue(reader);
            SendDateTrack.InitValue(reader);
            SendStatusTrack.InitValue(reader);
            SubjectTrack.InitValue(reader);
            BodyTrack.InitValue(reader);
            AttemptCountTrack.InitValue(reader);
            LastAttemptTrack.InitValue(reader);
            CreationDateTrack.InitValue(reader);

            //Not Saved
            Module = (Modules.Module)Enum.Parse(typeof(Modules.Module), ReaderUtils.ReadString(reader, "Module"));
            IncludeModule = ReaderUtils.ReadLogicalInt(reader, "IncludeModule");
            ToEmail = ReaderUtils.ReadString(reader, "Email");
        }

        public string SelectQuery
        {
            get
            {
                // Both joins are inner, so a notification whose setup row or recipient user row is
                // missing is not returned by this query.
                return @"
SELECT Notifications.NotificationGuid
      ,Notifications.NotificationCommonGuid
      ,Notifications.NotificationSetupGuid
      ,Notifications.ToUserGuid
      ,Notifications.EntityGuid
      ,Notifications.EntityDisplay
      ,Notifications.SendDate
      ,Notifications.SendStatus
      ,Notifications.Subject
      ,Notifications.Body
      ,Notifications.AttemptCount
      ,Notifications.LastAttempt
      ,Notifications.CreationDate
      ,NotificationSetups.Module
      ,NotificationSetups.IncludeModule
      ,Users.Email
FROM Notifications
INNER JOIN NotificationSetups
ON NotificationSetups.NotificationSetupGuid = Notifications.NotificationSetupGuid
INNER JOIN Users
ON Users.UserGUID = Notifications.ToUserGuid
";
            }
        }

        #endregion
        #region IDeleter Members

        public string GetDeleteQuery(string guidParamName)
        {
            // Attachments are deleted first, while the Notifications row still exists for the
            // join, and only when no other notification shares the same NotificationCommonGuid,
            // since attachments are keyed by the common Guid rather than by notification.
            // guidParamName is concatenated in as a parameter name, so the caller must bind a
            // parameter of that name.
            return @"--Removes Attachments
DELETE [dbo].[NotificationAttachments] FROM [dbo].[NotificationAttachments]
INNER JOIN [dbo].[Notifications]
ON [dbo].[Notifications].[NotificationCommonGuid] = [dbo].[NotificationAttachments].[NotificationCommonGuid]
WHERE [dbo].[Notifications].[NotificationGuid] = @" + guidParamName + @"
AND NOT EXISTS (SELECT 1 FROM [dbo].[Notifications] AS [Others]
    WHERE [Others].[NotificationCommonGuid] = [dbo].[Notifications].[NotificationCommonGuid]
    AND [Others].[NotificationGuid] <> @" + guidParamName + @")

DELETE [dbo].[Notifications] WHERE NotificationGuid =  @" + guidParamName + @"
";
        }

        #endregion
        #region IDeleterEvents Members

        /// <summary>
        /// Deletion is never refused, and no extra work runs before or after it.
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
        /// Key and value are the same tracker; the dictionary only records which fields BeforeSave
        /// chose to audit.
        /// </summary>
        Dictionary<ITrack, ITrack> auditTrackers = new Dictionary<ITrack, ITrack>();
        public void BeforeSave(DbConnection connection, DbTransaction trans)
        {
            // Captured here because IsNew turns false once SetParameters assigns a key. For a new
            // record the dictionary stays empty, so AfterSave writes no entries for it;
            // NotificationCommonGuid and CreationDate are never audited.
            wasNew = IsNew;
            auditTrackers.Clear();

            if (!IsNew)
            {
                auditTrackers.Add(NotificationGuidTrack, NotificationGuidTrack);
                auditTrackers.Add(NotificationSetupGuidTrack, NotificationSetupGuidTrack);
                auditTrackers.Add(ToUserGuidTrack, ToUserGuidTrack);
                auditTrackers.Add(EntityGuidTrack, EntityGuidTrack);
                auditTrackers.Add(EntityDisplayTrack, EntityDisplayTrack);
                auditTrackers.Add(SendDateTrack, SendDateTrack);
                auditTrackers.Add(SendStatusTrack, SendStatusTrack);
                auditTrackers.Add(SubjectTrack, SubjectTrack);
                auditTrackers.Add(BodyTrack, BodyTrack);
                auditTrackers.Add(AttemptCountTrack, AttemptCountTrack);
                auditTrackers.Add(LastAttemptTrack, LastAttemptTrack);
            }
        }

        public void AfterSave(DbConnection connection, DbTransaction trans)
        {
            AuditLogChangeType type = AuditLogChangeType.Update;
            if (wasNew)
                type = AuditLogChangeType.Insert;

            // Each changed field yields at most one audit entry, logged against this
            // notification's Guid with the setup Guid as display text.
            foreach (KeyValuePair<ITrack, ITrack> track in auditTrackers)
            {
                if (track.Key.IsChanged)
                {

                    string newValue = "";
                    string oldValue = "";
                    Guid fieldGuid = Guid.Empty;
                    string fieldDisplay = "";


                    // Old and new values come from the tracker's IAuditValue view; a tracker
                    // without it leaves both empty, so no entry is written for it.
                    if (track.Value is IAuditValue)
                    {
                        IAuditValue ia = (IAuditValue)track.Value;
                        newValue = ia.AuditNewValue;
                        oldValue = ia.AuditOldValue;
                    }
                    if (track.Key is IAuditValue)
                    {
                        IAuditValue ib = (IAuditValue)track.Key;
                        fieldGuid = ib.TagGuid;
                        fieldDisplay = "Notification: " + NotificationSetupGuid.ToString();
                        // ResetInit is called for every changed auditable field, even when the old
                        // and new values turn out equal and nothing is logged.
                        ib.ResetInit();
                    }
                    //Does not audit null -> ''
                    if (newValue != oldValue)
                    {
                        AuditLogEntry.ManualLogEntry(connection, trans, NotificationGuid,
                            type, "Notifications", track.Key.FieldName, oldValue, newValue, fieldGuid, fieldDisplay);
                    }
                }
            }
        }
        #endregion
        #region ILockable Members

        public bool Locked { get; set; }

        /// <summary>
        /// Locks each notification by its Guid string, so all unsaved notifications share one lock
        /// string.
        /// </summary>
        public string LockString
        {
            get { return NotificationGuid.ToString(); }
        }

        #endregion

        #region GetNotificationAttachments
        /// <summary>
        /// Returns only the attachments that were exported, loaded and saved. fileNames receives
        /// every exported path, including ones whose attachment failed, and the sending pass later
        /// deletes those files from disk. Only Incident and DailyLog export anything; any other
        /// module, or IncludeModule being false, gives no files and an empty list.
        /// </summary>
        public List<NotificationAttachment> GetNotificationAttachments(DbConnection connection, DbTransaction trans,
            string directoryLocation, out List<string> fileNames) 
        {
            fileNames = new List<string>();
            if (IncludeModule == false)
                return new List<NotificationAttachment>();

            List<NotificationAttachment> l_OutAttachments = new List<NotificationAttachment>();
            switch (Module)
            {
                case Modules.Module.Incident:
                    // The Incident export also receives the recipient's Guid; the DailyLog export
                    // receives only the entity.
                    fileNames =  Incident.ExportToFiles(connection, trans, directoryLocation, EntityGuid, ToUserGuid);
                    break;
                case Modules.Module.DailyLog:
                    fileNames = DailyLog.ExportToFiles(connection, trans, directoryLocation, EntityGuid);
                    break;
                case Modules.Module.SIN:
                    break;
                case Modules.Module.CID:
                    break;
                case Modules.Module.Dispatch:
                    break;
                case Modules.Module.CustomForm:
                    break;
                default:
                    break;
            }
            foreach (string fileName in fileNames)
            {
                // A failure in loading or saving one file is logged at Debug level and skips that
                // file, leaving it out of the returned list.
                try
                {
                    // Each file becomes an attachment under NotificationCommonGuid, so every
                    // notification with that Guid refers to the same attachment rows.
                    NotificationAttachment attachment = new NotificationAttachment
                    {
                        NotificationCommonGuid = NotificationCommonGuid,
                        Description = "From Notification.GetNotificationAttachments",
                        FileName = fileName
                    };
                    attachment.LoadFromFile(fileName);
                    attachment.Save(connection, trans);
                    attachment.SaveFile(connection, trans);
                    l_OutAttachments.Add(attachment);
                }
                catch (Exception e)
                {
                    ApplicationLogs.AddLog("Notification.GetNotificationAttachments", e.Message + ": " + e.StackTrace, LogLevel.Debug);
                }
            }

            return l_OutAttachments;
        }
        #endregion
    }
}
