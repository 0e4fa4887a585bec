/*
 * Represents a checklist type row from ChecklistTypes and holds its list of ChecklistTypeField
 * children; persistence goes through the DbObject base. FetchChecklistTypeList loads type rows
 * filtered by ChecklistTypeSearchCriteria and can force one extra type into the result. The fields
 * are read separately by FetchChildren after the row itself. Saving writes the type's columns and
 * then each field, giving new fields the parent GUID. Deleting flags and saves every field before
 * removing it from the list. A stored procedure decides whether deletion is allowed, ToHtml
 * renders the type and its fields as a printable page, and the combo box helpers bind type lists
 * to a Windows Forms ComboBox.
 */
using Renronia.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Web;
using System.Windows.Forms;
using Renronia;
using System.IO;

namespace Alravik.VisualCasino.BL
{
    class ChecklistType : DbObject     
    {
        /// <summary>
        /// Length limit passed with ChecklistTypeName in AddFieldValues.
        /// </summary>
        public const int FLEN_ChecklistTypeName = 50;

        #region Column Properties

        /// <summary>
        /// Alias for the base RecordID, stored in the ChecklistTypeGUID column set by the
        /// constructor.
        /// </summary>
        public Guid ChecklistTypeGUID
        {
            get { return this.RecordID; }
            set { this.RecordID = value; }
        }

        private string checklistTypeName;
        public string ChecklistTypeName
        {
            get { return checklistTypeName; }
            set { checklistTypeName = value; }
        }

        private string filename;
        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        private int attachmentSize;
        public int AttachmentSize
        {
            get { return attachmentSize; }
            set { attachmentSize = value; }
        }

        private bool isActive;
        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        /// <summary>
        /// Stored as the enum member's name text; SetPropertiesWithReader parses it back and treats
        /// a missing value as CustomForm.
        /// </summary>
        private ChecklistModule checklistModule;
        public ChecklistModule ChecklistModule
        {
            get { return checklistModule; }
            set { checklistModule = value; }
        }

        private byte[] fileBytes;
        public byte[] FileBytes
        {
            get { return fileBytes; }
            set { fileBytes = value; }

        }

        private MemoryStream legend;
        public MemoryStream Legend
        {
            get { return legend; }
            set { legend = value; }
        }

        /// <summary>
        /// Created once and exposed without a setter, so it is never null. FetchChildren swaps in a
        /// new list, while SetPropertiesWithReader and Clear only empty it, so a caller holding the
        /// old reference may see a stale list after a fetch.
        /// </summary>
        private List<ChecklistTypeField> checklistTypeFields = new List<ChecklistTypeField>();
        public List<ChecklistTypeField> ChecklistTypeFields
        {
            get { return checklistTypeFields; }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// The table name and key column set here are what the base uses for this object's
        /// statements.
        /// </summary>
        public ChecklistType()
        {
            base.TableName = "ChecklistTypes";
            base.RecordIDFieldName = "ChecklistTypeGUID";            
        }
        #endregion

        #region SetPropertiesWithReader / Clear / CanDelete / GetReferences

        /// <summary>
        /// Reads the type's own columns only; the field list is emptied here and filled later by
        /// FetchChildren.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            this.ChecklistTypeName = SQLUtils.ReadString(reader, "ChecklistTypeName");
            this.Filename = SQLUtils.ReadString(reader, "Filename");
            this.AttachmentSize = SQLUtils.ReadInt(reader, "AttachmentSize");
            this.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");

            string checklistModuleValue = SQLUtils.ReadString(reader, "ChecklistModule");
            // A NULL or empty module column counts as CustomForm. This matches the IS NULL branch
            // in ChecklistTypeSearchCriteria, so older rows without a module still load.
            if (string.IsNullOrEmpty(checklistModuleValue))
                checklistModuleValue = Alravik.VisualCasino.BL.ChecklistModule.CustomForm.ToString();
            // Enum.Parse is case-sensitive here and throws ArgumentException for text that is
            // neither a member name nor a number.
            this.ChecklistModule = (Alravik.VisualCasino.BL.ChecklistModule)Enum.Parse(typeof(ChecklistModule), checklistModuleValue);

            this.ChecklistTypeFields.Clear();
        }

