/*
 * Represents one field definition of a checklist type: a row of ChecklistTypeFields linked to its
 * parent by ChecklistTypeGUID and saved through DbObject. FetchChecklistTypeFieldList loads a
 * type's fields sorted by Rank, mapping each row with SetPropertiesWithReader. AddFieldValues
 * writes the same columns back, storing the data type as its enum name and the column as its
 * number. The CanDeleteChecklistTypeField stored procedure decides whether deletion is allowed,
 * and the child and save hooks only forward to the base class.
 */
using Renronia;
using Renronia.Data;
using System;
using System.Data.Common;


namespace Alravik.VisualCasino.BL
{
    class ChecklistTypeField : DbObject
    {
        /// <summary>
        /// Length limit passed with the ChecklistFieldDataType name text in AddFieldValues.
        /// </summary>
        public const int FLEN_ChecklistControlType = 50;
                
        #region Column Properties
        /// <summary>
        /// Alias for the base RecordID, stored in the ChecklistTypeFieldGUID column.
        /// </summary>
        public Guid ChecklistTypeFieldGUID
        {
            get { return this.RecordID; }
            set { this.RecordID = value; }
        }

        /// <summary>
        /// Parent link. ChecklistType.SaveChildren fills it in when it is still Guid.Empty.
        /// </summary>
        private Guid checklistTypeGUID;
        public Guid ChecklistTypeGUID
        {
            get { return checklistTypeGUID; }
            set { checklistTypeGUID = value; }
        }

        private string checklistTypeFieldName;
        public string ChecklistTypeFieldName
        {
            get { return checklistTypeFieldName; }
            set { checklistTypeFieldName = value; }
        }
                
        private ChecklistFieldDataType checklistFieldDataType;
        public ChecklistFieldDataType ChecklistFieldDataType
        {
            get { return checklistFieldDataType; }
            set { checklistFieldDataType = value; }
        }

        private bool isMandatory;
        public bool IsMandatory
        {
            get { return isMandatory; }
            set { isMandatory = value; }
        }

        private ChecklistColumn checklistColumn;
        public ChecklistColumn ChecklistColumn
        {
            get { return checklistColumn; }
            set { checklistColumn = value; }
        }

        /// <summary>
        /// Sort key: FetchChecklistTypeFieldList orders a type's fields by this value.
        /// </summary>
        private int rank;
        public int Rank
        {
            get { return rank; }
            set { rank = value; }
        }

        private bool isActive;
        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        #endregion

        #region Constructor

        public ChecklistTypeField()
        {
            base.TableName = "ChecklistTypeFields";
            base.RecordIDFieldName = "ChecklistTypeFieldGUID";            
        }
        #endregion

        #region SetPropertiesWithReader / Clear / CanDelete


        /// <summary>
        /// The data type text must name a ChecklistFieldDataType member (or be a number), or
        /// Enum.Parse throws and the row fails to load.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            this.ChecklistTypeGUID = SQLUtils.ReadGuid(reader, "ChecklistTypeGUID");
            this.ChecklistTypeFieldName = SQLUtils.ReadString(reader, "ChecklistTypeFieldName");
            this.ChecklistFieldDataType = (ChecklistFieldDataType)Enum.Parse(typeof(ChecklistFieldDataType), SQLUtils.ReadString(reader, "ChecklistFieldDataType"));
            this.IsMandatory = SQLUtils.ReadLogicalInt(reader, "IsMandatory");

            // Stored as a number; AddFieldValues writes it back with an int cast.
            int columnNumberInt = SQLUtils.ReadInt(reader, "ChecklistColumn");

            // zero happens if we just upgraded to M72 & checklist type fields didn't have this field at the time of upgrade.
            if (columnNumberInt <= 0)
                columnNumberInt = 1;

            // Values above zero are cast as read; a C# enum cast does not check that the number
            // names a member.
            this.ChecklistColumn = (ChecklistColumn)columnNumberInt;

            this.Rank = SQLUtils.ReadInt(reader, "Rank");

            this.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");

        }
                
