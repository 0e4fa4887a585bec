/*
 * Represents one dispatch type record mapped to the DispatchTypes table, with a tracked key, name
 * and active flag. The three Track fields in trackers feed IsModified, SetParameters and the
 * insert and update text that Track builds, while SetProperties loads a row shaped by
 * GetSelectList. Static helpers check for a duplicate name, create a numbered placeholder type,
 * and fetch a type by name. CanDelete refuses deletion while any dispatch still refers to the
 * type.
 */
using Renronia.Data;
using GalnoBex.Data;
using GalnoBex.Utils;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Web;

namespace Alravik.VisualCasino.BL
{
    // The Type of a Dispatch; i.e.
    // "Site Security", "Surveillance", etc.

    public class DispatchType : ILoader, ISelectQuery, ILoaderGuid, ISaver, IDeleterGuid, IDeleter, ITrackChange, ILockable
    {
        public const string TableName = "DispatchTypes";

        #region ILoaderGuid

        public string Entity
        {
            get { return "Dispatch Type"; }
        }

        /// <summary>
        /// Aliases DispatchTypeGuid, so both names read and write the same tracked key.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return DispatchTypeGuid;
            }
            set
            {
                DispatchTypeGuid = value;
            }
        }

        #endregion

        private Track<Guid> DispatchTypeGuidTrack = new Track<Guid>("DispatchTypeGuid", true, Guid.Empty, Guid.Empty);
        private Track<String> DispatchTypeNameTrack = new Track<String>("DispatchTypeName", false, "", null);
        /// <summary>
        /// Starts as true, so a new type counts as active unless changed.
        /// </summary>
        private Track<bool?> IsActiveTrack = new Track<bool?>("IsActive", false, true, null);
        /// <summary>
        /// Holds the three trackers in the order the constructor adds them; SetParameters and the
        /// query builders walk this list.
        /// </summary>
        private List<ITrack> trackers = new List<ITrack>();

        public DispatchType()
        {
            IsNew = true;
            trackers.Add(DispatchTypeGuidTrack);
            trackers.Add(DispatchTypeNameTrack);
            trackers.Add(IsActiveTrack);
        }

        /// <summary>
        /// Returns a formatted description
        /// </summary>
        public override string ToString()
        {
            return DispatchTypeName;
        }

        public String DispatchTypeName
        {
            get { return DispatchTypeNameTrack.Value; }
            set { DispatchTypeNameTrack.Value = value; }
        }


        public bool IsActive
        {
            // Value.Value throws InvalidOperationException if the tracked value is null.
            get { return IsActiveTrack.Value.Value; }
            set { IsActiveTrack.Value = value; }
        }

        public Guid DispatchTypeGuid
        {
            get { return DispatchTypeGuidTrack.Value; }
            set { DispatchTypeGuidTrack.Value = value; }
        }

        public string RecordFieldName
        {
            get { return "DispatchTypes.DispatchTypeGuid"; }
        }

        public static string GetSelectList()
        {
            return "DispatchTypes.DispatchTypeGuid\r\n"
                    + ", DispatchTypes.DispatchTypeName\r\n"
                    + ", DispatchTypes.IsActive\r\n";
        }

        public static string GetSelectQuery()
        {
            // Has no WHERE clause, so callers append their own WHERE directly.
            return "SELECT " + GetSelectList() + "\r\nFROM DispatchTypes\r\n";
        }

        public string SelectQuery
        {
            get { return GetSelectQuery(); }
        }

        public void SetProperties(DbDataReader reader)
        {
            DispatchTypeGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "DispatchTypeGuid"));
            DispatchTypeNameTrack.InitValue(ReaderUtils.ReadString(reader, "DispatchTypeName"));
            // The flag is read with ReadLogicalInt into the nullable tracker.
            IsActiveTrack.InitValue(ReaderUtils.ReadLogicalInt(reader, "IsActive"));
            // A row with an empty key is still treated as new.
            IsNew = DispatchTypeGuid.Equals(Guid.Empty);
        }

        public bool IsNew { get; set; }

        public bool IsModified
        {
            get
            {
                foreach (var tracker in trackers)
                {
                    if (tracker.IsChanged) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A new type sends all three trackers; an existing one sends its key plus only the changed
        /// non-key trackers.
        /// </summary>
        public void SetParameters(DbCommand command)
        {
            foreach (var tracker in trackers)
            {
                if (tracker.IsChanged || IsNew)
                {
                    if (!tracker.IsPrimary)
                    {
                        tracker.AddParameter(command);
                        continue;
                    }
                }
                if (tracker.IsPrimary)
                {
                    tracker.AddParameter(command);
                }
            }
        }

        public string InsertQuery
        {
            get
            {
                // Reading this property assigns a fresh Guid to a new record with an empty key, so
                // the key is set once the insert text is produced.
                if (IsNew)
                {
                    if (DispatchTypeGuid.Equals(Guid.Empty))
                    {
                        DispatchTypeGuid = Guid.NewGuid();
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

        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            // A single referencing dispatch is enough to refuse deletion, hence Top 1. The result
            // is false with a reason when one is found, and true with an empty reason otherwise.
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = "SELECT Top 1 * FROM Dispatches\r\n"
                                        + "WHERE DispatchTypeGuid = @DispatchTypeGuid\r\n";
                ConnectionUtils.AddParameter(command, "DispatchTypeGuid", DispatchTypeGuid);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        reason = "There are Dispatches that are using this Dispatch Type";
                        return false;
                    }
                    else
                    {
                        reason = "";
                        return true;
                    }
                }
            }
        }

        public string GetDeleteQuery(string guidParamName)
        {
            // The caller supplies the parameter name and must add a parameter under that same
            // name.
            return "\r\nDELETE FROM DispatchTypes WHERE DispatchTypeGuid = @" + guidParamName + "\r\n";
        }

        public bool Locked { get; set; }

        public string LockString
        {
            // The key's string form serves as the lock identifier.
            get { return DispatchTypeGuid.ToString(); }
        }

        #region TypeFunctions

        /// <summary>
        /// Looks for another type with the same trimmed name. Excluding typeGuid keeps a record
        /// from matching itself when it is saved under its own name, and a new record can pass
        /// Guid.Empty. Calling Trim on a null name throws NullReferenceException.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid typeGuid)
        {
            DispatchType typeCheck = new DispatchType();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = typeCheck.SelectQuery + "\r\n"
                                        + "WHERE DispatchTypes.DispatchTypeName = @DispatchTypeName"
                                        + "\r\nAND DispatchTypes.DispatchTypeGuid <> @TypeGuid";
                ConnectionUtils.AddParameter(command, "DispatchTypeName", name.Trim());
                ConnectionUtils.AddParameter(command, "TypeGuid", typeGuid);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }

        public static DispatchType GenerateNew(DbConnection connection, DbTransaction trans)
        {
            string nameBase = "New Dispatch Type";
            // nameBase is 17 characters, so position 18 is the space before the number in a name
            // like "New Dispatch Type 9"; SUBSTRING takes up to ten characters from there, and
            // Trim drops the space.
            int nameBasePos = nameBase.Length + 1;
            int nextNum = 1;
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText =
                    "SELECT Top 1 SUBSTRING(DispatchTypeName, " + nameBasePos.ToString() + ", 10) AS TypeNumber\r\n"
                    + "FROM DispatchTypes\r\n"
                    + "WHERE DispatchTypeName LIKE " + (nameBase + "%").ToQuotedString() + "\r\n"
                    + "ORDER BY LEN(DispatchTypeName) DESC, \r\n"
                    + "SUBSTRING(DispatchTypeName, " + nameBasePos.ToString() + ", 10) DESC";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    // With no name matching the pattern, nextNum stays 1 and the result is "New
                    // Dispatch Type 1".
                    if (reader.Read())
                    {
                        string nameCode = reader.ReadString("TypeNumber").Trim();
                        if (!int.TryParse(nameCode, out nextNum))
                        { //Length is probably too big to parse.
                            // Produces 1 followed by one zero per suffix character, so "1a"
                            // becomes 100, a number with more digits than the suffix, at most ten.
                            string numString = "1";
                            for (int i = 0; i < nameCode.Length && i < 9; i++)
                            {
                                numString = numString + "0";
                            }
                            // int.Parse cannot fail here, because the string is 1 followed by at
                            // most nine zeros, and 1000000000 fits in an int.
                            nextNum = int.Parse(numString);
                        }
                        else
                        {
                            nextNum = nextNum + 1;
                        }
                    }

                }
            }

            DispatchType Type = new DispatchType();
            // A space separates the base name from the number; the new type is marked active and
            // inserted inside the caller's transaction before it is returned.
            Type.DispatchTypeName = nameBase + " " + nextNum.ToString();
            Type.IsActive = true;
            Type.Insert(connection, trans);
            return Type;
        }


        public static DispatchType GetTypeByName(DbConnection connection, DbTransaction trans, string name)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("typeName", name);
            // The name is matched exactly as passed, without trimming, and active and inactive
            // types are both found; a matching row is returned, or null when none matches.
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(
                connection, trans,
                GetSelectQuery() + " WHERE DispatchTypeName = @typeName", parameters))
            {
                if (reader.Read())
                {
                    DispatchType ret = new DispatchType();
                    ret.SetProperties(reader);
                    return ret;
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion

    }

    public class DispatchTypeComparer : IComparer<DispatchType>
    {
        public int Compare(DispatchType x, DispatchType y)
        {
            // A null sorts after any non-null type; otherwise DispatchTypeName decides the order.
            if (x == null && y != null) return 1;
            if (y == null && x != null) return -1;
            return new NumericStringComparer().Compare(x.DispatchTypeName, y.DispatchTypeName);
        }
    }
}
