/*
 * Models one SIN phonebook entry and stores the phonebook in the Sin table. SinPhonebook.Parse
 * turns a server reply into entries that carry a code and a casino name.
 * SinPhonebookDb.UpdatePhonebook merges such a list by code: it first marks every row inactive,
 * then reactivates or inserts each listed code. The other SinPhonebookDb methods build SQL text by
 * concatenation with SQLUtils quoting, run it on the given connection and optional transaction,
 * and map rows back through SetPropertiesWithReader.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

// For SQLUtils in C#
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    public class SinPhonebook
    {
        /// <summary>
        /// Guid.Empty marks an entry that is not yet stored. SinPhonebookDb.Save inserts in that
        /// case and updates otherwise.
        /// </summary>
        private Guid sinId = Guid.Empty;

        private string casino = "";

        private string location = "";

        /// <summary>
        /// The value is -1 until set. Parse sets it from the reply, and UpdatePhonebook matches
        /// rows by it.
        /// </summary>
        private int code = -1;

        /// <summary>
        /// This is stored in the Act column.
        /// </summary>
        private bool isActive = true;

        //-------------------------------------------------------------------------------------------
        public Guid SinId
        {
            get
            {
                return sinId;
            }
            set
            {
                sinId = value;
            }
        }
        //-------------------------------------------------------------------------------------------
        public string Casino
        {
            get
            {
                return casino;
            }
            set
            {
                casino = value;
            }
        }
        //-------------------------------------------------------------------------------------------
        public string Location
        {
            get
            {
                return location;
            }
            set
            {
                location = value;
            }
        }
        //-------------------------------------------------------------------------------------------
        public int Code
        {
            get
            {
                return code;
            }
            set
            {
                code = value;
            }
        }
        //-------------------------------------------------------------------------------------------
        public bool IsActive
        {
            get
            {
                return isActive;
            }
            set
            {
                isActive = value;
            }
        }

        //---------------------------------------------------------------------------
        public SinPhonebook()
        {
            // Resets every field to the same defaults as the field initializers.
            ClearFields();
        }

        //---------------------------------------------------------------------------
        public void ClearFields()
        {
            this.sinId = Guid.Empty;
            this.casino = "";
            this.location = "";
            this.code = -1;
            this.isActive = true;
        }

        //---------------------------------------------------------------------------
        public static List<SinPhonebook> Parse(string phoneBookMessage)
        {
            List<SinPhonebook> sinPhonebookList = new List<SinPhonebook>();

            string[] split1 = { ":RECIPIENT=", "SUCCESS" };
            string[] split2 = { "," };

            // For "SUCCESS:RECIPIENT=12,North Hall:RECIPIENT=7,East", the split yields "12,North
            // Hall" and "7,East". The markers and empty pieces are dropped.
            string[] phonebookRecipients = phoneBookMessage.Split(split1, StringSplitOptions.RemoveEmptyEntries);

            foreach (string phonebookRecipient in phonebookRecipients)
            {
                string[] split3 = phonebookRecipient.Split(split2, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // The text before the first comma is the code.
                    string recipientCode = split3[0];
                    // Everything after the first comma becomes the casino name, so any further
                    // commas stay in it. For example, "12,A, B" gives code 12 and casino "A, B".
                    string casino = phonebookRecipient.Substring(recipientCode.Length + 1, phonebookRecipient.Length - (recipientCode.Length + 1));
                    SinPhonebook sinPhonebook = new SinPhonebook();
                    // A non-numeric code throws here. A piece with no comma has already thrown
                    // above, because its Substring start runs past the end. Either way the catch
                    // skips only that piece.
                    sinPhonebook.Code = int.Parse(recipientCode);
                    // The reply has no location, so Location stays empty.
                    sinPhonebook.Casino = casino;
                    sinPhonebookList.Add(sinPhonebook);
                }
                catch
                {
                    // Skip entries that cannot be parsed
                }
            }
            return sinPhonebookList;
        }
    }

    //***************************************************************************************
    public class SinPhonebookDb
    {

        public static string GetPropertiesSelect()
        {
            // Selects every column of the Sin table. Callers append a WHERE clause and,
            // optionally, an ORDER BY.
            return "SELECT SIN.* \n";
        }
        public static string GetPropertiesFrom()
        {
            return "FROM SIN \n";
        }

        //******************************************************************************************
        public static string GetPropertiesSelectFrom()
        {
            return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
        }

        //******************************************************************************************
        // SetPropertiesWithReader
        public static void SetPropertiesWithReader(
            DbDataReader reader,
            SinPhonebook sinPhonebook)
        {
            // These column names must match the Sin table. Act is read as a logical int into
            // IsActive.
            sinPhonebook.SinId = SQLUtils.ReadGuid(reader, "SinId");
            sinPhonebook.Casino = SQLUtils.ReadString(reader, "Casino");
            sinPhonebook.Location = SQLUtils.ReadString(reader, "Location");
            sinPhonebook.Code = SQLUtils.ReadInt(reader, "Code");
            sinPhonebook.IsActive = SQLUtils.ReadLogicalInt(reader, "Act");
        }

        //******************************************************************************************
        // Refresh
        public static bool Refresh(
           DbConnection connection,
           DbTransaction trans,
           SinPhonebook sinPhonebook,
           Guid sinId)
        {
            // SQLUtils quotes the Guid, and it is appended to the shared query text.
            return Refresh(connection, trans, sinPhonebook, "WHERE Sin.SinId = " + SQLUtils.ToQuotedString(sinId));
        }

        //******************************************************************************************
        // Refresh
        public static bool Refresh(
           DbConnection connection,
           DbTransaction trans,
           SinPhonebook sinPhonebook,
           int code)
        {
            // Code is an int, so it is appended unquoted.
            return Refresh(connection, trans, sinPhonebook, "WHERE Sin.Code = " + code.ToString());
        }

        //******************************************************************************************
        // Refresh
        public static bool Refresh(
            DbConnection connection,
            DbTransaction trans,
            SinPhonebook sinPhonebook)
        {
            // This looks up by the entry's own SinId, so the entry must already carry one.
            return Refresh(connection, trans, sinPhonebook, sinPhonebook.SinId);
        }

        //******************************************************************************************
        // Refresh - Core method
        public static bool Refresh(
            DbConnection connection,
            DbTransaction trans,
            SinPhonebook sinPhonebook,
            string where)
        {
            // The where text is appended as is. It must start with WHERE, or be empty to read the
            // first row of the whole table.
            DbCommand command = connection.CreateCommand();
            command.CommandText = GetPropertiesSelectFrom() + where;
            command.Transaction = trans;

            DbDataReader reader = command.ExecuteReader();
            try
            {
                // Only the first matching row is read. When no row matches, the entry is left
                // untouched and false is returned.
                if (reader.Read())
                {
                    SetPropertiesWithReader(reader, sinPhonebook);

                    return true;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                // The reader is closed on every path, including when SetPropertiesWithReader
                // throws.
                reader.Close();
            }
        }

        //******************************************************************************************
        // Create
        public static SinPhonebook Create(
            DbConnection connection,
            DbTransaction trans,
            Guid sinId)
        {
            SinPhonebook sinPhonebook = new SinPhonebook();
            // Returns null, rather than a half-filled object, when no row has this SinId.
            if (Refresh(connection, trans, sinPhonebook, sinId))
            {
                return sinPhonebook;
            }
            else
            {
                return null;
            }
        }

        //******************************************************************************************
        // Generates an SQL query for insertion or update
        private static string GetUpdateQuery(
            SinPhonebook sinPhonebook,
            bool isInsert)
        {
            if (isInsert)
            {
                // On insert, an entry with no Guid gets a new one assigned to the object itself,
                // so the caller's object carries the stored id afterwards.
                if (sinPhonebook.SinId.Equals(Guid.Empty))
                {
                    sinPhonebook.SinId = Guid.NewGuid();
                }
                return "INSERT INTO Sin \n" +
                       "(SinID, Casino, Location, Code, Act) \n" +
                   "VALUES (" +
                       SQLUtils.ToQuotedString(sinPhonebook.SinId) + ", " +
                       SQLUtils.ToQuotedString(sinPhonebook.Casino) + ", " +
                       SQLUtils.ToQuotedString(sinPhonebook.Location) + ", " +
                       sinPhonebook.Code.ToString() + ", " +
                       SQLUtils.ToString(sinPhonebook.IsActive) + ")";
            }
            else
            {
                // The update writes every column except SinId and uses SinId as the key.
                return "UPDATE Sin \n" +
                   "SET Sin.Casino = " + SQLUtils.ToQuotedString(sinPhonebook.Casino) + " \n" +
                    " , Sin.Location = " + SQLUtils.ToQuotedString(sinPhonebook.Location) + " \n" +
                    " , Sin.Code = " + sinPhonebook.Code.ToString() + " \n" +
                    " , Sin.Act = " + SQLUtils.ToString(sinPhonebook.IsActive) + " \n" +
                    " WHERE Sin.SinId = " + SQLUtils.ToQuotedString(sinPhonebook.SinId) + " \n" +
                    " ";
            }
        }

        //******************************************************************************************
        // Save
        public static bool Save(
            DbConnection connection,
            DbTransaction trans,
            SinPhonebook sinPhonebook)
        {
            // After an insert the object keeps its new SinId, so a later Save of the same object
            // updates it.
            if (sinPhonebook.SinId == Guid.Empty)
            {
                return Insert(connection, trans, sinPhonebook);
            }
            else
            {
                return Update(connection, trans, sinPhonebook);
            }
        }

        //******************************************************************************************
        // Insert
        public static bool Insert(
            DbConnection connection,
            DbTransaction trans,
            SinPhonebook sinPhonebook)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = GetUpdateQuery(sinPhonebook, true);
            command.Transaction = trans;
            command.ExecuteNonQuery();

            // Returns true whenever ExecuteNonQuery does not throw; the affected row count is not
            // checked.
            return true;
        }

        //******************************************************************************************
        // Update
        public static bool Update(
            DbConnection connection,
            DbTransaction trans,
            SinPhonebook sinPhonebook)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = GetUpdateQuery(sinPhonebook, false);
            command.Transaction = trans;
            command.ExecuteNonQuery();

            // An update that matches no row still returns true.
            return true;
        }

        //******************************************************************************************
        // Delete
        public static bool Delete(
            DbConnection connection,
            DbTransaction trans,
            SinPhonebook sinPhonebook)
        {
            DbCommand command = connection.CreateCommand();
            command.Transaction = trans;

            // Delete the Phonebook
            command.CommandText = "DELETE FROM Sin WHERE Sin.SinId = " + SQLUtils.ToQuotedString(sinPhonebook.SinId) + " \n";
            // ExecuteScalar runs the DELETE, and its result is ignored.
            command.ExecuteScalar();

            return true;
        }

        //******************************************************************************************
        // Deleteable
        public static bool Deleteable(
           DbConnection connection,
           DbTransaction trans,
           SinPhonebook sinPhonebook,
           out string noDeleteReason)
        {
            // No condition is checked: every entry is reported as deletable, with an empty reason.
            noDeleteReason = "";

            return true;
        }

        //******************************************************************************************
        // GetList
        public static List<SinPhonebook> GetList(
            DbConnection connection,
            DbTransaction trans,
            string where)
        {
            List<SinPhonebook> phonebookList = new List<SinPhonebook>();
            // where is appended as is, the same way as in Refresh.
            string propertiesSelectFrom = GetPropertiesSelectFrom() + where;
            DbCommand command = connection.CreateCommand();
            command.CommandText = propertiesSelectFrom;
            command.Transaction = trans;

            DbDataReader reader = command.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    SinPhonebook phonebook = new SinPhonebook();
                    SetPropertiesWithReader(reader, phonebook);

                    // Add Item To List
                    phonebookList.Add(phonebook);
                }
            }
            finally
            {
                reader.Close();
            }

            return phonebookList;
        }

        //******************************************************************************************
        // GetList
        public static List<SinPhonebook> GetList(
            DbConnection connection,
            DbTransaction trans,
            string where,
            string orderBy)
        {
            // where and orderBy are joined with a newline, and either can be empty.
            string whereOrderBy = where + "\n" + orderBy;
            return GetList(connection, trans, whereOrderBy);
        }

        //------------------------------------------------------------------------
        // UpdatePhonebook
        public static void UpdatePhonebook(
            DbConnection connection,
            DbTransaction trans,
            List<SinPhonebook> sinPhonebookList)
        {
            // Command to set all records to inactive
            DbCommand setInactiveCommand = connection.CreateCommand();
            setInactiveCommand.Transaction = trans;
            // Every row is marked inactive first. Codes missing from the new list therefore stay
            // in the table as inactive rows rather than being deleted.
            setInactiveCommand.CommandText = "UPDATE Sin SET Act = 0";
            setInactiveCommand.ExecuteScalar();

            // Loop through the new phonebook list
            foreach (SinPhonebook newSinPhonebook in sinPhonebookList)
            {
                SinPhonebook oldSinPhonebook = new SinPhonebook();
                // Matching is by Code. An existing row keeps its SinId, so its Save is an update.
                if (SinPhonebookDb.Refresh(connection, trans, oldSinPhonebook, newSinPhonebook.Code))
                {
                    // Update existing record
                    oldSinPhonebook.Casino = newSinPhonebook.Casino;
                    // Only Casino and the active flag change; the stored row keeps its Location.
                    oldSinPhonebook.IsActive = true;
                    SinPhonebookDb.Save(connection, trans, oldSinPhonebook);
                }
                else
                {
                    // Insert new record
                    newSinPhonebook.IsActive = true;
                    // A parsed entry has an empty SinId, so Save inserts it with a new Guid. If
                    // the list repeats a code, the later entry matches the row the earlier one
                    // inserted and overwrites its Casino.
                    SinPhonebookDb.Save(connection, trans, newSinPhonebook);
                }
            }
        }
    }
}