        /// <summary>
        /// Defaults for a new type: active, CustomForm module, no fields.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            this.ChecklistTypeName = "";
            this.Filename = "";
            this.AttachmentSize = 0;
            this.IsActive = true;
            this.ChecklistModule = Alravik.VisualCasino.BL.ChecklistModule.CustomForm;
            this.ChecklistTypeFields.Clear();
        }

        /// <summary>
        /// The stored procedure is asked only when the base check allows deletion. Its first row
        /// supplies both the verdict and the reason text. An empty result throws instead of
        /// allowing the delete.
        /// </summary>
        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            bool retval = base.CanDelete(connection, transaction, out noDeleteReason);
            if (retval)
            {
                using (DbDataReader reader = ADOHelper.ExecuteReader(connection, transaction, "EXECUTE " + "dbo.CanDeleteChecklistType @ChecklistTypeGUID = " + Toolkit.GuidToQuotedStr(ChecklistTypeGUID)))
                {
                    if (reader.Read())
                    {
                        noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                        retval = SQLUtils.ReadLogicalInt(reader, "CanDelete");
                    }
                    else
                        throw new Exception("No rows returned from CanDeleteChecklistType stored procedure");
                }
            }
            return retval;
        }

        #endregion

        #region FetchChildren

        /// <summary>
        /// A type not yet in the database has no field rows to read, so its list is just emptied.
        /// Otherwise the list is replaced by the stored fields, sorted by Rank.
        /// </summary>
        public override void FetchChildren(DbConnection con, DbTransaction tx)
        {
            base.FetchChildren(con, tx);

            if (!InDatabase)
            {
                this.checklistTypeFields.Clear();
            }
            else
            {

                
                this.checklistTypeFields = ChecklistTypeField.FetchChecklistTypeFieldList(con, tx, this.ChecklistTypeGUID);
            }
        }

        #endregion

        #region ToHtml
        /// <summary>
        /// Builds a standalone HTML page by string concatenation, HTML-encoding every inserted
        /// value. It lists whatever ChecklistTypeFields holds at call time, so a loaded type needs
        /// FetchChildren first or the field table comes out empty. Inactive fields are listed too.
        /// </summary>
        public string ToHtml()
        {
            string checklistStatus;
            if (this.IsActive)
            {
                checklistStatus = "Yes";
            }
            else
            {
                checklistStatus = "No";
            }            
            string result =
                @"<html>
                <head>
                </head>
                <body>
                    <h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>Checklist Type</h1>

                    <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>General</h2>
                    <table style='font: 12pt arial;width: 100%;'>
                        <tr>
                            <td style='font-weight: bold;'>Checklist Type Name:</td>
                            <td>" + HttpUtility.HtmlEncode(this.ChecklistTypeName) + @"</td>
                        </tr>
                        <tr>
                            <td style='font-weight: bold;'>Active:</td>
                            <td>" + HttpUtility.HtmlEncode(checklistStatus) + @"</td>
                        </tr>
                    </table>

                    <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Checklist Type Fields</h2>
                    <table style='border-collapse: collapse;font:12pt arial; width: 100%;'>
                    <tr>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;'>Field Name</th>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;'>Data Type</th>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;'>Mandatory</th>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;'>Active</th>
                    </tr>";

            // One table row per field, in list order, which after FetchChildren is ascending Rank.
            foreach (ChecklistTypeField checklistTypeField in this.ChecklistTypeFields)
            {
                result += @"<tr>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;'>" + HttpUtility.HtmlEncode(checklistTypeField.ChecklistTypeFieldName) + @"</td>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;'>" + HttpUtility.HtmlEncode(ChecklistEnums.ChecklistControlTypeToName(checklistTypeField.ChecklistFieldDataType)) + @"</td>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;'>" + HttpUtility.HtmlEncode(Renronia.Toolkit.BooleanToYesNo(checklistTypeField.IsMandatory)) + @"</td>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;'>" + HttpUtility.HtmlEncode(Renronia.Toolkit.BooleanToYesNo(checklistTypeField.IsActive)) + @"</td>
                            </tr>";
            }

            result += @"</table>
            </body>
            </html>";

            return result;
        }
        #endregion

        #region Database Stuff

        #region GetPropertiesSelectFrom

        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            // The newline separates the column list, which has no trailing whitespace, from the
            // FROM clause.
            return GetPropertiesSelect(maxResults) + "\n" +
                   GetPropertiesFrom();
        }
        #endregion

        #region GetPropertiesSelect

        /// <summary>
        /// Unlike ChecklistNote, this names its columns explicitly, so a column added to
        /// ChecklistTypes must also be added here before SetPropertiesWithReader can read it. With
        /// maxResults 10 the text starts "SELECT TOP 10 ChecklistTypes.ChecklistTypeGuid".
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults)
        {
            string result;
            if (maxResults != null)
                result = "SELECT TOP " + maxResults.Value.ToString();
            else
                result = "SELECT";

            result += @" ChecklistTypes.ChecklistTypeGuid, 
ChecklistTypes.ChecklistTypeName, 
ChecklistTypes.Legend,
ChecklistTypes.Filename,
ChecklistTypes.AttachmentSize,
ChecklistTypes.IsActive,
ChecklistTypes.Description,
ChecklistTypes.ChecklistModule";

            return result;
        }
        #endregion

        #region GetPropertiesFrom

        public static string GetPropertiesFrom()
        {
            // The trailing newline matters: FetchChecklistTypeList appends its WHERE clause
            // straight after this text without a separator.
            return "FROM ChecklistTypes\n";
        }
        #endregion

        #region ChecklistModuleTitle
        /// <summary>
        /// Title text for the given module; any module other than CustomForm and IRChecklist gets
        /// the generic "Checklist Type".
        /// </summary>
        public static string ChecklistModuleTitle(ChecklistModule checklistModule)
        {
            switch (checklistModule)
            {
                case Alravik.VisualCasino.BL.ChecklistModule.CustomForm:
                    return "Custom Form Type";
                case Alravik.VisualCasino.BL.ChecklistModule.IRChecklist:
                    return "IR Checklist Type";
                default:
                    return "Checklist Type";
            }
        }
        #endregion

        #region CommitChildren

        /// <summary>
        /// Commits each field after the base commit, so the children's state follows the parent's.
        /// </summary>
        public override void CommitChildren()
        {
            base.CommitChildren();

            foreach (ChecklistTypeField item in this.checklistTypeFields)
            {
                item.CommitChanges();
            }
        }

        #endregion

        #region CanDelete

        /// <summary>
        /// Uses the same stored procedure as the instance CanDelete but skips the base check and
        /// the transaction, so a caller needs only a GUID. As there, an empty result throws.
        /// </summary>
        public static bool CanDelete(DbConnection connection, Guid ChecklistTypeGUID, out string noDeleteReason)
        {
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, "EXECUTE " + "dbo.CanDeleteChecklistType @ChecklistTypeGUID = " + Toolkit.GuidToQuotedStr(ChecklistTypeGUID)))
            {
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }

                throw new Exception("No rows returned from CanDeleteChecklistType stored procedure");
            }
        }
        #endregion

        #region FetchChecklistTypeList

        /// <summary>
        /// Loads the types that match activeOnly and checklistModule, sorted by name. A non-empty
        /// forceIncludeChecklistTypeGUID that the filter left out is then read by GUID alone and
        /// appended at the end, ignoring both filters. For example, an inactive type is still
        /// returned when activeOnly is true. Fields are not loaded.
        /// </summary>
        public static List<ChecklistType> FetchChecklistTypeList(DbConnection connection, DbTransaction tx, bool activeOnly, ChecklistModule checklistModule, Guid forceIncludeChecklistTypeGUID)
        {
            List<ChecklistType> retval = new List<ChecklistType>();

            ChecklistTypeSearchCriteria criteria = new ChecklistTypeSearchCriteria();
            criteria.ActiveOnly = activeOnly;
            criteria.ChecklistModule = checklistModule;

            // The criteria text supplies both the WHERE and the ORDER BY clauses.
            string commandText = GetPropertiesSelectFrom(null) + "\r\n" +
                                     criteria.WhereClauseSQL;
           
            using (DbCommand cmd = connection.CreateCommand())
            { 
                cmd.Transaction = tx;

                cmd.CommandText = commandText;

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ChecklistType item = new ChecklistType();
                        item.SetPropertiesWithReader(reader);
                        retval.Add(item);
                    }
                }
            }

            // Exists prevents a second copy when the filtered list already holds the forced type.
            // A GUID with no matching row adds nothing.
            if (forceIncludeChecklistTypeGUID != Guid.Empty && !retval.Exists(x => x.ChecklistTypeGUID == forceIncludeChecklistTypeGUID))
            {
                using (DbCommand cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = GetPropertiesSelectFrom(null) + "WHERE ChecklistTypes.ChecklistTypeGUID = @ChecklistTypeGUID";
                    SQLUtils.AddParameter(cmd, "@ChecklistTypeGUID", forceIncludeChecklistTypeGUID);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            ChecklistType item = new ChecklistType();
                            item.SetPropertiesWithReader(reader);
                            retval.Add(item);
                        }
                    }
                }
            }

            return retval;
        }
        #endregion

        #region InitChecklistTypeComboBox

        /// <summary>
        /// Binds by the property names ChecklistTypeName and ChecklistTypeGUID, so renaming either
        /// breaks the binding. The query runs with no transaction. With includeEmpty, a new unsaved
        /// ChecklistType is put at index 0 as a blank first choice.
        /// </summary>
        public static void InitChecklistTypeComboBox(DbConnection connection, ComboBox cb, bool ActiveOnly, ChecklistModule checklistModule, Guid forceIncludeChecklistTypeGUID, bool includeEmpty)
        {
            cb.DisplayMember = "ChecklistTypeName";
            cb.ValueMember = "ChecklistTypeGUID";

            List<ChecklistType> checklistTypes = FetchChecklistTypeList(connection, null, ActiveOnly, checklistModule, forceIncludeChecklistTypeGUID);

            if (includeEmpty)
            {
                checklistTypes.Insert(0, new ChecklistType());
            }
            // DataSource is assigned after the display and value members are set, so the bound
            // list uses them right away.
            cb.DataSource = checklistTypes;
        }

        /// <summary>
        /// Same as the full overload, but with no blank entry.
        /// </summary>
        public static void InitChecklistTypeComboBox(DbConnection connection, ComboBox cb, bool ActiveOnly, ChecklistModule checklistModule, Guid forceIncludeChecklistTypeGUID)
        {
            ChecklistType.InitChecklistTypeComboBox(connection, cb, ActiveOnly, checklistModule, forceIncludeChecklistTypeGUID, false);
        }
        #endregion

        #region AddFieldValues

        /// <summary>
        /// The module is written as its enum name text, the form SetPropertiesWithReader parses
        /// back.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("ChecklistTypeName", this.ChecklistTypeName, FLEN_ChecklistTypeName);
            values.AddFieldValue("Filename", this.Filename);
            values.AddFieldValue("AttachmentSize", this.AttachmentSize);
            values.AddFieldValue("IsActive", this.IsActive);
            values.AddFieldValue("ChecklistModule", this.ChecklistModule.ToString());
        }      
        #endregion

        #region BeforeSave 

        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {
        }
        #endregion

        #region SaveChildren

        /// <summary>
        /// After the base save, each field is saved in list order. A field with an empty parent
        /// GUID takes this type's GUID first, so fields added to a new type link to it. Fields that
        /// already have a parent GUID keep it.
        /// </summary>
        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.SaveChildren(con, tx, commitChanges);

            foreach (ChecklistTypeField item in this.ChecklistTypeFields)
            {
                if (item.ChecklistTypeGUID == Guid.Empty)
                {
                    item.ChecklistTypeGUID = this.ChecklistTypeGUID;
                }
                item.Save(con, tx, commitChanges);
            }
        }
        #endregion

        #region DeleteChildren

        /// <summary>
        /// Takes items from the front until the list is empty, so the list is never changed inside
        /// a foreach. Each field is flagged IsDeleted and passed to Save with the same connection,
        /// transaction and commit flag.
        /// </summary>
        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.DeleteChildren(con, tx, commitChanges);

            while (this.ChecklistTypeFields.Count > 0)
            {
                ChecklistTypeField item = this.ChecklistTypeFields[0];
                item.IsDeleted = true;
                item.Save(con, tx, commitChanges);
                this.ChecklistTypeFields.Remove(item);
            }
        }
        #endregion
        #endregion
    }
}
