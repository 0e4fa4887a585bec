/*
 * Turns checklist enum values into display labels and fills combo boxes with them. Status and
 * field type members without a case fall back to the enum's own ToString, while unknown columns
 * map to an empty string. The Init methods clear a combo box and add one ComboBoxItem per enum
 * value, pairing the label with the value. ToDisplay applies the column mapping to ChecklistColumn
 * values and plain ToString to anything else.
 */
using System;
using System.Windows.Forms;
using Renronia;
using GalnoBex.Controls;

namespace Alravik.VisualCasino.BL
{
	class ChecklistEnums: IToDisplay
	{
		//---------------------------------------------------------------------------------------
		//
		// ChecklistStatus Enumeration Helper
		//
		//---------------------------------------------------------------------------------------
		public static string ChecklistStatusToName(ChecklistStatus checklistStatus)
		{
			switch(checklistStatus)
			{
				case ChecklistStatus.Open:
					return "Open";
				case ChecklistStatus.Closed:
					return "Closed";
				case ChecklistStatus.Void:
					return "Void";
				default:
					// An enum member without a case shows its identifier; a value cast from an
					// undefined integer shows the number itself.
					return checklistStatus.ToString();
			}
		}
		
		public static void InitChecklistStatusComboBox(ComboBox cb)
		{
			// Clearing first keeps repeated calls from adding the entries twice.
			cb.Items.Clear();

			// Enum.GetValues returns values in order of their underlying numbers, so the combo box
			// lists them in that order rather than alphabetically.
			foreach(ChecklistStatus value in Enum.GetValues(typeof(ChecklistStatus)))
			{
				cb.Items.Add
					(new ComboBoxItem(ChecklistStatusToName(value), value));
			}
		}
		
		//---------------------------------------------------------------------------------------
		//
		// ControlType Enumeration Helper
		//
		//---------------------------------------------------------------------------------------
		public static string ChecklistControlTypeToName(ChecklistFieldDataType checklistFieldDataType)
		{
			switch(checklistFieldDataType)
			{
				case ChecklistFieldDataType.Header:
					return "Header";
				case ChecklistFieldDataType.Label:
					return "Label";
				case ChecklistFieldDataType.Checkbox:
					return "Checkbox";
				case ChecklistFieldDataType.SingleLineText:
					return "Single Line Text";
				case ChecklistFieldDataType.MultiLineText:
					return "Multi-Line Text";
				case ChecklistFieldDataType.WholeNumber:
					return "Whole Number";
				case ChecklistFieldDataType.DecimalNumber:
					return "Decimal Number";
				case ChecklistFieldDataType.DollarAmount:
					return "Dollar Amount";
				case ChecklistFieldDataType.Patron:
					return "Patron";
				case ChecklistFieldDataType.Employee:
					return "Employee";
				case ChecklistFieldDataType.Date:
					return "Date";
				case ChecklistFieldDataType.Time:
					return "Time";
				case ChecklistFieldDataType.DateTime:
					return "Date/Time";
				default:
					return checklistFieldDataType.ToString();
			}
		}

		public static void InitChecklistControlTypeComboBox(ComboBox cb)
		{
			cb.Items.Clear();

			// Every field data type is listed, including Header and Label.
			foreach(ChecklistFieldDataType value in Enum.GetValues(typeof(ChecklistFieldDataType)))
			{
				cb.Items.Add
					(new ComboBoxItem(ChecklistControlTypeToName(value), value));
			}
		}

		public static string ChecklistColumnToName(ChecklistColumn column)
		{
			switch (column)
			{
				case ChecklistColumn.column1:
					return "Column 1";
				case ChecklistColumn.column2:
					return "Column 2";
				default:
					// Any value other than the two columns gets an empty label.
					return "";
			}
		}

		/// <summary>
		/// A null obj fails the type check and then throws a NullReferenceException at
		/// obj.ToString().
		/// </summary>
		public string ToDisplay(object obj)
		{
			if (obj is ChecklistColumn)
			{
				return ChecklistColumnToName((ChecklistColumn)obj);
			}
			else
				return obj.ToString();
		}
		
	}
}
