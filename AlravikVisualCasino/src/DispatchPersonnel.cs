/*
 * Holds one employee's assignment to a dispatch, stored in the DispatchPersonnels table, plus
 * read-only copies of dispatch, employee and person data taken from joined queries. AddFieldValues
 * writes only the record's own columns. All other values come in through SetPropertiesWithReader
 * from rows whose column aliases are set in GetSelectList, so the select list and the reader
 * mapping must change together. GetPropertiesSelectFrom joins existing assignments and feeds
 * GetList, IsDuplicate and SelectQuery, while GetAvailablePropertiesSelectFrom lists employees who
 * have no open assignment. Saving passes this record's personnel status up to its dispatch in
 * SaveChildren, and the static UpdatePersonnelStatus overloads push a dispatch status down to all
 * of that dispatch's assignments.
 */
using System;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Data;
using System.Collections.Generic;
using Alravik.VisualCasino.BL;

namespace Alravik.VisualCasino
{
	public class DispatchPersonnel : DbObject, ILoader, ISelectQuery
	{
		/// <summary>
		/// Selected items from query called by GetSelectList.
		/// </summary>
		public DispatchStatus DispatchStatus { get; set; }
		public string DispatchNumber { get; set; }
		public DateTime DispatchDateTime { get; set; }
		public Guid DispatchGeneralLocationGuid { get; set; }
		public string DispatchGeneralLocationName { get; set; }
		public Guid DispatchSpecificLocationGuid { get; set; }
		public string DispatchSpecificLocationName { get; set; }
		/// <summary>
		/// Joins the two dispatch location names, each only when its Guid is set: general "Lobby"
		/// and specific "Bar" give "Lobby - Bar", general only gives "Lobby", and specific only
		/// gives " - Bar".
		/// </summary>
		public string DispatchLocation
		{
			get
			{
				string location = "";
				if (!DispatchGeneralLocationGuid.Equals(Guid.Empty))
				{
					location = this.DispatchGeneralLocationName;
				}
				if (!DispatchSpecificLocationGuid.Equals(Guid.Empty))
				{
					location += " - " + this.DispatchSpecificLocationName;
				}
				return location;
			}
		}
		
		public string RadioID { get; set;}
		public string CallSign { get; set; }
		public string Shift { get; set; }
		public string ShiftTime { get; set; }
		public Guid AssignedGeneralLocationGuid { get; set; }
		public string AssignedGeneralLocationName { get; set; }
		public string Certification { get; set; }
		public bool IsActive { get; set; }
		public Guid PersonGuid { get; set; }
		public int PersonID { get; set; }
		public string EmployeeNumber { get; set; }
		public string LastName { get; set; }
		public string FirstName { get; set; }
		public string MiddleName { get; set; }
		public string Gender { get; set; }
		/// <summary>
		/// Both FullName and SortName format the three name parts through Name.ToString(true).
		/// </summary>
		public string FullName { get { Name name = new Name(FirstName, MiddleName, LastName); return name.ToString(true); } }
		/// <summary>
		/// Adds the gender in brackets only when it is Male or Female in any letter case, and keeps
		/// the stored casing: "female" gives "Jo Doe (female)". Any other value, including an empty
		/// one, leaves the plain full name.
		/// </summary>
		public string FullNameWithGender {
			get {
				string nameAndGender = FullName;
				if (string.Equals(Gender, "Male", StringComparison.OrdinalIgnoreCase) ||
				    string.Equals(Gender, "Female", StringComparison.OrdinalIgnoreCase)) {
					nameAndGender = nameAndGender + " (" + Gender + ")";
				}
				return nameAndGender;
			}
		}
		public string SortName { get { Name name = new Name(FirstName, MiddleName, LastName); return name.ToString(true); } }
		
		
		/// <summary>
		/// These four fields are the record's own stored columns. The auto-properties above are
		/// only filled by reading joined rows or by UpdateDispatchEmployeeFields.
		/// </summary>
		private Guid dispatchGuid = Guid.Empty;
		private Guid dispatchEmployeeGuid = Guid.Empty;
		private DispatchPersonnelStatus dispatchPersonnelStatus = DispatchPersonnelStatus.None;
		private string dispatchPersonnelNote = "";
		
