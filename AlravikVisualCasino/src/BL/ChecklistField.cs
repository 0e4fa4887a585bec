/*
 * Holds one answer on a checklist: the stored value for one checklist type field, plus that
 * field's name, data type, column, rank and mandatory and active flags. Objects are filled in one
 * of two ways. Loaded answers come from a joined ChecklistFields and ChecklistTypeFields row
 * through SetPropertiesWithReader. New answers get their metadata copied from a ChecklistTypeField
 * by SetMetadataWithChecklistTypeField. Column1 and Column2 turn the field into a name and value
 * pair for display, formatting the value by data type, and FontSize makes headers larger.
 * AddFieldValues passes on the value, the links, the mandatory flag, the column and the rank, but
 * not the name, data type or active flag read from the join.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.Common;
using System.Security.Cryptography;
using System.Net.Mail;

using Renronia;
using Renronia.Data;


namespace Alravik.VisualCasino.BL
{
	class ChecklistField : DbObject
	{
		/// <summary>
		/// Length limit passed with the Value column in AddFieldValues; multi-line text is also
		/// written in full to ValueText.
		/// </summary>
		public const int FLEN_FieldValue = 500;

		#region Private Member Variables
		private Guid checklistGUID = Guid.Empty;
		private Guid checklistTypeFieldGuid = Guid.Empty;
		private string fieldValue;
		private string fieldValueText;
		private string displayValue;

		private string checklistTypeFieldName;
		/// <summary>
		/// Header is also the type Clear resets to, and the only type FontSize shows at 14.
		/// </summary>
		private ChecklistFieldDataType checklistFieldDataType = ChecklistFieldDataType.Header;
		private bool isMandatory = false;
		private bool isActive = false;
		private ChecklistColumn checklistColumn;
		private int rank = 0;
		#endregion

		#region constructor/destructor
		/**************************************************************/
		public ChecklistField()
		{
			TableName = "ChecklistFields";
			RecordIDFieldName = "ChecklistFieldGUID";
		}
		#endregion

		#region Public Properties

		/**************************************************************/
        public System.Guid ChecklistFieldGUID    
		{
			get { return RecordID; }
			set { RecordID = value; }
		}

		/**************************************************************/
		public Guid ChecklistGUID
		{
			get { return checklistGUID; }
			set { checklistGUID = value; }
		}

		/**************************************************************/
		public Guid ChecklistTypeFieldGuid
		{
			get { return checklistTypeFieldGuid; }
			set { checklistTypeFieldGuid = value; }
		}

		/**************************************************************/
		public string FieldValue
		{
			get { return fieldValue; }
			set { fieldValue = value; }
		}

		/**************************************************************/
		public string FieldValueText
		{
			get { return fieldValueText; }
			set { fieldValueText = value; }
		}

		/**************************************************************/
		public string DisplayValue
		{
			get { return displayValue; }
			set { displayValue = value; }
		}

		/**************************************************************/
		public string ChecklistFieldDataTypeString
		{
			get { return this.ChecklistFieldDataType.ToString(); }
		}

		/**************************************************************/
		public int FontSize
		{
			get
			{
				// Headers get 14 and every other data type gets 10.
				if (this.ChecklistFieldDataType == ChecklistFieldDataType.Header)
					return 14;
				else
					return 10;
			}
		}
		/**************************************************************/
		public string Column1
		{
			get
			{
				// Every branch, including default, returns ChecklistTypeFieldName, so the first
				// column is the field's name for all data types.
				switch (this.ChecklistFieldDataType)
				{
					case ChecklistFieldDataType.Header:
						return ChecklistTypeFieldName;
					case ChecklistFieldDataType.Label:
						return ChecklistTypeFieldName;
					case ChecklistFieldDataType.Checkbox:
						return ChecklistTypeFieldName;
					case ChecklistFieldDataType.SingleLineText:
					case ChecklistFieldDataType.MultiLineText:
					case ChecklistFieldDataType.WholeNumber:
					case ChecklistFieldDataType.DecimalNumber:
					case ChecklistFieldDataType.DollarAmount:
						return ChecklistTypeFieldName;
					case ChecklistFieldDataType.Patron:
					case ChecklistFieldDataType.Employee:
						return ChecklistTypeFieldName;
					case ChecklistFieldDataType.Date:
						return ChecklistTypeFieldName;
					case ChecklistFieldDataType.Time:
						return ChecklistTypeFieldName;
					case ChecklistFieldDataType.DateTime:
						return ChecklistTypeFieldName;
					default:
						return ChecklistTypeFieldName;
				}
			}
		}
		/**************************************************************/
		public string Column2
		{
			get
			{
				// The second column is the answer formatted for its data type; headers and labels
				// carry no answer and show blank.
				switch (this.ChecklistFieldDataType)
				{
					case ChecklistFieldDataType.Header:
						return "";
					case ChecklistFieldDataType.Label:
						return "";
					case ChecklistFieldDataType.Checkbox:
						// An empty value shows as blank. Otherwise Boolean.Parse throws on any text
						// other than "True" or "False", so checkbox values must be stored in that form.
						return string.IsNullOrEmpty(FieldValue) ? "" : Toolkit.BooleanToYesNo(Boolean.Parse(FieldValue));
					case ChecklistFieldDataType.SingleLineText:
					case ChecklistFieldDataType.MultiLineText:
					case ChecklistFieldDataType.WholeNumber:
					case ChecklistFieldDataType.DecimalNumber:
					case ChecklistFieldDataType.DollarAmount:
						// Text and number types show the stored string as it is, with no numeric
						// formatting applied.
						return FieldValue;
					case ChecklistFieldDataType.Patron:
					case ChecklistFieldDataType.Employee:
						// Patron and Employee answers hold a person GUID in FieldValue, so the
						// readable text comes from DisplayValue. Neither SetPropertiesWithReader
						// nor Clear sets DisplayValue, so it stays null until a caller assigns it.
						return DisplayValue;
					case ChecklistFieldDataType.Date:
						// DateTime.Parse uses the current culture and throws on text it cannot
						// read. An empty value shows as blank and is never parsed; the same rule
						// holds for Time and DateTime below.
						return string.IsNullOrEmpty(FieldValue) ? "" : VisualCasinoToolkit.DateFormatter(DateTime.Parse(FieldValue));
					case ChecklistFieldDataType.Time:
						return string.IsNullOrEmpty(FieldValue) ? "" : VisualCasinoToolkit.TimeFormatter(DateTime.Parse(FieldValue));
					case ChecklistFieldDataType.DateTime:
						return string.IsNullOrEmpty(FieldValue) ? "" : VisualCasinoToolkit.DateTimeFormatter(DateTime.Parse(FieldValue));
					default:
						return FieldValue;
				}
			}
		}

		/**************************************************************/
		public bool IsMandatory
		{
			get { return isMandatory; }
			set { isMandatory = value; }
		}
		/**************************************************************/
		public ChecklistColumn ChecklistColumn
		{
			get { return checklistColumn; }
			set { checklistColumn = value; }
		}

		/**************************************************************/
		public int Rank
		{
			get { return rank; }
			set { rank = value; }
		}
		/**************************************************************/
		public ChecklistFieldDataType ChecklistFieldDataType
		{
			get
			{
				return checklistFieldDataType;
			}
			set
			{
				checklistFieldDataType = value;
			}
		}
		/**************************************************************/
		public string ChecklistTypeFieldName
		{
			get
			{
				return checklistTypeFieldName;
			}
			set
			{
				checklistTypeFieldName = value;
			}
		}
		/**************************************************************/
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
		/**************************************************************/
		#endregion

		#region DbObject Members
		/**************************************************************/
		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			ChecklistGUID = SQLUtils.ReadGuid(reader, "ChecklistGUID");
			ChecklistTypeFieldGuid = SQLUtils.ReadGuid(reader, "ChecklistTypeFieldGuid");
			FieldValue = SQLUtils.ReadString(reader, "Value");
			FieldValueText = SQLUtils.ReadString(reader, "ValueText");
			IsMandatory = SQLUtils.ReadLogicalInt(reader, "IsMandatory");
			// The column arrives as an int and is cast to the enum. Example: a stored 0 or -1
			// becomes 1.
			int colVal = SQLUtils.ReadInt(reader, "ChecklistColumn");
			if (colVal <= 0) colVal = 1;  // default to column1
			ChecklistColumn = (ChecklistColumn)colVal;
			Rank = SQLUtils.ReadInt32(reader, "Rank");
			// Enum.Parse needs the text from the joined ChecklistTypeFields row to match a member
			// name exactly, such as "Checkbox"; any other text throws.
			ChecklistFieldDataType = (ChecklistFieldDataType)Enum.Parse(typeof(ChecklistFieldDataType), SQLUtils.ReadString(reader, "ChecklistFieldDataType"));
			ChecklistTypeFieldName = SQLUtils.ReadString(reader, "ChecklistTypeFieldName");
			IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");

			// This check must come after the data type is parsed. AddFieldValues writes the full
			// multi-line answer to ValueText, so a non-empty ValueText replaces the Value read
			// above.
			if (this.ChecklistFieldDataType == ChecklistFieldDataType.MultiLineText && FieldValueText != "")
				FieldValue = FieldValueText;
		}
		/**************************************************************/
		public override void Clear()
		{
			base.Clear();
			ChecklistGUID = Guid.Empty;
			ChecklistTypeFieldGuid = Guid.Empty;
			FieldValue = "";
			FieldValueText = "";
			ChecklistColumn = ChecklistColumn.column1;
			Rank = 0;
			ChecklistFieldDataType = ChecklistFieldDataType.Header;
			ChecklistTypeFieldName = "";
		}
		/**************************************************************/
		public void SetMetadataWithChecklistTypeField(ChecklistTypeField checklistTypeField)
		{
			// Copies the template field's metadata so a new answer can be shown and saved without
			// a database read. FieldValue and ChecklistGUID are not touched and must be set
			// separately.
			this.ChecklistTypeFieldGuid = checklistTypeField.ChecklistTypeFieldGUID;
			this.ChecklistFieldDataType = checklistTypeField.ChecklistFieldDataType;
			this.ChecklistTypeFieldName = checklistTypeField.ChecklistTypeFieldName;
			this.IsMandatory = checklistTypeField.IsMandatory;
			this.IsActive = checklistTypeField.IsActive;
			this.ChecklistColumn = checklistTypeField.ChecklistColumn;
			this.Rank = checklistTypeField.Rank;
		}

		#endregion

		#region Database Operations

		/**************************************************************/
		/// <summary>
		/// Get a SQL SELECT ... FROM expression, limited to maxResults rows when given
		/// </summary>
		public static string GetPropertiesSelectFrom(int? maxResults)
		{
			return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
		}
		/**************************************************************/
		/// <summary>
		/// Get a SQL SELECT expression, limited to maxResults rows when given
		/// </summary>
		public static string GetPropertiesSelect(int? maxResults)
		{
			// Example: maxResults 20 gives "SELECT TOP 20". The extra columns supply the type
			// field name, data type and active flag that SetPropertiesWithReader reads alongside
			// ChecklistFields.*.
			string result = (maxResults == null) ? "SELECT" : "SELECT TOP " + maxResults.Value.ToString();

			result += @" ChecklistFields.*,
	ChecklistTypeFields.ChecklistTypeFieldName,
	ChecklistTypeFields.ChecklistFieldDataType,
    ChecklistTypeFields.ChecklistColumn,
	ChecklistTypeFields.IsActive";

			return result;
		}
		/**************************************************************/
		public static string GetPropertiesFrom()
		{
			// The INNER JOIN leaves out any answer whose type field row is missing, so such
			// answers are never loaded.
			string result = @"FROM ChecklistFields
INNER JOIN ChecklistTypeFields
ON ChecklistTypeFields.ChecklistTypeFieldGuid = ChecklistFields.ChecklistTypeFieldGuid
";
			return result;
		}
		/**************************************************************/
		public static List<ChecklistField> FetchChecklistFieldList(DbConnection connection, DbTransaction tx, Guid checklistGUID)
		{
			List<ChecklistField> result = new List<ChecklistField>();

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				// This query lists its own columns rather than calling GetPropertiesSelectFrom. It
				// orders by Rank, so the list follows the form's field order, and it reads
				// ChecklistColumn, Rank and IsMandatory from ChecklistFields.*.
				command.CommandText = @"SELECT     
	ChecklistFields.*,
	ChecklistTypeFields.ChecklistTypeFieldName,
	ChecklistTypeFields.ChecklistFieldDataType,
	ChecklistTypeFields.IsActive
FROM ChecklistFields
INNER JOIN ChecklistTypeFields
ON ChecklistTypeFields.ChecklistTypeFieldGuid = ChecklistFields.ChecklistTypeFieldGuid
WHERE ChecklistFields.ChecklistGUID = @ChecklistGUID
ORDER BY ChecklistFields.Rank
";
				// The checklist GUID is passed as a parameter; no matching rows gives an empty
				// list.
				SQLUtils.AddParameter(command, "@ChecklistGUID", checklistGUID);

				using (DbDataReader reader = command.ExecuteReader())
				while (reader.Read())
				{
					ChecklistField newObject = new ChecklistField();
					newObject.SetPropertiesWithReader(reader);
					result.Add(newObject);
				}
			}
			return result;
		}
		/**************************************************************/
		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("ChecklistGUID", ChecklistGUID);
			values.AddFieldValue("ChecklistTypeFieldGuid", ChecklistTypeFieldGuid);
			// FLEN_FieldValue (500) is passed as the size of the Value column.
			values.AddFieldValue("Value", FieldValue, FLEN_FieldValue);

			// Only multi-line text writes ValueText. That column holds the full answer, which
			// SetPropertiesWithReader prefers over Value on reload.
			if (this.ChecklistFieldDataType == ChecklistFieldDataType.MultiLineText)
			{
				values.AddFieldValue("ValueText", FieldValue);
			} 
			values.AddFieldValue("IsMandatory", IsMandatory);
			
			// The enum is stored as its integer, and SetPropertiesWithReader casts it back after
			// mapping 0 or less to 1.
			values.AddFieldValue("ChecklistColumn", (int)ChecklistColumn);
			values.AddFieldValue("Rank", Rank);
		}
		/**************************************************************/
		#endregion
	}
}
