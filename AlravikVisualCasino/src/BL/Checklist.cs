/*
 * Maps one checklist row and its two child lists between the database and memory. A read runs the
 * text from GetPropertiesSelectFrom, and SetPropertiesWithReader fills the columns and the joined
 * names, then empties both child lists. FetchChildren then loads fields and notes by
 * ChecklistGUID. For a save, BeforeSave stamps LastModifiedDate, AddFieldValues supplies the
 * stored columns, and SaveChildren gives every field and note this checklist's GUID before saving
 * it, all on the caller's connection and transaction. DeleteChildren flags each child deleted and
 * saves it, and CommitChildren passes CommitChanges on to every child.
 */
using Renronia.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// A filled-in checklist or custom form, stored in Checklists and keyed by ChecklistGUID. It owns
    /// its ChecklistField values and ChecklistNote list. The type name and the CreatedByUser* names
    /// come from joins and are not written back.
    /// </summary>
    class Checklist : DbObject
    {
        /// <summary>
        /// The length passed with ChecklistNumber to AddFieldValue in AddFieldValues.
        /// </summary>
        public const int FLEN_ChecklistNumber = 50;

        #region Column Properties

        /// <summary>
        /// Aliases the base RecordID, so this property and the key column named in the constructor
        /// hold one value.
        /// </summary>
        public Guid ChecklistGUID
        {
            get { return this.RecordID; }
            set { this.RecordID = value; }
        }

        public Guid ChecklistTypeGUID { get; set; }
        public string ChecklistNumber { get; set; }
        public DateTime ChecklistDate { get; set; }
        public ChecklistStatus ChecklistStatus { get; set; }
        public Guid CreatedByUserGUID { get; set; }
        public bool IsPublicClearance { get; set; }
        public DateTime LastModifiedDate { get; set; }

        /// <summary>
        /// Empty after Clear and filled only from a reader whose column aliases match these names,
        /// as GetPropertiesSelect supplies.
        /// </summary>
        public string ChecklistTypeName { get; set; }
        public string CreatedByUserName { get; set; }
        public string CreatedByUserFullName { get; set; }
        public string CreatedByUserAssociateNumber { get; set; }

        /// <summary>
        /// Display text for the status comes from ChecklistEnums, not from the enum member name
        /// that is stored.
        /// </summary>
        public string ChecklistStatusString
        {
            get { return ChecklistEnums.ChecklistStatusToName(this.ChecklistStatus); }
        }

        /// <summary>
        /// The private setter still lets FetchChildren swap in new list objects, while Clear and
        /// SetPropertiesWithReader empty the existing ones, so a list reference a caller keeps goes
        /// stale after a fetch.
        /// </summary>
        public List<ChecklistField> ChecklistFields { get; private set; } = new List<ChecklistField>();
        public List<ChecklistNote> ChecklistNotes { get; private set; } = new List<ChecklistNote>();

        #endregion

        /// <summary>
        /// Names the table and key column for the DbObject base.
        /// </summary>
        public Checklist()
        {
            base.TableName = "Checklists";
            base.RecordIDFieldName = "ChecklistGUID";
        }

        #region SetPropertiesWithReader / Clear

        /// <summary>
        /// The reader must come from a GetPropertiesSelect query, which supplies the joined names.
        /// The status is stored as the ChecklistStatus member name.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            this.ChecklistTypeGUID = SQLUtils.ReadGuid(reader, "ChecklistTypeGUID");
            this.ChecklistNumber = SQLUtils.ReadString(reader, "ChecklistNumber");
            this.ChecklistDate = SQLUtils.ReadDateTime(reader, "ChecklistDate");
            string status = SQLUtils.ReadString(reader, "ChecklistStatus");
            // An empty or null status reads as Open; any other text must match a ChecklistStatus
            // member name exactly, e.g. "Open", or Enum.Parse throws ArgumentException.
            this.ChecklistStatus = string.IsNullOrEmpty(status) ? ChecklistStatus.Open : (ChecklistStatus)Enum.Parse(typeof(ChecklistStatus), status);
            this.CreatedByUserGUID = SQLUtils.ReadGuid(reader, "CreatedByUserGUID");
            this.IsPublicClearance = SQLUtils.ReadLogicalInt(reader, "IsPublicClearance");
            this.LastModifiedDate = SQLUtils.ReadDateTime(reader, "LastModifiedDate");
            this.ChecklistTypeName = SQLUtils.ReadString(reader, "ChecklistTypeName");
            this.CreatedByUserName = SQLUtils.ReadString(reader, "CreatedByUserName");
            this.CreatedByUserFullName = SQLUtils.ReadString(reader, "CreatedByUserFullName");
            this.CreatedByUserAssociateNumber = SQLUtils.ReadString(reader, "CreatedByUserAssociateNumber");

            // Children are loaded only by FetchChildren.
            this.ChecklistFields.Clear();
            this.ChecklistNotes.Clear();
        }

        public override void Clear()
        {
            base.Clear();

            this.ChecklistTypeGUID = Guid.Empty;
            this.ChecklistNumber = "";
            // A cleared checklist is dated with the local clock time; LastModifiedDate stays
            // MinValue until BeforeSave stamps the server time.
            this.ChecklistDate = DateTime.Now;
            this.ChecklistStatus = ChecklistStatus.Open;
            this.CreatedByUserGUID = Guid.Empty;
            // A new checklist starts with public clearance.
            this.IsPublicClearance = true;
            this.LastModifiedDate = DateTime.MinValue;
            this.ChecklistTypeName = "";
            this.CreatedByUserName = "";
            this.CreatedByUserFullName = "";
            this.CreatedByUserAssociateNumber = "";
            this.ChecklistFields.Clear();
            this.ChecklistNotes.Clear();
        }

        #endregion

        #region Children

        public override void FetchChildren(DbConnection con, DbTransaction tx)
        {
            base.FetchChildren(con, tx);

            // When InDatabase is false the lists are emptied rather than queried.
            if (!InDatabase)
            {
                this.ChecklistFields.Clear();
                this.ChecklistNotes.Clear();
            }
            else
            {
                // Each fetch replaces both lists with new ones read by this checklist's GUID, so
                // items added but not yet saved are dropped.
                this.ChecklistFields = ChecklistField.FetchChecklistFieldList(con, tx, this.ChecklistGUID);
                this.ChecklistNotes = ChecklistNote.FetchChecklistNoteList(con, tx, this.ChecklistGUID);
            }
        }

        public override void CommitChildren()
        {
            base.CommitChildren();

            foreach (ChecklistField item in this.ChecklistFields)
                item.CommitChanges();
            foreach (ChecklistNote item in this.ChecklistNotes)
                item.CommitChanges();
        }

        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.SaveChildren(con, tx, commitChanges);

            foreach (ChecklistField item in this.ChecklistFields)
            {
                // Every child is pointed at this checklist on each save, overwriting any GUID it
                // held, so an item moved in from another checklist is saved under this one.
                item.ChecklistGUID = this.ChecklistGUID;
                item.Save(con, tx, commitChanges);
            }
            foreach (ChecklistNote item in this.ChecklistNotes)
            {
                item.ChecklistGUID = this.ChecklistGUID;
                item.Save(con, tx, commitChanges);
            }
        }

        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.DeleteChildren(con, tx, commitChanges);

            // Cast lets fields and notes run as one DbObject sequence, fields first; each is saved
            // with IsDeleted set, within the caller's transaction.
            foreach (DbObject item in this.ChecklistFields.Cast<DbObject>().Concat(this.ChecklistNotes))
            {
                item.IsDeleted = true;
                item.Save(con, tx, commitChanges);
            }
            // Emptied afterward so a later save or commit does not touch the deleted children.
            this.ChecklistFields.Clear();
            this.ChecklistNotes.Clear();
        }

        #endregion

        #region Database Stuff

        /// <summary>
        /// Passing null for maxResults means no TOP limit. The FROM clause supplies the Checklists,
        /// ChecklistTypes and CreatedByUsers names that ChecklistSearchCriteria.WhereClauseSQL uses.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults = null)
        {
            // For example, GetPropertiesSelectFrom(25) gives "SELECT TOP 25 Checklists.*, ..."
            // followed by the FROM clause on a new line.
            return GetPropertiesSelect(maxResults) + "\n" +
                   GetPropertiesFrom();
        }

        public static string GetPropertiesSelect(int? maxResults)
        {
            // Null leaves a plain SELECT; 0 gives TOP 0, which returns no rows.
            string result = (maxResults == null) ? "SELECT" : "SELECT TOP " + maxResults.Value.ToString();

            // The aliases match the column names SetPropertiesWithReader reads.
            result += @" Checklists.*,
ChecklistTypes.ChecklistTypeName,
CreatedByUsers.UserName AS CreatedByUserName,
CreatedByUsers.FullName AS CreatedByUserFullName,
CreatedByUsers.AssociateNumber AS CreatedByUserAssociateNumber";

            return result;
        }

        public static string GetPropertiesFrom()
        {
            // The INNER JOIN drops checklists whose type row is missing; the LEFT OUTER JOIN keeps
            // checklists with no matching user, and their user columns come back null.
            return @"FROM Checklists
INNER JOIN ChecklistTypes
ON ChecklistTypes.ChecklistTypeGUID = Checklists.ChecklistTypeGUID
LEFT OUTER JOIN Users AS CreatedByUsers
ON CreatedByUsers.UserGUID = Checklists.CreatedByUserGUID
";
        }

        /// <summary>
        /// Every save stamps the server time into LastModifiedDate.
        /// </summary>
        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {
            // Read through the same connection and transaction, so the stamp follows the database
            // server's clock, not the client's.
            this.LastModifiedDate = SQLUtils.GetServerDateTime(con, tx);
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("ChecklistTypeGUID", this.ChecklistTypeGUID);
            values.AddFieldValue("ChecklistNumber", this.ChecklistNumber, FLEN_ChecklistNumber);
            values.AddFieldValue("ChecklistDate", this.ChecklistDate);
            // Written as the member name, e.g. "Open", which is the text SetPropertiesWithReader
            // parses back.
            values.AddFieldValue("ChecklistStatus", this.ChecklistStatus.ToString());
            values.AddFieldValue("CreatedByUserGUID", this.CreatedByUserGUID);
            values.AddFieldValue("IsPublicClearance", this.IsPublicClearance);
            values.AddFieldValue("LastModifiedDate", this.LastModifiedDate);
        }

        #endregion
    }
}