		public Guid DispatchGuid { get { return dispatchGuid; } set { dispatchGuid = value; } }
		public Guid DispatchEmployeeGuid { get { return dispatchEmployeeGuid; } set { dispatchEmployeeGuid = value; } }
		public DispatchPersonnelStatus DispatchPersonnelStatus { get { return dispatchPersonnelStatus; } set { dispatchPersonnelStatus = value; } }
		public string DispatchPersonnelNote { get { return dispatchPersonnelNote; } set { dispatchPersonnelNote = value; } }
		/// <summary>
		/// The assignment's key is the base record id, so setting it changes RecordID.
		/// </summary>
		public Guid DispatchPersonnelGuid { get { return this.RecordID; } set { this.RecordID = value; } }
		
		/// <summary>
		/// A new instance counts as modified and not yet in the database, so saving it inserts a
		/// row into DispatchPersonnels, keyed by DispatchPersonnelGuid.
		/// </summary>
		public DispatchPersonnel()
		{
			Clear();
			this.IsModified = true;
			this.InDatabase = false;
			this.tableName = "DispatchPersonnels";
			this.recordIDFieldName = "DispatchPersonnelGuid";
		}
		
		public override void Clear()
		{
			base.Clear();
			this.DispatchPersonnelGuid = Guid.Empty;
			dispatchGuid = Guid.Empty;
			dispatchEmployeeGuid = Guid.Empty;
			dispatchPersonnelStatus = DispatchPersonnelStatus.None;
			dispatchPersonnelNote = "";
			
			// The dispatch status resets to CalledIn rather than to a None value. IsActive below
			// defaults to true.
			DispatchStatus = DispatchStatus.CalledIn;
			DispatchNumber = "";
			DispatchDateTime = DateTime.MinValue;
			DispatchGeneralLocationGuid = Guid.Empty;
			DispatchGeneralLocationName = "";
			DispatchSpecificLocationGuid = Guid.Empty;
			DispatchSpecificLocationName = "";
			
			RadioID = "";
			CallSign = "";
			Shift = "";
			ShiftTime = "";	
			AssignedGeneralLocationGuid = Guid.Empty;
			AssignedGeneralLocationName = "";
			Certification = "";
			this.IsActive = true;
			PersonGuid = Guid.Empty;
			PersonID = 0;
			EmployeeNumber = "";
			FirstName = "";
			LastName = "";
			MiddleName = "";
			Gender = "";
		}
		
		
		/// <summary>
		/// Copies every value, including the same record id, into a new unsaved instance, but
		/// forces the personnel status to DispatchedToScene whatever the source held. The
		/// updateDispatchStatus flag is not copied, so the copy starts with it set to true.
		/// </summary>
		public DispatchPersonnel DuplicateForDispatch()
		{
			DispatchPersonnel duplicate = new DispatchPersonnel() {
				DispatchPersonnelGuid = DispatchPersonnelGuid,
				DispatchGuid = dispatchGuid,
				DispatchEmployeeGuid = dispatchEmployeeGuid,
				DispatchPersonnelStatus = DispatchPersonnelStatus.DispatchedToScene,
				DispatchPersonnelNote = dispatchPersonnelNote,
				
				DispatchStatus = DispatchStatus,
				DispatchNumber = DispatchNumber,
				DispatchDateTime = DispatchDateTime,
				DispatchGeneralLocationGuid = DispatchGeneralLocationGuid,
				DispatchGeneralLocationName = DispatchGeneralLocationName,
				DispatchSpecificLocationGuid = DispatchSpecificLocationGuid,
				DispatchSpecificLocationName = DispatchSpecificLocationName,
				RadioID = RadioID,
				CallSign = CallSign,
				Shift = Shift,
				ShiftTime = ShiftTime,	
				AssignedGeneralLocationGuid = AssignedGeneralLocationGuid,
				AssignedGeneralLocationName = AssignedGeneralLocationName,
				Certification = Certification,
				IsActive = IsActive,
				PersonGuid = PersonGuid,
				PersonID = PersonID,
				EmployeeNumber = EmployeeNumber,
				FirstName = FirstName,
				LastName = LastName,
				MiddleName = MiddleName,
				Gender = Gender
			};
			return duplicate;
		}
		
		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("dispatchGuid", dispatchGuid);
			values.AddFieldValue("dispatchEmployeeGuid", dispatchEmployeeGuid);
			// The status is stored as its enum name. SetPropertiesWithReader parses that name
			// back, and the SQL below compares against Returned.ToString(), so renaming an enum
			// member changes what is matched.
			values.AddFieldValue("dispatchPersonnelStatus", dispatchPersonnelStatus.ToString());
			values.AddFieldValue("dispatchPersonnelNote", dispatchPersonnelNote);
		}
		
