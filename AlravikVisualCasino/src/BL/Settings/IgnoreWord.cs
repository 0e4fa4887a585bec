/*
 * Represents one row of the IgnoreWords table, a word for spellcheck to ignore, and implements the
 * loader, select, saver, deleter, change-tracking and lock interfaces for it. Each column lives in
 * a Track object. IsModified and SetParameters ask these trackers which columns changed since the
 * row was loaded or created. Static helpers check for another row with the same name, create a
 * "New Ignore Word n" row numbered after the existing ones, and add or reactivate a word by name
 * in one SQL batch. IgnoreWordComparer orders records by name with a numeric-aware string
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data.Common;
using GalnoBex.Data;
using Renronia.Data;

namespace Alravik.VisualCasino.BL.Settings
{
    //There is no IAccessRights because it is covered under the Settings_SettingValues (Views, Add, Edit)
    public class IgnoreWord : ILoader, ISelectQuery, ILoaderGuid, ISaver, IDeleterGuid, ITrackChange, ILockable
    {
        public const string TableName = "IgnoreWords";

        #region ILoaders
        public string Entity { get { return "Spellcheck Ignore"; } }
        #endregion

        #region properties from Record
        public Guid RecordGuid
        {
            get { return this.IgnoreWordGuid; }
            set { this.IgnoreWordGuid = value; }
        }

        public string RecordFieldName
        {
            get { return "IgnoreWords.IgnoreWordGuid"; }
        }
        private Track<Guid> IgnoreWordGuidTrack = new Track<Guid>("IgnoreWordGuid", true, Guid.Empty, Guid.Empty);
        private Track<String> IgnoreWordNameTrack = new Track<String>("IgnoreWordName", false, String.Empty);
        private Track<Boolean?> IsActiveTrack = new Track<Boolean?>("IsActive", false, true);

        /// <summary>
        /// The constructor registers all three trackers, and this list's order is the order in
        /// which SetParameters adds parameters.
        /// </summary>
        private List<ITrack> trackers = new List<ITrack>();
        public IgnoreWord()
        {
            // A fresh object counts as new until SetProperties loads a row with a non-empty key.
            IsNew = true;
            trackers.Add(IgnoreWordGuidTrack);
            trackers.Add(IgnoreWordNameTrack);
            trackers.Add(IsActiveTrack);
        }

        public override string ToString()
        {
            return this.IgnoreWordName;
        }
        #endregion

        #region properties

        public String IgnoreWordName
        {
            get { return IgnoreWordNameTrack.Value; }
            set { IgnoreWordNameTrack.Value = value; }
        }

        public Boolean IsActive
        {
            // Unwraps the nullable tracked value, so reading it throws InvalidOperationException
            // if the tracker holds null.
            get { return IsActiveTrack.Value.Value; }
            set { IsActiveTrack.Value = value; }
        }

        public Guid IgnoreWordGuid
        {
            get { return IgnoreWordGuidTrack.Value; }
            set { IgnoreWordGuidTrack.Value = value; }
        }

        #endregion

        #region ISelectQuery
        /// <summary>
        /// Column list shared by GetSelectQuery. Callers append their own WHERE clause after the
        /// FROM line.
        /// </summary>
        public static String GetSelectList()
        {
            return
                "IgnoreWords.IgnoreWordGuid\r\n" +
                ", IgnoreWords.IgnoreWordName\r\n" +
                ", IgnoreWords.IsActive\r\n";
        }

        public static String GetSelectQuery()
        {
            return
                "SELECT " + GetSelectList() + "\r\n" +
                "FROM IgnoreWords\r\n";
        }

        public string SelectQuery
        {
            get { return GetSelectQuery(); }
        }
        #endregion

        public void SetProperties(System.Data.Common.DbDataReader reader)
        {
            IgnoreWordGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "IgnoreWordGuid"));
            IgnoreWordNameTrack.InitValue(ReaderUtils.ReadString(reader, "IgnoreWordName"));
            IsActiveTrack.InitValue(ReaderUtils.ReadLogicalInt(reader, "IsActive"));

            // After loading, the record is treated as new only if the key read is Guid.Empty.
            IsNew = IgnoreWordGuid.Equals(Guid.Empty);
        }

        #region ISaver
        public bool IsNew { get; set; }
        public bool IsModified
        {
            get
            {
                // True as soon as any single tracker reports a change.
                foreach (ITrack track in trackers)
                {
                    if (track.IsChanged)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// For a new record every column becomes a parameter. For an existing one, unchanged
        /// columns are skipped but the primary key is still added. Example: after renaming a loaded
        /// word, IgnoreWordGuid and IgnoreWordName are added but IsActive is not.
        /// </summary>
        public void SetParameters(DbCommand command)
        {
            foreach (ITrack track in trackers)
            {
                if (!track.IsChanged && !IsNew)
                {
                    if (!track.IsPrimary)
                        continue;
                }
                track.AddParameter(command);
            }
        }

        public String InsertQuery
        {
            get
            {
                // Reading this getter has a side effect: a new record with an empty key gets a
                // fresh Guid here. It must therefore be read before SetParameters for that key to
                // be sent.
                if (IsNew && IgnoreWordGuid.Equals(Guid.Empty))
                    IgnoreWordGuid = Guid.NewGuid();
                return Track.GetInsertQuery(TableName, trackers);
            }
        }
        public String UpdateQuery { get { return Track.GetUpdateQuery(TableName, trackers); } }
        #endregion

        #region IDeleter
        /// <summary>
        /// Deletion is never blocked, and reason is always left empty.
        /// </summary>
        public bool CanDelete(out String reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            {
                return true;
            }
        }

        public string GetDeleteQuery(string guidParamName)
        {
            // The caller supplies the parameter name, and "@" is added in front of it.
            return "\r\nDELETE FROM IgnoreWords WHERE IgnoreWordGuid = @" + guidParamName + "\r\n";
        }
        #endregion

        #region ILockable
        public bool Locked { get; set; }

        /// <summary>
        /// The lock key is the record's Guid as text.
        /// </summary>
        public string LockString { get { return IgnoreWordGuid.ToString(); } }
        #endregion

        /// <summary>
        /// Returns true when any row whose key differs from typeGuid has the trimmed name. Passing
        /// the record's own key keeps it from matching itself.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, String name, Guid typeGuid)
        {
            IgnoreWord ignoreWord = new IgnoreWord();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                command.CommandText = ignoreWord.SelectQuery + "\r\n" +
                    "WHERE IgnoreWords.IgnoreWordName = " + name.Trim().ToQuotedString() + "\r\n" +
                    "AND IgnoreWords.IgnoreWordGuid <> " + typeGuid.ToQuotedString();
                using (DbDataReader dataReader = command.ExecuteReader())
                {
                    return dataReader.Read();
                }
            }
        }

        public static IgnoreWord GenerateNew(DbConnection connection, DbTransaction trans)
        {
            String baseName = "New Ignore Word";

            // SUBSTRING is 1-based, so position 16 is the space after the 15-character base name.
            // Example: "New Ignore Word 12" yields " 12", which Trim turns into "12".
            int typeOffset = baseName.Length + 1; //account for space
            int newNumber = 1;

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                // Names are ranked longest first and then by suffix text, so "New Ignore Word 10"
                // beats "New Ignore Word 9", which text order alone would rank higher. Only the
                // top row is read.
                command.CommandText =
                    "SELECT Top 1 SUBSTRING(IgnoreWordName, " + typeOffset.ToString() + ", 10) AS TypeNumber\r\n" +
                    "FROM IgnoreWords\r\n" +
                    "WHERE IgnoreWordName LIKE " + (baseName + "%").ToQuotedString() + "\r\n" +
                    "ORDER BY LEN(IgnoreWordName) DESC, \r\n" +
                    "SUBSTRING(IgnoreWordName, " + typeOffset.ToString() + ", 10) DESC";

                using (DbDataReader reader = command.ExecuteReader())
                {
                    // When no name starts with the base, newNumber keeps its value of 1.
                    if (reader.Read())
                    {
                        String numValue = reader.ReadString("TypeNumber").Trim();
                        // A numeric suffix is incremented: 9 becomes 10. A non-numeric suffix of n
                        // characters gives 10^n, at most 10^9, so "abc" gives 1000. An empty suffix (the bare
                        // base name) gives 1.
                        if (!Int32.TryParse(numValue, out newNumber))
                        {
                            String tens = "1";
                            for (Int32 i = 0; i < numValue.Length && i < 9; i++)
                            {
                                tens += "0";
                            }
                            newNumber = Int32.Parse(tens);
                        }
                        else
                            newNumber++;
                    }
                }
            }


            // The new word is active and is inserted at once, in the caller's transaction.
            IgnoreWord it = new IgnoreWord() { IgnoreWordName = baseName + " " + newNumber.ToString(), IsActive = true };
            it.Insert(connection, trans);
            return it;
        }

        /// <summary>
        /// Inserts the word, or sets IsActive = 1 if a row with that exact name exists, in one
        /// batch with the word passed as a parameter. It runs on its own factory connection with no
        /// transaction.
        /// </summary>
        internal static void AddNew(IDbConnectionFactory dbConnectionFactory, string errorWord)
        {
            string query = @"IF NOT EXISTS (SELECT * FROM IgnoreWords
                    WHERE IgnoreWordName = @IgnoreWord)
                    BEGIN
                       INSERT INTO IgnoreWords (IgnoreWordGuid, IgnoreWordName, IsActive)
                       VALUES (newID(), @IgnoreWord, 1)
                    END
                    ELSE
                    BEGIN
                        UPDATE IgnoreWords SET IsActive = 1
                        WHERE IgnoreWords.IgnoreWordName = @IgnoreWord
                    END
";

            DbConnection connection = dbConnectionFactory.CreateConnection();
            try
            {
                Dictionary<String, Object> parameters = new Dictionary<String, Object>();
                parameters.Add("IgnoreWord", errorWord);
                connection.ExecuteNonQuery(null, query, parameters);
            }
            finally
            {
                dbConnectionFactory.DisposeConnection(connection);
            }
        }
    }

    public class IgnoreWordComparer : IComparer<IgnoreWord>
    {
        /// <summary>
        /// A null item sorts after any non-null one; two non-null items compare by name with
        /// NumericStringComparer.
        /// </summary>
        public int Compare(IgnoreWord x, IgnoreWord y)
        {
            if (x == null && y != null)
                return 1;
            else if (y == null && x != null)
                return -1;
            else
            {
                return new GalnoBex.Utils.NumericStringComparer().Compare(x.IgnoreWordName, y.IgnoreWordName);
            }
        }
    }


}