        /// <summary>
        /// Defaults for a new field: a mandatory, active Header in column 1 with Rank 0.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            this.ChecklistTypeGUID = Guid.Empty;
            this.ChecklistTypeFieldName = "";
            this.ChecklistFieldDataType = ChecklistFieldDataType.Header;
            this.isMandatory = true;
            this.ChecklistColumn = ChecklistColumn.column1;
            this.Rank = 0;
            this.IsActive = true;            
        }

        /// <summary>
        /// The stored procedure is asked only if the base allows deletion. Its first row gives the
        /// verdict and the reason text, and an empty result throws.
        /// </summary>
        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            bool retval = base.CanDelete(connection, transaction, out noDeleteReason);
            if (retval)
            {
                using (DbDataReader reader = ADOHelper.ExecuteReader(connection, transaction, "EXECUTE " + "dbo.CanDeleteChecklistTypeField @ChecklistTypeFieldGUID = " + Toolkit.GuidToQuotedStr(this.ChecklistTypeFieldGUID)))
                {
                    if (reader.Read())
                    {
                        noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                        retval = SQLUtils.ReadLogicalInt(reader, "CanDelete");
                    }
                    else
                        throw new Exception("No rows returned from CanDeleteChecklistTypeField stored procedure");
                }
            }
            return retval;
        }

        #endregion
           

        #region FetchChildren

        /// <summary>
        /// A field has no children, so this hook and CommitChildren only forward to the base.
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

        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            return GetPropertiesSelect(maxResults) + "\n" +
                   GetPropertiesFrom();
        }
        #endregion

        #region GetPropertiesSelect

        /// <summary>
        /// maxResults 5 gives "SELECT TOP 5 ChecklistTypeFields.*"; null gives a plain SELECT of
        /// every column.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults)
        {
            string result;
            if (maxResults != null)
                result = "SELECT TOP " + maxResults.Value.ToString();
            else
                result = "SELECT";

            result += " ChecklistTypeFields.*\n";

            return result;
        }
        #endregion

        #region GetPropertiesFrom

        public static string GetPropertiesFrom()
        {
            return "FROM ChecklistTypeFields\n";
        }
        #endregion

        #region CanDelete

        /// <summary>
        /// Same stored-procedure check without the base test or a transaction, for callers that
        /// have only the GUID.
        /// </summary>
        public static bool CanDelete(DbConnection connection, Guid ChecklistTypeFieldGUID, out string noDeleteReason)
        {
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, "EXECUTE " + "dbo.CanDeleteChecklistTypeField @ChecklistTypeFieldGUID = " + Toolkit.GuidToQuotedStr(ChecklistTypeFieldGUID)))
            {
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }

                throw new Exception("No rows returned from CanDeleteChecklistTypeField stored procedure");
            }
        }
        #endregion

        #region FetchChecklistTypeFieldList

        /// <summary>
        /// Uses its own query text with ORDER BY Rank rather than GetPropertiesSelectFrom. Fields
        /// with equal Rank come back in no fixed order, and an unknown parent GUID gives an empty
        /// list.
        /// </summary>
        public static System.Collections.Generic.List<ChecklistTypeField> FetchChecklistTypeFieldList(DbConnection connection, DbTransaction tx, Guid ChecklistTypeGUID)
        {
            System.Collections.Generic.List<ChecklistTypeField> retval = new System.Collections.Generic.List<ChecklistTypeField>();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;

                cmd.CommandText =
@"SELECT ChecklistTypeFields.*
FROM ChecklistTypeFields
WHERE ChecklistTypeFields.ChecklistTypeGUID = @ChecklistTypeGUID
ORDER BY ChecklistTypeFields.Rank
";

                SQLUtils.AddParameter(cmd, "@ChecklistTypeGUID", ChecklistTypeGUID);

                using (var reader = cmd.ExecuteReader())
                
                {
                    while (reader.Read())
                    {
                        ChecklistTypeField item = new ChecklistTypeField();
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
        /// Writes every mapped column, with the enum as name text and the column as an int,
        /// matching what SetPropertiesWithReader reads back.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("ChecklistTypeGUID", this.ChecklistTypeGUID);
            values.AddFieldValue("ChecklistTypeFieldName", this.ChecklistTypeFieldName);
            values.AddFieldValue("ChecklistFieldDataType", this.ChecklistFieldDataType.ToString(), FLEN_ChecklistControlType);
            values.AddFieldValue("IsMandatory", this.IsMandatory);
            values.AddFieldValue("ChecklistColumn", (int)this.ChecklistColumn);
            values.AddFieldValue("Rank", this.Rank);
            values.AddFieldValue("IsActive", this.IsActive);
        }
        #endregion

        #region BeforeSave 

        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {           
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
