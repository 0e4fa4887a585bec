/*
 * Holds one notification setup trigger row in memory. Each column lives in a Track whose IsChanged
 * flag drives the modification check, the update parameters and the audit entries. SetProperties
 * fills the object from a reader over SelectQuery, and SetParameters fills a command for
 * InsertQuery or UpdateQuery. BeforeSave and AfterSave bracket a save and log changed columns of
 * existing records. Deletion is a status update rather than a row removal. The static
 * CheckCondition overloads test a current, original and trigger value under a condition operator
 * for bool, string, Guid and decimal fields.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GalnoBex.Data;
using System.Data.Common;
using System.Threading;

namespace Alravik.VisualCasino.BL.Notifications;

public class NotificationSetupTrigger : ILoaderGuid, ILoader, ISelectQuery, ISaver, IDeleterGuid, IDeleter, IDeleterEvents, ISaverEvents, ILockable
{
    private Track<Guid> NotificationSetupTriggerGuidTrack = new Track<Guid>("NotificationSetupTriggerGuid", true, Guid.Empty, Guid.Empty);
    private Track<Guid> NotificationSetupGuidTrack = new Track<Guid>("NotificationSetupGuid", false, Guid.Empty, Guid.Empty);
    /// <summary>
    /// Enum-backed columns are stored as member names. The getters below parse them back with
    /// Enum.Parse, which throws if the stored text is not a member name.
    /// </summary>
    private Track<string> ActionTrack = new Track<string>("Action", false, NotificationTriggerAction.Add.ToString(), "~WillNeverBeNull~");
    private Track<string> ConditionNameTrack = new Track<string>("ConditionName", false, "", "~WillNeverBeNull~");
    private Track<string> ConditionOperatorTrack = new Track<string>("ConditionOperator", false, NotificationConditionOperator.Equals.ToString(), "~WillNeverBeNull~");
    private Track<string> ConditionValueTrack = new Track<string>("ConditionValue", false, "", "~WillNeverBeNull~");
    private Track<string> ConditionValueNameTrack = new Track<string>("ConditionValueName", false, "", "~WillNeverBeNull~");
    /// <summary>
    /// CreationDateTrack is not added to trackers, so it never becomes a command parameter or
    /// counts toward IsModified. SetProperties still loads it, and the insert stamps the date with
    /// GetDate().
    /// </summary>
    private Track<DateTime> CreationDateTrack = new Track<DateTime>("CreationDate", false, DateTime.Now);
    private Track<Guid> CreatedByTrack = new Track<Guid>("CreatedBy", false, Guid.Empty, Guid.Empty);
    private Track<string> SavableStatusTrack = new Track<string>("SavableStatus", false, SavableStatus.Normal.ToString(), "~WillNeverBeNull~");
    /// <summary>
    /// trackers is the list that IsModified, SetParameters and UpdateQuery walk over. auditTrackers
    /// is rebuilt on each save by BeforeSave.
    /// </summary>
    private List<ITrack> trackers = new List<ITrack>();
    private Dictionary<ITrack, ITrack> auditTrackers = new Dictionary<ITrack, ITrack>();

    public NotificationSetupTrigger()
    {
        trackers.Add(NotificationSetupTriggerGuidTrack);
        trackers.Add(NotificationSetupGuidTrack);
        trackers.Add(ActionTrack);
        trackers.Add(ConditionNameTrack);
        trackers.Add(ConditionOperatorTrack);
        trackers.Add(ConditionValueTrack);
        trackers.Add(ConditionValueNameTrack);
        trackers.Add(CreatedByTrack);
        trackers.Add(SavableStatusTrack);
    }


    public Guid NotificationSetupTriggerGuid { get { return NotificationSetupTriggerGuidTrack.Value; } set { NotificationSetupTriggerGuidTrack.Value = value; } }

    public Guid NotificationSetupGuid { get { return NotificationSetupGuidTrack.Value; } set { NotificationSetupGuidTrack.Value = value; } }

    public NotificationTriggerAction Action { get { return (NotificationTriggerAction)Enum.Parse(typeof(NotificationTriggerAction), ActionTrack.Value); } set { ActionTrack.Value = value.ToString(); } }

    public string ConditionName { get { return ConditionNameTrack.Value; } set { ConditionNameTrack.Value = value; } }

    public NotificationConditionOperator ConditionOperator { get { return (NotificationConditionOperator)Enum.Parse(typeof(NotificationConditionOperator), ConditionOperatorTrack.Value); } set { ConditionOperatorTrack.Value = value.ToString(); } }

    public string ConditionValue { get { return ConditionValueTrack.Value; } set { ConditionValueTrack.Value = value; } }

    public string ConditionValueName { get { return ConditionValueNameTrack.Value; } set { ConditionValueNameTrack.Value = value; } }

    public DateTime CreationDate { get { return CreationDateTrack.Value; } set { CreationDateTrack.Value = value; } }

    public Guid CreatedBy { get { return CreatedByTrack.Value; } set { CreatedByTrack.Value = value; } }

    public SavableStatus SavableStatus { get { return (SavableStatus)Enum.Parse(typeof(SavableStatus), SavableStatusTrack.Value); } set { SavableStatusTrack.Value = value.ToString(); } }

    #region ILoaderGuid Members

    /// <summary>
    /// A record counts as new until it has a non-empty Guid, which SetParameters assigns on the
    /// first save. The setter ignores its value.
    /// </summary>
    public bool IsNew { get { return NotificationSetupTriggerGuid.Equals(Guid.Empty); } set { } }

    /// <summary>
    /// New records always report modified. Otherwise a single changed track in trackers makes it
    /// true.
    /// </summary>
    public bool IsModified
    {
        get
        {
            if (IsNew) return true;
            foreach (ITrack t in trackers)
            {
                if (t.IsChanged)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// For booleans only Equals and AnyChange can match, while LessThan and GretterThan always
    /// return false. AnyChange ignores triggerValue and is true when the current value differs from
    /// the original, e.g. true against false.
    /// </summary>
    public static bool CheckCondition(bool currentValue, bool originalValue, bool triggerValue, NotificationConditionOperator oper)
    {
        switch (oper)
        {
            case NotificationConditionOperator.Equals:
                return currentValue.Equals(triggerValue);
            case NotificationConditionOperator.LessThan:
                return false;
            case NotificationConditionOperator.GretterThan:
                return false;
            case NotificationConditionOperator.AnyChange:
                return (currentValue.Equals(originalValue) == false);
        }
        return false;
    }

    /// <summary>
    /// CompareTo uses the current culture's string ordering, and because of &lt;= and &gt;= both
    /// LessThan and GretterThan also match on equality: "B" against trigger "B" passes either.
    /// currentValue must not be null, since Equals and CompareTo are called on it.
    /// </summary>
    public static bool CheckCondition(String currentValue, String originalValue, String triggerValue, NotificationConditionOperator oper)
    {
        switch (oper)
        {
            case NotificationConditionOperator.Equals:
                return currentValue.Equals(triggerValue);
            case NotificationConditionOperator.LessThan:
                return (currentValue.CompareTo(triggerValue) <= 0);
            case NotificationConditionOperator.GretterThan:
                return (currentValue.CompareTo(triggerValue) >= 0);
            case NotificationConditionOperator.AnyChange:
                return (currentValue.Equals(originalValue) == false);
        }
        return false;
    }

    public static bool CheckCondition(Guid currentValue, Guid originalValue, String triggerValue, NotificationConditionOperator oper)
    {
        Guid tValue = Guid.Empty;
        // A triggerValue that is not a valid Guid, null included, is treated as Guid.Empty instead
        // of failing the check.
        try{
            tValue = new Guid(triggerValue);
        }catch{
            tValue = Guid.Empty;
        }
        switch (oper)
        {
            case NotificationConditionOperator.Equals:
                return currentValue.Equals(tValue);
            // Guid ordering comes from Guid.CompareTo, and as in the string overload both
            // comparisons include equality.
            case NotificationConditionOperator.LessThan:
                return (currentValue.CompareTo(tValue) <= 0);
            case NotificationConditionOperator.GretterThan:
                return (currentValue.CompareTo(tValue) >= 0);
            case NotificationConditionOperator.AnyChange:
                return (currentValue.Equals(originalValue) == false);
        }
        return false;
    }

    public static bool CheckCondition(decimal currentValue, decimal originalValue, String triggerValue, NotificationConditionOperator oper)
    {
        decimal tValue;
        // Unlike the Guid overload, a trigger text that cannot be parsed makes every operator
        // return false, AnyChange included, even though AnyChange never uses the parsed value.
        try
        {
            // Strips "$" and the current culture's group separator before parsing. Under en-US,
            // "$1,250.50" becomes 1250.50.
            tValue = Decimal.Parse(triggerValue.Replace("$", "").Replace(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator, ""));
        }
        catch
        {
            tValue = 0;
            return false;
        }
        switch (oper)
        {
            case NotificationConditionOperator.Equals:
                return currentValue.Equals(tValue);
            case NotificationConditionOperator.LessThan:
                return (currentValue.CompareTo(tValue) <= 0);
            case NotificationConditionOperator.GretterThan:
                return (currentValue.CompareTo(tValue) >= 0);
            case NotificationConditionOperator.AnyChange:
                return (currentValue.Equals(originalValue) == false);
        }
        return false;
    }
    #endregion

    #region ISaver Members

    public void SetParameters(DbCommand command)
    {
        // isNew is captured before the Guid is assigned, because afterwards IsNew reads false and
        // the loop below would skip unchanged tracks of the new record.
        bool isNew = IsNew;

        if (isNew)
            NotificationSetupTriggerGuid = Guid.NewGuid();
        else
        {
            //если нет изменений не обновляем ничего.
            if (Track.HasUpdateValues(trackers) == false)
                return;
        }

        // A new record gets a parameter for every track. An existing one gets parameters only for
        // changed tracks plus any track whose IsPrimary is set, whatever its state. For example,
        // editing just ConditionValue adds that parameter and the primary ones.
        foreach (ITrack tr in trackers)
        {
            if (tr.IsChanged || isNew)
                tr.AddParameter(command);
            else if (tr.IsPrimary && !isNew)
                tr.AddParameter(command);
        }
    }

    public string InsertQuery
    {
        get
        {
            // Every listed column except CreationDate takes a parameter named after it.
            // CreationDate is set on the server with GetDate().
            return @"
INSERT INTO [dbo].[NotificationSetupTriggers]
           ([NotificationSetupTriggerGuid]
           ,[NotificationSetupGuid]
           ,[Action]
           ,[ConditionName]
           ,[ConditionOperator]
           ,[ConditionValue]
           ,[ConditionValueName]
           ,[CreationDate]
           ,[CreatedBy]
           ,[SavableStatus])
     VALUES
           (@NotificationSetupTriggerGuid
           ,@NotificationSetupGuid
           ,@Action
           ,@ConditionName
           ,@ConditionOperator
           ,@ConditionValue
           ,@ConditionValueName
           ,GetDate()
           ,@CreatedBy
           ,@SavableStatus
)
";
        }
    }

    public string UpdateQuery
    {
        // Built by Track.GetUpdateQuery from TableName and trackers rather than written out like
        // InsertQuery.
        get { return Track.GetUpdateQuery(TableName, trackers); }
    }
    #endregion

    #region ILoader Members

    public Guid RecordGuid { get { return NotificationSetupTriggerGuid; } set { NotificationSetupTriggerGuid = value; } }

    /// <summary>
    /// Qualified with the table name, matching the column prefix used in the joined SelectQuery.
    /// </summary>
    public string RecordFieldName { get { return "NotificationSetupTriggers.NotificationSetupTriggerGuid"; } }

    /// <summary>
    /// Public, static and writable. UpdateQuery reads it on each call.
    /// </summary>
    public static string TableName = "NotificationSetupTriggers";

    public void SetProperties(DbDataReader reader)
    {
        // The two Guid columns go through ReaderUtils.ReadGuid with Guid.Empty as the extra
        // argument. The remaining tracks read their own columns from the reader.
        NotificationSetupTriggerGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "NotificationSetupTriggerGuid"), Guid.Empty);

        NotificationSetupGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "NotificationSetupGuid"), Guid.Empty);

         ActionTrack.InitValue(reader);

         ConditionNameTrack.InitValue(reader);

         ConditionOperatorTrack.InitValue(reader);

         ConditionValueTrack.InitValue(reader);

         ConditionValueNameTrack.InitValue(reader);

         CreationDateTrack.InitValue(reader);

         CreatedByTrack.InitValue(reader);

         SavableStatusTrack.InitValue(reader);
    }

    public String SelectQuery
    {
        get
        {
            // The INNER JOIN drops triggers with no matching NotificationSetups row. It also lets
            // search criteria filter on the parent's Module and SavableStatus columns.
            return @"
SELECT NotificationSetupTriggers.NotificationSetupTriggerGuid
      ,NotificationSetupTriggers.NotificationSetupGuid
      ,NotificationSetupTriggers.Action
      ,NotificationSetupTriggers.ConditionName
      ,NotificationSetupTriggers.ConditionOperator
      ,NotificationSetupTriggers.ConditionValue
      ,NotificationSetupTriggers.ConditionValueName
      ,NotificationSetupTriggers.CreationDate
      ,NotificationSetupTriggers.CreatedBy
      ,NotificationSetupTriggers.SavableStatus
  FROM NotificationSetupTriggers
INNER JOIN NotificationSetups
ON NotificationSetups.NotificationSetupGUID = NotificationSetupTriggers.NotificationSetupGUID
";
        }
    }
    #endregion

    #region IDeleter Members

    public String GetDeleteQuery(String guidParamName)
    {
        // This is a soft delete: the row stays and its SavableStatus is set to the Deleted name.
        // guidParamName is passed without the '@', which is prepended here.
        return "UPDATE [dbo].[NotificationSetupTriggers] SET SavableStatus = '" + SavableStatus.Deleted.ToString() + "' WHERE NotificationSetupTriggerGuid =  @" + guidParamName;
    }

    public bool CanDelete(out String reason, DbConnection connection, DbTransaction trans)
    {
        // No checks are made, so deletion is always allowed with an empty reason.
        reason = "";

        return true;
    }

    //что то делаем до того как объект будет удален.
    public void BeforeDelete(DbConnection connection, DbTransaction trans)
    {

    }

    //что то делаем после того как объект был удален.
    public void AfterDelete(DbConnection connection, DbTransaction trans)
    {

    }
    #endregion

    #region ISaverEvents Members

    /// <summary>
    /// Carries the new-record state from BeforeSave to AfterSave, so AfterSave depends on
    /// BeforeSave having run first in the same save.
    /// </summary>
    private bool wasNew = false;

    public void BeforeSave(DbConnection connection, DbTransaction trans)
    {
        // Taken here because SetParameters gives a new record its Guid, after which IsNew reads
        // false.
        wasNew = IsNew;

        // Clearing first matters because Dictionary.Add throws on a key already present from a
        // previous save.
        auditTrackers.Clear();

        // Only existing records get audit tracks. A first save leaves the dictionary empty, so
        // AfterSave logs nothing for it.
        if (IsNew == false)
        {
            //можно список по которому будет сохранено в аудит - изменить при необходимости.
            auditTrackers.Add(NotificationSetupTriggerGuidTrack, NotificationSetupTriggerGuidTrack);
            auditTrackers.Add(NotificationSetupGuidTrack, NotificationSetupGuidTrack);
            auditTrackers.Add(ActionTrack, ActionTrack);
            auditTrackers.Add(ConditionNameTrack, ConditionNameTrack);
            auditTrackers.Add(ConditionOperatorTrack, ConditionOperatorTrack);
            auditTrackers.Add(ConditionValueTrack, ConditionValueTrack);
            auditTrackers.Add(ConditionValueNameTrack, ConditionValueNameTrack);
            auditTrackers.Add(CreatedByTrack, CreatedByTrack);
            auditTrackers.Add(SavableStatusTrack, SavableStatusTrack);
        }
    }

    public void AfterSave(DbConnection connection, DbTransaction trans)
    {
        // An existing record whose status is Deleted is logged as a delete, and any other existing
        // record as an update.
        AuditLogChangeType type = AuditLogChangeType.Update;
        if (wasNew)
            type = AuditLogChangeType.Insert;
        else if (this.SavableStatus == SavableStatus.Deleted)
            type = AuditLogChangeType.Delete;

        // Each key maps to itself, so key and value are the same track. The value supplies the
        // audit strings, and the key supplies IsChanged, FieldName and ResetInit. The strings are
        // read before ResetInit is called on that same object.
        foreach (KeyValuePair<ITrack, ITrack> pair in auditTrackers)
        {
            if (pair.Key.IsChanged)
            {
                String newValue = "", oldValue = "", relatedGuidName = "";
                Guid relatedRecordGuid = Guid.Empty;

                if (pair.Value is IAuditValue)
                {
                    IAuditValue av = (IAuditValue)pair.Value;
                    newValue = av.AuditNewValue;
                    oldValue = av.AuditOldValue;
                }
                if (pair.Key is IAuditValue)
                {
                    IAuditValue av = (IAuditValue)pair.Key;
                    relatedRecordGuid = NotificationSetupGuid;
                    // Example: Action Add with ConditionName "Amount" gives "Notification Setup
                    // Trigger: Add Amount".
                    relatedGuidName = "Notification Setup Trigger: " + Action.ToString() + " " + ConditionName;
                    av.ResetInit();
                }

                // No entry is written for a changed track whose audit strings are equal, or one
                // that is not an IAuditValue, where both strings stay empty.
                if (newValue != oldValue)
                    AuditLogEntry.ManualLogEntry(connection, trans, NotificationSetupTriggerGuid, type, "NotificationSetupTriggers", pair.Key.FieldName, oldValue, newValue, relatedRecordGuid, relatedGuidName);
            }
        }
    }
    #endregion

    #region ILockable Members

    /// <summary>
    /// Plain flag with no effect inside this class. LockString keys the lock by the record Guid.
    /// </summary>
    public bool Locked { get; set; }

    public String LockString { get { return NotificationSetupTriggerGuid.ToString(); } }

    #endregion
}