		/// <summary>
		/// Copies the employee's record id and assignment details onto this record. The person and
		/// name fields are left as they are.
		/// </summary>
		public void UpdateDispatchEmployeeFields(DispatchEmployee dispatchEmployee)
		{
			dispatchEmployeeGuid = dispatchEmployee.RecordID;
			RadioID = dispatchEmployee.RadioID;
			CallSign = dispatchEmployee.CallSign;
			Shift = dispatchEmployee.Shift;
			ShiftTime = dispatchEmployee.ShiftTime;	
			AssignedGeneralLocationGuid = dispatchEmployee.GeneralLocationGuid;
			AssignedGeneralLocationName = dispatchEmployee.GeneralLocationName;
			Certification = dispatchEmployee.Certification;
			this.IsActive = dispatchEmployee.IsActive;				
			
		}
		
		// Returns the names without the ", ".
		public static string GetSelectList()
		{
			// Keep track of what is mapped in SetPropertiesWithReader.
			string text = @"DispatchPersonnels.DispatchPersonnelGuid
, DispatchPersonnels.DispatchGuid
, ISNULL(DispatchPersonnels.DispatchEmployeeGuid, DispatchEmployees.DispatchEmployeeGuid) as DispatchEmployeeGuid
, DispatchPersonnels.DispatchPersonnelStatus
, DispatchPersonnels.DispatchPersonnelNote
, Dispatches.DispatchStatus
, Dispatches.DispatchNumber
, Dispatches.DispatchDateTime
, Dispatches.GeneralLocationGuid as DispatchGeneralLocationGuid
, DispatchGeneralLocations.GeneralLocationName as DispatchGeneralLocationName
, Dispatches.SpecificLocationGuid as DispatchSpecificLocationGuid
, DispatchSpecificLocations.SpecificLocationName as DispatchSpecificLocationName
, DispatchEmployees.RadioID 
, DispatchEmployees.CallSign 
, DispatchEmployees.Shift 
, DispatchEmployees.ShiftTime
, DispatchEmployees.GeneralLocationGuid AS AssignedGeneralLocationGuid
, DispatchEmployees.IsActive AS IsActive
, AssignedGeneralLocations.GeneralLocationName AS AssignedGeneralLocationName
, DispatchEmployees.Certification
, Persons.PersonGuid
, Persons.PersonID
, Persons.LastName
, Persons.MiddleName
, Persons.Gender
, Persons.FirstName
, Persons.EmployeeNumber
";
			// The text has no SELECT keyword and no FROM clause. Callers prepend "SELECT " and
			// append their own joins.
			return text;
		}	
		
		/// <summary>
		/// The location joins are nested inside the Dispatches join, so a missing location leaves
		/// its columns NULL. The inner joins drop any assignment whose dispatch, employee or person
		/// row is missing. No WHERE clause is added, so callers append their own.
		/// </summary>
		public static string GetPropertiesSelectFrom()
		{
			string text = "SELECT " + GetSelectList() + @"
FROM DispatchPersonnels
INNER JOIN Dispatches
    LEFT JOIN GeneralLocations as DispatchGeneralLocations
    ON DispatchGeneralLocations.GeneralLocationGuid = Dispatches.GeneralLocationGuid
    LEFT JOIN SpecificLocations as DispatchSpecificLocations
    ON DispatchSpecificLocations.SpecificLocationGuid = Dispatches.SpecificLocationGuid
ON Dispatches.DispatchGuid = DispatchPersonnels.DispatchGuid
INNER JOIN DispatchEmployees
    INNER JOIN Persons
    ON Persons.PersonGuid = DispatchEmployees.EmployeeGuid
    LEFT JOIN GeneralLocations as AssignedGeneralLocations
    ON AssignedGeneralLocations.GeneralLocationGuid = DispatchEmployees.GeneralLocationGuid
ON DispatchEmployees.DispatchEmployeeGuid = DispatchPersonnels.DispatchEmployeeGuid
";
			return text;
		}

