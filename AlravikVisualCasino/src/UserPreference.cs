/*
 * Stores per-user named string settings in the UserPreferences table. UserPreference is a plain
 * holder of one row, and UserPreferenceDb builds the SQL text, maps reader rows onto holders, and
 * finds a row either by its own GUID or by user GUID and name. Save inserts when the holder's GUID
 * is empty and updates otherwise; inserting assigns a new GUID to the holder, so a second Save of
 * the same object updates that row. The Attachment column is read and written apart from the other
 * fields, as UTF-8 bytes through parameterized queries.
 */
using System;
using System.Data.Common;
using System.Text;
using System.Xml;
using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino
{
    internal class UserPreference
    {
        //
        // these are the names of specific preferences that need to be referenced from various places
        // in the code.
        //
        public const string DefaultClearanceGroup = @"DefaultClearanceGroup";

        //
        // this determines if the application should use alerts (audible/visual)
        //
        public static bool AudibleAlerts = true;

        //
        // Data members
        //
        private Guid userPreferenceGuid;
        private Guid userGuid;
        private string name;
        private string value;

        //
        // Properties
        //
        public Guid UserPreferenceGuid
        {
            get => userPreferenceGuid;
            set => userPreferenceGuid = value;
        }

        public Guid UserGuid
        {
            get => userGuid;
            set => userGuid = value;
        }

        public string Name
        {
            get => name;
            set => name = value;
        }

        public string Value
        {
            get => value;
            set => this.value = value;
        }

        public Guid ValueGuid
        {
            // The value is parsed as a GUID and throws FormatException when it is not one,
            // including the empty default. The setter stores the standard hyphenated form, which
            // this parser reads back.
            get => XmlConvert.ToGuid(value);
            set => this.value = value.ToString();
        }

        public UserPreference()
        {
            // Starts with an empty GUID, which Save treats as not yet stored, and with empty
            // strings rather than null.
            ClearFields();
        }

        public UserPreference(Guid userGuid, string name)
        {
            ClearFields();
            this.userGuid = userGuid;
            this.name = name;
        }

        public void ClearFields()
        {
            userPreferenceGuid = Guid.Empty;
            userGuid = Guid.Empty;
            name = "";
            value = "";
        }
    }

    internal class UserPreferenceDb
    {
        public static string GetPropertiesSelect()
        {
            return
                "SELECT UserPreferences.* \n";
        }

        public static string GetPropertiesFrom()
        {
            return
                "FROM UserPreferences \n";
        }

        public static string GetPropertiesSelectFrom()
        {
            // Callers append a clause that starts with WHERE or ORDER BY, since this text ends
            // right after the table name.
            return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
        }

        public static void SetPropertiesWithReader(DbDataReader reader, UserPreference userPreference)
        {
            // Columns are read by name, so the SELECT must return UserPreferenceGuid, UserGuid,
            // Name and Value, which UserPreferences.* does.
            userPreference.UserPreferenceGuid = SQLUtils.ReadGuid(reader, "UserPreferenceGuid");
            userPreference.UserGuid = SQLUtils.ReadGuid(reader, "UserGuid");
            userPreference.Name = SQLUtils.ReadString(reader, "Name");
            userPreference.Value = SQLUtils.ReadString(reader, "Value");
        }

        public static bool Refresh(DbConnection connection, DbTransaction trans, UserPreference userPreference,
            Guid userPreferenceGuid)
        {
            // Values are inlined as quoted literals through SQLUtils.ToQuotedString rather than
            // passed as parameters.
            return Refresh(connection, trans, userPreference,
                "WHERE UserPreferences.UserPreferenceGuid = " + SQLUtils.ToQuotedString(userPreferenceGuid));
        }

        public static bool Refresh(DbConnection connection, DbTransaction trans, UserPreference userPreference,
            Guid userGuid, string name)
        {
            return Refresh(connection, trans, userPreference,
                "WHERE UserPreferences.UserGuid = " + SQLUtils.ToQuotedString(userGuid) +
                " AND UserPreferences.Name = " + SQLUtils.ToQuotedString(name));
        }

        public static bool Refresh(DbConnection connection, DbTransaction trans, UserPreference userPreference)
        {
            // Reloads the holder from its own row, overwriting any unsaved changes.
            return Refresh(connection, trans, userPreference, userPreference.UserPreferenceGuid);
        }

        public static bool Refresh(DbConnection connection, DbTransaction trans, UserPreference userPreference,
            string where)
        {
            var command = connection.CreateCommand();
            command.CommandText = GetPropertiesSelectFrom() + where;
            command.Transaction = trans;
            // Only the first row is read, so if several rows share a user GUID and name, which one
            // is used depends on the database's row order. When nothing matches, false is returned
            // and the holder keeps its current values.
            var reader = command.ExecuteReader();

            try
            {
                if (reader.Read())
                {
                    SetPropertiesWithReader(reader, userPreference);
                    return true;
                }

                return false;
            }
            finally
            {
                // The reader is closed in every case, including when SetPropertiesWithReader
                // throws.
                reader.Close();
            }
        }

        public static UserPreference Create(DbConnection connection, DbTransaction trans, Guid userPreferenceGuid)
        {
            var userPreference = new UserPreference();
            // Null when no row matches; the same holds for the user-and-name overload below.
            if (Refresh(connection, trans, userPreference, userPreferenceGuid))
            {
                return userPreference;
            }

            return null;
        }

        public static UserPreference Create(DbConnection connection, DbTransaction trans, Guid userGuid, string name)
        {
            var userPreference = new UserPreference();
            if (Refresh(connection, trans, userPreference, userGuid, name))
            {
                return userPreference;
            }

            return null;
        }

        private static string GetUpdateQuery(UserPreference userPreference, bool isInsert)
        {
            if (isInsert)
            {
                if (userPreference.UserPreferenceGuid.Equals(Guid.Empty))
                {
                    // The new GUID is written back onto the holder, so after an insert the caller
                    // can read the row's key from it.
                    userPreference.UserPreferenceGuid = Guid.NewGuid();
                }

                return
                    "INSERT INTO UserPreferences \n" +
                    "(UserPreferenceGuid, UserGuid, Name, Value) \n" +
                    "VALUES (" +
                    SQLUtils.ToQuotedString(userPreference.UserPreferenceGuid) + ", " +
                    SQLUtils.ToQuotedString(userPreference.UserGuid) + ", " +
                    SQLUtils.ToQuotedString(userPreference.Name) + ", " +
                    SQLUtils.ToQuotedString(userPreference.Value) + ")";
            }

            // Rewrites UserGuid, Name and Value of the row with the holder's GUID; neither
            // statement touches Attachment.
            return
                "UPDATE UserPreferences \n" +
                "SET UserPreferences.UserGuid = " + SQLUtils.ToQuotedString(userPreference.UserGuid) + " \n" +
                " , UserPreferences.Name = " + SQLUtils.ToQuotedString(userPreference.Name) + " \n" +
                " , UserPreferences.Value = " + SQLUtils.ToQuotedString(userPreference.Value) + " \n" +
                " WHERE UserPreferences.UserPreferenceGuid = " +
                SQLUtils.ToQuotedString(userPreference.UserPreferenceGuid) + " \n ";
        }

        public static string LoadAttachment(DbConnection connection, DbTransaction trans, UserPreference userPreference)
        {
            var queryString = "SELECT Attachment FROM UserPreferences WHERE UserPreferences.UserPreferenceGUID = @UserPreferenceGUID";

            var parameters = new System.Collections.Generic.Dictionary<string, object>();
            parameters.Add("UserPreferenceGUID", userPreference.UserPreferenceGuid);

            // Returns an empty string both when no row has this GUID and when the stored
            // attachment is empty, so callers cannot tell the two cases apart.
            using (var dataReader = ConnectionUtils.ExecuteDataReader(connection, trans, queryString, parameters))
            {
                if (dataReader.Read())
                {
                    var bytes = ReaderUtils.ReadBlob(dataReader, "Attachment");
                    if (bytes.Length == 0)
                    {
                        return "";
                    }
                    else
                    {
                        return Encoding.UTF8.GetString(bytes);
                    }
                }
            }

            return "";
        }

        public static void WriteAttachment(DbConnection connection, DbTransaction trans, UserPreference userPreference, string attachment)
        {
            // The row must already exist, since this only updates: a holder that has not been
            // saved yet needs a Save first so it has a GUID.
            var queryString = "UPDATE UserPreferences SET Attachment = @Attachment WHERE UserPreferences.UserPreferenceGUID = @UserPreferenceGUID";

            var parameters = new System.Collections.Generic.Dictionary<string, object>();
            // The text is stored as its UTF-8 bytes, the encoding LoadAttachment decodes. An empty
            // string stores a zero-length blob that reads back as "", and a null attachment makes
            // GetBytes throw.
            parameters.Add("Attachment", Encoding.UTF8.GetBytes(attachment));
            parameters.Add("UserPreferenceGUID", userPreference.UserPreferenceGuid);

            ConnectionUtils.ExecuteNonQuery(connection, trans, queryString, parameters);
        }

        public static bool Save(DbConnection connection, DbTransaction trans, UserPreference userPreference)
        {
            if (userPreference.UserPreferenceGuid == Guid.Empty)
            {
                // A holder given a GUID by the caller but never stored takes the Update path and
                // changes no row.
                return Insert(connection, trans, userPreference);
            }

            return Update(connection, trans, userPreference);
        }

        public static bool Insert(DbConnection connection, DbTransaction trans, UserPreference userPreference)
        {
            var command = connection.CreateCommand();
            command.CommandText = GetUpdateQuery(userPreference, true);
            command.Transaction = trans;
            // Failures surface as exceptions from ExecuteNonQuery; the result is true whenever the
            // statement runs.
            command.ExecuteNonQuery();
            return true;
        }

        public static bool Update(DbConnection connection, DbTransaction trans, UserPreference userPreference)
        {
            var command = connection.CreateCommand();
            command.CommandText = GetUpdateQuery(userPreference, false);
            command.Transaction = trans;
            // An update that matches no row still returns true.
            command.ExecuteNonQuery();
            return true;
        }

        public static Guid SetUserPreference(DbConnection connection, Guid userGuid, string name, string value)
        {
            // Lookup and save run as separate statements without a transaction. An existing row
            // keeps its GUID and gets the new value, while a missing one is inserted with a fresh
            // GUID, which is returned.
            var userPreference = Create(connection, null, userGuid, name);
            if (userPreference != null)
            {
                userPreference.Value = value;
            }
            else
            {
                userPreference = new UserPreference();
                userPreference.UserGuid = userGuid;
                userPreference.Name = name;
                userPreference.Value = value;
            }

            Save(connection, null, userPreference);
            return userPreference.UserPreferenceGuid;
        }
        
        public static string GetUserPreference(DbConnection connection, Guid userGuid, string name)
        {
            var userPreference = Create(connection, null, userGuid, name);
            if (userPreference != null)
            {
                return userPreference.Value;
            }

            // A missing preference and one stored with an empty value both give "".
            return "";
        }

        public static bool Delete(DbConnection connection, DbTransaction trans, UserPreference userPreference)
        {
            var command = connection.CreateCommand();
            command.Transaction = trans;
            command.CommandText =
                "DELETE FROM UserPreferences WHERE UserPreferences.UserPreferenceGUID = " +
                SQLUtils.ToQuotedString(userPreference.UserPreferenceGuid) + " \n";
            // The DELETE runs through ExecuteScalar and its result is discarded; true is returned
            // even when no row had this GUID.
            command.ExecuteScalar();
            return true;
        }

        public static bool Deleteable(DbConnection connection, DbTransaction trans, UserPreference userPreference,
            out string noDeleteReason)
        {
            // No rule blocks deletion here: the reason is always empty and the answer always true.
            noDeleteReason = "";
            return true;
        }

        public static System.Collections.Generic.List<UserPreference> GetList(DbConnection connection, DbTransaction trans, string where)
        {
            var list = new System.Collections.Generic.List<UserPreference>();

            // The where text is appended verbatim and may carry an ORDER BY. Every matching row
            // becomes a new holder, and no match yields an empty list.
            var commandText = GetPropertiesSelectFrom() + where;

            var command = connection.CreateCommand();
            command.CommandText = commandText;
            command.Transaction = trans;
            var reader = command.ExecuteReader();

            try
            {
                while (reader.Read())
                {
                    var userPreference = new UserPreference();
                    SetPropertiesWithReader(reader, userPreference);
                    list.Add(userPreference);
                }
            }
            finally
            {
                reader.Close();
            }

            return list;
        }

        public static System.Collections.Generic.List<UserPreference> GetList(
            DbConnection connection, DbTransaction trans, string where, string orderBy)
        {
            // Joined with a newline, so an empty where gives an ORDER BY over the whole table.
            var whereOrderby = where + "\n" + orderBy;
            return GetList(connection, trans, whereOrderby);
        }

        public static System.Collections.Generic.List<UserPreference> GetList(
            DbConnection connection, DbTransaction trans, Guid userGuid)
        {
            // All preferences of one user, sorted by name.
            return GetList(connection, trans,
                "WHERE UserPreferences.UserGUID = " + SQLUtils.ToQuotedString(userGuid),
                "ORDER BY UserPreferences.Name");
        }
    }
}
