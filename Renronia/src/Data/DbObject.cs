/*
 * Base class for entities stored as one database row, with their state tracked by three flags:
 * InDatabase, IsModified and IsDeleted. Fetch and GetList run a query and hand the current reader
 * row to SetPropertiesWithReader. Save collects column values from AddFieldValues into a
 * FieldValuesList and executes the generated statement with the record's Guid bound to @RecordID.
 * Subclasses override the virtual child and pre-save methods, and CommitChanges has to follow a
 * write for the flags to describe the stored row. Record locks go through SqlLocker using a tag
 * built from the table and the id.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Renronia.Data
{
    /// <summary>
    /// Base of the table-backed entities: one row of TableName keyed by the Guid column
    /// RecordIDFieldName. Subclasses read their columns in SetPropertiesWithReader and write them in
    /// AddFieldValues; Save turns those values into an INSERT (not yet in the database), an UPDATE
    /// (modified) or a DELETE (IsDeleted).
    /// </summary>
    public abstract class DbObject
    {
        /// <summary>
        /// These back TableName and RecordIDFieldName, which are concatenated straight into the
        /// generated SQL text.
        /// </summary>
        protected string tableName;
        protected string recordIDFieldName;

        public string TableName { get { return tableName; } set { tableName = value; } }
        public string RecordIDFieldName { get { return recordIDFieldName; } set { recordIDFieldName = value; } }
        public Guid RecordID { get; set; }
        public bool InDatabase { get; set; }
        public bool IsModified { get; set; }
        public bool IsDeleted { get; set; }

        protected DbObject()
        {
            // Clear is virtual, so an override runs here before the subclass constructor body. A
            // new object starts modified and not in the database, so its first Save inserts it.
            Clear();
            IsModified = true;
            InDatabase = false;
        }

        /// <summary>
        /// Resets the values; a cleared object gets a new RecordID.
        /// </summary>
        public virtual void Clear()
        {
            RecordID = Guid.NewGuid();
            IsDeleted = false;
        }

        public virtual void SetPropertiesWithReader(DbDataReader reader)
        {
            // The key column is read by RecordIDFieldName, so that name must be set before any
            // fetch. Overrides should call this base so the flags mark the object as stored and
            // unchanged.
            RecordID = SQLUtils.ReadGuid(reader, RecordIDFieldName);
            InDatabase = true;
            IsModified = false;
            IsDeleted = false;
        }

        protected virtual void AddFieldValues(FieldValuesList values)
        {
            // Overrides add their own columns to the same list, and that list produces both the
            // INSERT and the UPDATE text.
            values.AddFieldValue(RecordIDFieldName, RecordID);
        }

        protected virtual void BeforeSave(DbConnection connection) { }
        protected virtual void BeforeSave(DbConnection connection, DbTransaction trans) { }
        protected virtual void SaveChildren(DbConnection connection, DbTransaction trans, bool commitChanges) { }
        protected virtual void DeleteChildren(DbConnection connection, DbTransaction trans, bool commitChanges) { }
        public virtual void FetchChildren(DbConnection connection, DbTransaction trans) { }
        public virtual void CommitChildren() { }

        public virtual bool CanDelete(DbConnection connection, DbTransaction trans, out string noDeleteReason)
        {
            // The base allows every delete; an override returns false and sets noDeleteReason to
            // refuse one.
            noDeleteReason = "";
            return true;
        }

        public void SetModifiedFlag()
        {
            IsModified = true;
        }

        /// <summary>
        /// Called once the saved values are committed: the flags now describe the stored row.
        /// </summary>
        public void CommitChanges()
        {
            // A deleted object ends with InDatabase false and a modified one with InDatabase true,
            // while an unmodified, undeleted object keeps its value. IsDeleted stays set, so a
            // later Save of that object issues nothing.
            if (IsDeleted)
                InDatabase = false;
            else if (IsModified)
                InDatabase = true;
            IsModified = false;
            CommitChildren();
        }

        public bool Fetch(DbConnection connection, string sql)
        {
            return Fetch(connection, null, sql);
        }

        /// <summary>
        /// Loads the first row the query returns; false when there is none. Children are not
        /// fetched.
        /// </summary>
        public bool Fetch(DbConnection connection, DbTransaction trans, string sql)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                // trans may be null for work outside a transaction.
                command.Transaction = trans;
                command.CommandText = sql;
                return Fetch(command);
            }
        }

        public bool Fetch(DbConnection connection, DbTransaction trans, Guid recordId, string selectFrom)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // The WHERE clause goes on a new line after selectFrom, so selectFrom needs no
                // WHERE of its own and must expose the table under TableName. For example,
                // "Customer" with key "CustomerID" yields "WHERE Customer.CustomerID = @RecordID".
                command.CommandText = selectFrom + "\r\nWHERE " + TableName + "." + RecordIDFieldName + " = @RecordID";
                SQLUtils.AddParameter(command, "@RecordID", recordId);
                return Fetch(command);
            }
        }

        private bool Fetch(DbCommand command)
        {
            using (DbDataReader reader = command.ExecuteReader())
            {
                // Only the first row is used; the using block closes the reader with any further
                // rows unread.
                if (!reader.Read())
                    return false;
                SetPropertiesWithReader(reader);
                return true;
            }
        }

        public void Save(DbConnection connection)
        {
            Save(connection, null, true);
        }

        public void Save(DbConnection connection, DbTransaction trans)
        {
            Save(connection, trans, true);
        }

        /// <summary>
        /// Deletes the row (children first) when IsDeleted; else writes the row when modified,
        /// then the children. commitChanges marks everything as stored afterwards.
        /// </summary>
        public void Save(DbConnection connection, DbTransaction trans, bool commitChanges)
        {
            if (IsDeleted)
            {
                // A new object marked deleted never reaches the database; only its flags are
                // committed below.
                if (InDatabase)
                {
                    // Children are deleted before the parent row, which matters when child rows
                    // reference it.
                    DeleteChildren(connection, trans, commitChanges);
                    Execute(connection, trans, "DELETE FROM " + TableName + " WHERE " + RecordIDFieldName + " = @RecordID");
                }
            }
            else
            {
                if (IsModified)
                {
                    BeforeSave(connection, trans);
                    // Construction and Clear already assign a new Guid; this covers a RecordID set
                    // to Guid.Empty from outside before the first insert.
                    if (!InDatabase && RecordID == Guid.Empty)
                        RecordID = Guid.NewGuid();
                    FieldValuesList values = new FieldValuesList();
                    AddFieldValues(values);
                    // InDatabase picks the statement: true gives an UPDATE keyed by @RecordID, and
                    // false gives an INSERT of the listed fields.
                    Execute(connection, trans, InDatabase
                        ? values.GetUpdateSql(TableName, RecordIDFieldName + " = @RecordID")
                        : values.GetInsertSql(TableName));
                }
                // Children are saved even when the parent is unmodified, so changes that exist
                // only in child records are still written.
                SaveChildren(connection, trans, commitChanges);
            }
            // With commitChanges false the flags stay as they are, so a caller can save several
            // objects in one transaction and call CommitChanges after committing it. If a
            // statement throws, this line is not reached.
            if (commitChanges)
                CommitChanges();
        }

        private void Execute(DbConnection connection, DbTransaction trans, string sql)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = sql;
                // @RecordID is bound on every command, including INSERT text that may not refer to
                // it.
                SQLUtils.AddParameter(command, "@RecordID", RecordID);
                command.ExecuteNonQuery();
            }
        }

        private string LockString
        {
            // The tag joins the table and the id, such as "Customer:" followed by the Guid, so
            // equal Guids in different tables give different tags.
            get { return SqlLocker.GetTaggedLockString(TableName + ":" + RecordID.ToString()); }
        }

        public bool Lock(DbConnection connection, ref LockResult lockResult, ref string message)
        {
            return Lock(connection, null, ref lockResult, ref message);
        }

        /// <summary>
        /// Takes an exclusive session application lock on this record, without waiting.
        /// </summary>
        public bool Lock(DbConnection connection, DbTransaction trans, ref LockResult lockResult, ref string message)
        {
            lockResult = SqlLocker.GetAppLock(connection, trans, LockString, LockMode.Exclusive, LockOwner.Session, 0);
            message = SqlLocker.GetLockMessage(lockResult);
            // Success is a non-negative lockResult; message is filled from SqlLocker on both
            // outcomes.
            return lockResult >= 0;
        }

        public void Unlock(DbConnection connection)
        {
            Unlock(connection, null);
        }

        public void Unlock(DbConnection connection, DbTransaction trans)
        {
            // The release uses the same tag and owner as Lock, through LockString and
            // LockOwner.Session.
            SqlLocker.ReleaseLock(connection, trans, LockString, LockOwner.Session);
        }

        public static DbObjectList<T> GetList<T>(DbConnection connection, DbTransaction trans, string sql) where T : DbObject, new()
        {
            DbObjectList<T> list = new DbObjectList<T>();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = sql;
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each row gets a fresh T, whose constructor assigns a new RecordID and
                        // flags that SetPropertiesWithReader then overwrites from the row.
                        T item = new T();
                        item.SetPropertiesWithReader(reader);
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        public static void SaveList<T>(DbConnection connection, IEnumerable<T> list) where T : DbObject
        {
            SaveList(connection, null, list, true);
        }

        public static void SaveList<T>(DbConnection connection, DbTransaction trans, IEnumerable<T> list, bool commitChanges) where T : DbObject
        {
            // Items are saved in list order; whether they succeed or fail together depends on
            // trans.
            foreach (T item in list)
                item.Save(connection, trans, commitChanges);
        }
    }

    /// <summary>
    /// The list GetList returns: read as List&lt;T&gt;, or copied into a List&lt;object&gt;.
    /// </summary>
    public class DbObjectList<T> : List<T> where T : DbObject
    {
        public static implicit operator List<object>(DbObjectList<T> list)
        {
            // The conversion builds a separate List<object>, so later adds or removes on either
            // list do not affect the other.
            return new List<object>(list);
        }
    }
}