		/// <summary>
		/// Returns one row for each employee of an active person who has no assignment outside the
		/// Returned status. Those rows carry NULL personnel and dispatch columns, which is why the
		/// select list falls back to DispatchEmployees for DispatchEmployeeGuid.
		/// </summary>
		public static string GetAvailablePropertiesSelectFrom()
		{
			// The status and active checks sit in the ON clause and not in WHERE, so the right
			// join still keeps an employee when none of their assignments match. The WHERE clause
			// then keeps only those unmatched rows.
			string text = "SELECT " + GetSelectList() + @"
FROM DispatchPersonnels
INNER JOIN Dispatches
    LEFT JOIN GeneralLocations as DispatchGeneralLocations
    ON DispatchGeneralLocations.GeneralLocationGuid = Dispatches.GeneralLocationGuid
    LEFT JOIN SpecificLocations as DispatchSpecificLocations
    ON DispatchSpecificLocations.SpecificLocationGuid = Dispatches.SpecificLocationGuid
ON Dispatches.DispatchGuid = DispatchPersonnels.DispatchGuid
RIGHT JOIN DispatchEmployees
    LEFT JOIN GeneralLocations as AssignedGeneralLocations
    ON AssignedGeneralLocations.GeneralLocationGUID = DispatchEmployees.GeneralLocationGUID
    INNER JOIN Persons
        --INNER JOIN PersonGroups
        --ON PersonGroups.PersonGuid = Persons.PersonGuid
        --AND PersonGroups.GroupName = 'Dispatch'
    ON Persons.PersonGuid = DispatchEmployees.EmployeeGuid
    AND Persons.IsActive <> 0
ON DispatchEmployees.DispatchEmployeeGUID = DispatchPersonnels.DispatchEmployeeGuid
AND DispatchEmployees.IsActive <> 0
AND DispatchPersonnels.DispatchPersonnelStatus <> '" + DispatchPersonnelStatus.Returned.ToString() + @"'
WHERE DispatchPersonnels.DispatchPersonnelGuid IS NULL
";
			return text;
		}
		
