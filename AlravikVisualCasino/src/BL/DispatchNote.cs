/*
 * Represents one note attached to a dispatch, stored as a row of the DispatchNotes table on top of
 * the DbObject base, which holds the record id and the modified and in-database flags. A new note
 * starts cleared and flagged as not yet saved. AddFieldValues supplies the columns to write, and
 * SetPropertiesWithReader fills a note from a row shaped by GetPropertiesSelectFrom. GetList runs
 * that select for one dispatch and builds a note from each row, so CreatedBy is only ever filled
 * from the joined Users row.
 */
using Renronia.Data;
using GalnoBex.Controls;
using GalnoBex.Data;
using GalnoBex.Drawing;
using GalnoBex.Json;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Forms;
using UserManagement;

namespace Alravik.VisualCasino.BL
{
    public class DispatchNote : DbObject, INote
    {
            #region Variables

        Guid dispatchGuid;
        Guid userGuid;
        DateTime creationDate;
        string createdBy;
        string comments;

        #endregion

        #region Properties
        /// <summary>
        /// The note id lives in the base RecordID, so setting this property changes the key the
        /// base class uses for the row.
        /// </summary>
        public Guid DispatchNoteGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }
        public Guid DispatchGuid
        {
            get { return dispatchGuid; }
            set { dispatchGuid = value; }
        }
        public Guid UserGuid
        {
            get { return userGuid; }
            set { userGuid = value; }
        }
        public DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }
        public string CreatedBy
        {
            get { return createdBy; }
            set { createdBy = value; }
        }
        public string Comments
        {
            get { return comments; }
            set { comments = value; }
        }

        #endregion

        #region Constructor


        public DispatchNote()
        {
            // Clear runs first so every field has its default before the new-object flags and
            // table settings are applied.
            Clear();
            base.IsModified = true;
            base.InDatabase = false;

            //Table properties
            tableName = "DispatchNotes";
            recordIDFieldName = "DispatchNoteGuid";

        }
        #endregion

        #region Functions

        public override void Clear()
        {
            base.Clear();

            dispatchGuid = Guid.Empty;
            userGuid = Guid.Empty;
            // A new note is stamped with the local time now; a note read from the database has
            // this replaced by the stored CreationDate.
            creationDate = DateTime.Now;
            createdBy = "";
            comments = "";
        }


        /// <summary>
        /// Only the dispatch, user and comment columns are added to the base fields; CreatedBy is
        /// not written because it is built by the select's join.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("DispatchGuid", dispatchGuid);
            values.AddFieldValue("UserGuid", userGuid);
            values.AddFieldValue("Comments", comments);
        }

        public static string GetPropertiesSelectFrom()
        {
            // CreatedBy is built as the full name followed by the user name in brackets. The INNER
            // JOIN leaves out any note whose UserGuid has no matching Users row.
            return @"SELECT DispatchNotes.*, Users.FullName + ' (' + Users.UserName + ')' AS CreatedBy
FROM DispatchNotes
INNER JOIN Users
ON Users.UserGuid = DispatchNotes.UserGuid
";
        }

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            dispatchGuid = SQLUtils.ReadGuid(reader, "DispatchGuid");
            userGuid = SQLUtils.ReadGuid(reader, "UserGuid");
            creationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
            createdBy = SQLUtils.ReadString(reader, "CreatedBy");
            comments = SQLUtils.ReadString(reader, "Comments");
        }


        #endregion

        /// <summary>
        /// Runs on the caller's connection and transaction and returns an empty list when the
        /// dispatch has no notes.
        /// </summary>
        public static List<INote> GetList(DbConnection connection, DbTransaction trans, Guid dispatchGuid)
        {
            List<INote> list = new List<INote>();

            using (DbCommand Command = connection.CreateCommand())
            {
                Command.Transaction = trans;

                Command.CommandText = GetPropertiesSelectFrom() +
                    @"
WHERE DispatchNotes.DispatchGUID = @DispatchGUID";

                // The parameter name matches the @DispatchGUID placeholder in the WHERE clause
                // appended above.
                ConnectionUtils.AddParameter(Command, "DispatchGUID", dispatchGuid);

                using (DbDataReader reader = Command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DispatchNote obj = new DispatchNote();
                        obj.SetPropertiesWithReader(reader);
                        list.Add(obj);
                    }
                }
            }

            return list;
        }



    }
}
