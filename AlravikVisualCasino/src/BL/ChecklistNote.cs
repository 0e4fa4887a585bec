/*
 * Maps one row of the ChecklistNotes table onto an object saved through the DbObject base, with
 * the author's user name, full name and associate number taken from a join to the Users table. The
 * static builders assemble SELECT and FROM text, FetchChecklistNoteList filters it by checklist,
 * and SetPropertiesWithReader loads each row. AddFieldValues writes back only the note's own
 * columns. The user-derived strings are read-only copies, filled either from the join or from
 * SetMetadataWithUser. The child hooks only forward to the base class.
 */
using Renronia.Data;
using System;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{

    class ChecklistNote : DbObject, INote
    {
        /// <summary>
        /// Length limit passed along with Comments when AddFieldValues writes it.
        /// </summary>
        public const int FLEN_Comments = 2048;

        #region Column Properties

        /// <summary>
        /// Alias for the base RecordID, whose column name the constructor sets to
        /// ChecklistNoteGUID.
        /// </summary>
        public Guid ChecklistNoteGUID
        {
            get { return this.RecordID; }
            set { this.RecordID = value; }
        }

        private Guid checklistGUID;
        public Guid ChecklistGUID
        {
            get { return checklistGUID; }
            set { checklistGUID = value; }
        }

        private DateTime creationDate;
        public DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }

        private Guid createdByUserGUID;
        public Guid CreatedByUserGUID
        {
            get { return createdByUserGUID; }
            set { createdByUserGUID = value; }
        }

        

        /// <summary>
        /// Joins full name and user name, e.g. full name "Shift Lead" and user name "lead1" give
        /// "Shift Lead (lead1)". The empty setter discards any assigned value, so the property can
        /// be bound but never changed.
        /// </summary>
        public string CreatedBy
        {
            get { return this.CreatedByUserFullName + " (" + this.CreatedByUserName + ")"; }
            set { }
        }

        private string comments;
        public string Comments
        {
            get { return comments; }
            set { comments = value; }
        }

        /// <summary>
        /// Filled from the CreatedByUserName alias of the join or by SetMetadataWithUser;
        /// AddFieldValues never writes it back.
        /// </summary>
        private string createdByUserName;
        public string CreatedByUserName
        {
            get { return createdByUserName; }
            set { createdByUserName = value; }
        }

        private string createdByUserFullName;
        public string CreatedByUserFullName
        {
            get { return createdByUserFullName; }
            set { createdByUserFullName = value; }
        }

        /// <summary>
        /// Like the name fields, this comes from the join alias and is not saved with the note.
        /// </summary>
        public string CreatedByUserAssociateNumber { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// The table name and key column set here are what the base class uses to build its
        /// statements for this object.
        /// </summary>
        public ChecklistNote()
        {
            base.TableName = "ChecklistNotes";
            base.RecordIDFieldName = "ChecklistNoteGUID";            
        }
        #endregion

        #region SetProperties / Clear

        /// <summary>
        /// Every column is read by name, so the reader must come from a query that also yields the
        /// three CreatedByUser aliases, such as the text from GetPropertiesSelectFrom.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            this.ChecklistGUID = SQLUtils.ReadGuid(reader, "ChecklistGUID");
            this.CreationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
            this.CreatedByUserGUID = SQLUtils.ReadGuid(reader, "CreatedByUserGUID");
            this.Comments = Renronia.Toolkit.ReadNullableString(reader, "Comments");
            this.CreatedByUserName = SQLUtils.ReadString(reader, "CreatedByUserName");
            this.CreatedByUserFullName = SQLUtils.ReadString(reader, "CreatedByUserFullName");
            this.CreatedByUserAssociateNumber = SQLUtils.ReadString(reader, "CreatedByUserAssociateNumber");

        }

        /// <summary>
        /// Resets the object for a new note. CreationDate takes the current local time, not an
        /// empty date.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            this.ChecklistGUID = Guid.Empty;
            this.CreationDate = DateTime.Now;
            this.CreatedByUserGUID = Guid.Empty;
            this.Comments = "";
            this.CreatedByUserName = "";
            this.CreatedByUserFullName = "";
            this.CreatedByUserAssociateNumber = "";
        }
        #endregion

        /// <summary>
        /// Copies only the display values from user. CreatedByUserGUID, the column that is actually
        /// saved, has to be set separately.
        /// </summary>
        public void SetMetadataWithUser(UserManagement.User user)
        {
            this.CreatedByUserName = user.Username;
            this.CreatedByUserFullName = user.FullName;
            this.CreatedByUserAssociateNumber = user.AssociateNumber;
        }

        #region FetchChildren

        /// <summary>
        /// The note has no child records, so this hook and CommitChildren only defer to the base.
        /// </summary>
        public override void FetchChildren(DbConnection con, DbTransaction tx)
        {
            base.FetchChildren(con, tx);            
        }
        #endregion

        #region CommitChildren

        public override void CommitChildren()
        {
            base.CommitChildren();
        }
        #endregion

        #region Database Stuff

        #region GetPropertiesSelectFrom

        /// <summary>
        /// The newline keeps the column list and the FROM clause apart.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            return GetPropertiesSelect(maxResults) + "\n" +
                   GetPropertiesFrom();
        }
        #endregion

        #region GetPropertiesSelect

        /// <summary>
        /// A maxResults of 5 gives "SELECT TOP 5" before the column list; null gives a SELECT with
        /// no row limit. The literal starts with spaces, so the keyword and the first column stay
        /// separated.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults)
        {
            string result;

            if (maxResults != null)
                result = "SELECT TOP " + maxResults.Value.ToString();
            else
                result = "SELECT";

            result +=
            @"  dbo.ChecklistNotes.*,
			CreatedByUsers.UserName AS CreatedByUserName,
			CreatedByUsers.FullName AS CreatedByUserFullName,
            CreatedByUsers.AssociateNumber AS CreatedByUserAssociateNumber
";
            

            return result;
        }
        #endregion

        #region GetPropertiesFrom

        /// <summary>
        /// The INNER JOIN drops any note whose CreatedByUserGUID has no matching row in Users.
        /// </summary>
        public static string GetPropertiesFrom()
        {
            return @"FROM         dbo.ChecklistNotes 
                    INNER JOIN
                    dbo.Users AS CreatedByUsers 
                    ON CreatedByUsers.UserGUID = dbo.ChecklistNotes.CreatedByUserGUID
";
        }
        #endregion

        #region FetchChecklistNoteList

        /// <summary>
        /// Returns every note of the checklist in no fixed order, because the query has no ORDER
        /// BY; an unknown GUID yields an empty list. The GUID is passed as a parameter, not pasted
        /// into the text.
        /// </summary>
        public static System.Collections.Generic.List<ChecklistNote> FetchChecklistNoteList(DbConnection connection, DbTransaction tx, Guid ChecklistGUID)
        {
            System.Collections.Generic.List<ChecklistNote> retval = new System.Collections.Generic.List<ChecklistNote>();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;

                cmd.CommandText = GetPropertiesSelectFrom(null) + @"
WHERE ChecklistNotes.ChecklistGuid = @ChecklistGUID";

                SQLUtils.AddParameter(cmd, "@ChecklistGUID", ChecklistGUID);

                using (var reader = cmd.ExecuteReader())
                {

                    while (reader.Read())
                    {
                        ChecklistNote item = new ChecklistNote();
                        item.SetPropertiesWithReader(reader);
                        retval.Add(item);
                    }
                }
            }

            return retval;
        }
        #endregion

        #region AddFieldValues

        /// <summary>
        /// Writes only the note's own columns; the name fields that come from the join are left
        /// out.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("ChecklistGUID", this.ChecklistGUID);
            values.AddFieldValue("CreationDate", this.CreationDate);
            values.AddFieldValue("CreatedByUserGUID", this.CreatedByUserGUID);
            values.AddFieldValue("Comments", this.Comments, FLEN_Comments);
        }
        #endregion

        #region SaveChildren

        /// <summary>
        /// No child rows exist, so saving and deleting children only forwards to the base.
        /// </summary>
        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
           base.SaveChildren(con, tx, commitChanges);        
        }

        #endregion

        #region DeleteChildren

        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.DeleteChildren(con, tx, commitChanges);
        }
        #endregion
        #endregion



    }
}