		/// <summary>
		/// Reads by the aliases given in GetSelectList. IsActive therefore comes from the
		/// DispatchEmployees row, not from Persons.
		/// </summary>
		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);

			this.dispatchGuid = SQLUtils.ReadGuid(reader, "DispatchGuid");
			this.dispatchEmployeeGuid = SQLUtils.ReadGuid(reader, "DispatchEmployeeGuid");
			this.dispatchPersonnelStatus = DispatchEnums.ParsePersonnelStatus( SQLUtils.ReadString(reader, "DispatchPersonnelStatus") );
			this.dispatchPersonnelNote = SQLUtils.ReadString(reader, "dispatchPersonnelNote");

			this.DispatchStatus = DispatchEnums.ParseStatus( SQLUtils.ReadString(reader, "DispatchStatus") );
			this.DispatchNumber = SQLUtils.ReadString(reader, "DispatchNumber");
			this.DispatchDateTime = SQLUtils.ReadDateTime(reader, "DispatchDateTime");
			this.DispatchGeneralLocationGuid = SQLUtils.ReadGuid(reader, "DispatchGeneralLocationGuid");
			this.DispatchGeneralLocationName = SQLUtils.ReadString(reader, "DispatchGeneralLocationName");
			this.DispatchSpecificLocationGuid = SQLUtils.ReadGuid(reader, "DispatchSpecificLocationGuid");
			this.DispatchSpecificLocationName = SQLUtils.ReadString(reader, "DispatchSpecificLocationName");			
			
			this.RadioID = SQLUtils.ReadString(reader, "RadioID");
			this.CallSign = SQLUtils.ReadString(reader, "CallSign");
			this.Shift = SQLUtils.ReadString(reader, "Shift");
			this.ShiftTime = SQLUtils.ReadString(reader, "ShiftTime");			
			this.AssignedGeneralLocationGuid = SQLUtils.ReadGuid(reader, "AssignedGeneralLocationGuid");
			this.AssignedGeneralLocationName = SQLUtils.ReadString(reader, "AssignedGeneralLocationName");
			this.Certification = SQLUtils.ReadString(reader, "Certification");
			this.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
			this.PersonGuid = SQLUtils.ReadGuid(reader, "PersonGuid");
			this.PersonID = SQLUtils.ReadInt(reader, "PersonID");
			this.EmployeeNumber = SQLUtils.ReadString(reader, "EmployeeNumber");
			this.FirstName = SQLUtils.ReadString(reader, "FirstName");
			this.LastName = SQLUtils.ReadString(reader, "LastName");
			this.MiddleName = SQLUtils.ReadString(reader, "MiddleName");
			this.Gender = SQLUtils.ReadString(reader, "Gender");
		
		}

		/// <summary>
		/// True when at least one assignment joins for this dispatch and employee. Because it uses
		/// the inner-join query, a row whose employee or person is missing is not counted. It runs
		/// inside the caller's transaction.
		/// </summary>
		public static bool IsDuplicate(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid dispatchGuid, Guid dispatchEmployeeGuid)
		{
			using (DbCommand cmd = connection.CreateCommand()) {
				cmd.Transaction = trans;
				cmd.CommandText = GetPropertiesSelectFrom() + @"
WHERE DispatchPersonnels.DispatchGuid = " + SQLUtils.ToQuotedString(dispatchGuid)
					      + @"
AND DispatchPersonnels.DispatchEmployeeGuid = " + SQLUtils.ToQuotedString(dispatchEmployeeGuid);
				using (DbDataReader reader = cmd.ExecuteReader()) {
					return reader.Read();
				}
			}
		}
		
		/// <summary>
		/// Controls whether saving also updates the parent dispatch's status. Clear does not reset
		/// it, and it defaults to true.
		/// </summary>
		private bool updateDispatchStatus = true;
		public bool UpdateDispatchStatus { get { return updateDispatchStatus; } set { updateDispatchStatus = value; }}

		protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			if (updateDispatchStatus) {
				// The dispatch's status is derived from this record's personnel status. The
				// returned value is kept in DispatchStatus so the object matches what was written.
				DispatchStatus dispatchStatus = Dispatch.UpdateDispatchStatus(con, tx, DispatchGuid, DispatchPersonnelStatus);
				DispatchStatus = dispatchStatus;
			}
		}

		/// <summary>
		/// Sets every assignment of the dispatch to the given status, except those already
		/// Returned. For example, moving to ArrivedAtScene changes a DispatchedToScene row but
		/// leaves a Returned row as Returned.
		/// </summary>
		public static void UpdatePersonnelStatus(DbConnection connection, DbTransaction trans, Guid dispatchGuid, DispatchPersonnelStatus status)
		{
			using (DbCommand cmd = connection.CreateCommand()) {
				cmd.Transaction = trans;
				cmd.CommandText = "UPDATE DispatchPersonnels SET DispatchPersonnelStatus = " + SQLUtils.ToQuotedString(status.ToString())
					+ "\r\nWHERE DispatchPersonnels.DispatchGuid = " + SQLUtils.ToQuotedString(dispatchGuid)
					+ "\r\nAND DispatchPersonnels.DispatchPersonnelStatus <> " + SQLUtils.ToQuotedString(DispatchPersonnelStatus.Returned.ToString());
				cmd.ExecuteNonQuery();
			}
		}
		public static void UpdatePersonnelStatus(DbConnection connection, DbTransaction trans, Guid dispatchGuid, DispatchStatus dispatchStatus)
		{
			DispatchPersonnelStatus personnelStatus = DispatchPersonnelStatus.None;
			// A dispatch status not listed here keeps None. Completed maps to Returned, which
			// closes every open assignment of the dispatch.
			switch(dispatchStatus) {
				case DispatchStatus.CalledIn: personnelStatus = DispatchPersonnelStatus.None; break;
				case DispatchStatus.Dispatched: personnelStatus = DispatchPersonnelStatus.DispatchedToScene; break;
				case DispatchStatus.Arrived: personnelStatus = DispatchPersonnelStatus.ArrivedAtScene; break;
				case DispatchStatus.Completed: personnelStatus = DispatchPersonnelStatus.Returned; break;
			}
			UpdatePersonnelStatus(connection, trans, dispatchGuid, personnelStatus);
		}
		
		/// <summary>
		/// Returns the joined assignments for one dispatch in reader order, or an empty list when
		/// there are none.
		/// </summary>
		public static List<DispatchPersonnel> GetList(DbConnection connection, DbTransaction trans, Guid dispatchGuid)
		{
			List<DispatchPersonnel> personnel = new List<DispatchPersonnel>();
			using (DbCommand cmd = connection.CreateCommand()) {
				cmd.Transaction = trans;
				cmd.CommandText = GetPropertiesSelectFrom() 
					+ @"
WHERE DispatchPersonnels.DispatchGUID = @DispatchGUID";
				ConnectionUtils.AddParameter(cmd, "DispatchGUID", dispatchGuid);
				using (DbDataReader reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						var dispatchPersonnel = new DispatchPersonnel();
						dispatchPersonnel.SetPropertiesWithReader(reader);
						personnel.Add(dispatchPersonnel);
					}
				}
			}
			return personnel;
		}
		
		/// <summary>
		/// Instance access to the same reader mapping and joined query that the static members use.
		/// </summary>
		public void SetProperties(DbDataReader reader) {
			SetPropertiesWithReader(reader);
		}
		
		public string SelectQuery {
			get { return GetPropertiesSelectFrom(); }
		}
	}
}
