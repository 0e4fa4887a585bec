/*
 * Maps a department row to and from the database through the DbObject base. The constructor names
 * the Departments table and its GUID key column. SetPropertiesWithReader fills the fields from a
 * row of the SearchDepartments view or of the FetchDepartments procedure, and AddFieldValues
 * supplies the columns that are written back. The division code and name and the notify person's
 * three name parts are only read for display; AddFieldValues passes the division and notify-person
 * GUIDs but none of those texts. Static helpers build the select text, load a department list for
 * a combo box, and look up a department by division and name, creating one with a generated
 * "Dept-n" code when asked.
 */
using Renronia;
using Renronia.Data;
using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;

namespace Alravik.VisualCasino.BL {

    public class Department : DbObject {
        /// <summary>
        /// Maximum widths passed with the code and name values in AddFieldValues.
        /// </summary>
        public const int FLEN_DepartmentCode = 20;
        public const int FLEN_DepartmentName = 50;

        private Guid divisionGUID;
        private String departmentCode;
        private String departmentName;
        private bool isActive;
        /// <summary>
        /// This GUID is the notify person's value that AddFieldValues passes; the three name fields
        /// further down are filled only by the reader or SetPropertiesWithPerson.
        /// </summary>
        private Guid pvnNotifyPersonGUID;
        /// <summary>
        /// Division code and name come from the view row or from SetPropertiesWithDivision, and
        /// AddFieldValues does not pass them.
        /// </summary>
        private string divisionCode;
        private string divisionName;
        private string pvnNotifyPersonFirstName;
        private string pvnNotifyPersonMiddleName;
        private string pvnNotifyPersonLastName;
        private bool flagImportFound;

        /// <summary>
        /// DepartmentGUID is the base RecordID, so setting it changes the key the base object holds
        /// for this row.
        /// </summary>
        public Guid DepartmentGUID {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid DivisionGUID {
            get { return this.divisionGUID; }
            set { this.divisionGUID = value; }
        }

        public String DepartmentCode {
            get { return this.departmentCode; }
            set { this.departmentCode = value; }
        }

        public String DepartmentName {
            get { return this.departmentName; }
            set { this.departmentName = value; }
        }

        public bool IsActive {
            get { return this.isActive; }
            set { this.isActive = value; }
        }

        public Guid PvnNotifyPersonGUID {
            get { return this.pvnNotifyPersonGUID; }
            set { this.pvnNotifyPersonGUID = value; }
        }

        public String DivisionCode {
            get { return this.divisionCode; }
            set { this.divisionCode = value; }
        }

        public String DivisionName {
            get { return this.divisionName; }
            set { this.divisionName = value; }
        }

        public String PvnNotifyPersonFirstName {
            get { return this.pvnNotifyPersonFirstName; }
            set { this.pvnNotifyPersonFirstName = value; }
        }

        public String PvnNotifyPersonMiddleName {
            get { return this.pvnNotifyPersonMiddleName; }
            set { this.pvnNotifyPersonMiddleName = value; }
        }

        public String PvnNotifyPersonLastName {
            get { return this.pvnNotifyPersonLastName; }
            set { this.pvnNotifyPersonLastName = value; }
        }
        public bool FlagImportFound {
            get { return this.flagImportFound; }
            set { this.flagImportFound = value; }
        }


        /// <summary>
        /// TableName and RecordIDFieldName are handed to the DbObject base, while the static select
        /// text below reads from the SearchDepartments view instead of this table.
        /// </summary>
        public Department()
        {
            this.TableName = "Departments";
            this.RecordIDFieldName = "DepartmentGUID";
        }

        
        

        //-------------------------------------------------------------------------------------------
        //  Static selection of the select statement
        //-------------------------------------------------------------------------------------------

        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            // The line break lets callers append a WHERE clause directly. For example,
            // GetPropertiesSelectFrom(5) gives "SELECT TOP 5 Departments.*" followed by "FROM
            // SearchDepartments AS Departments".
            return Department.GetPropertiesSelect(maxResults) + "\r\n" + Department.GetPropertiesFrom();
        }

        //  Retrieves the select statement for the object
        public static string GetPropertiesSelect(int? maxResults)
        {
            string str;
            // A null maxResults leaves out TOP, so every matching row is returned; a value of 0
            // still emits TOP 0.
            if (maxResults.HasValue) {
                str = "SELECT TOP " + maxResults.Value.ToString();
            }
            else {
                str = "SELECT";
            }

            // The Departments qualifier here relies on the alias set in GetPropertiesFrom, so the
            // two parts only work together.
            str += " Departments.*\r\n";
            return str;
        }

        //  Retrieves the from clause for the object
        public static string GetPropertiesFrom()
        {
            return "FROM SearchDepartments AS Departments\r\n";
        }
        /// <summary>
        /// Runs the FetchDepartments procedure and builds one Department per returned row, in the
        /// order the procedure returns them. divisionGUID is typed object and is passed unchanged
        /// as a Guid parameter. How activeOnly and forceIncludeDepartmentGUID filter the rows is
        /// decided inside the procedure, not here.
        /// </summary>
        public static List<Department> FetchDepartmentList(DbConnection connection, DbTransaction tx, object divisionGUID, bool activeOnly, Guid forceIncludeDepartmentGUID) {
            List<Department> list = new List<Department>();

            using (DbCommand cmd = connection.CreateCommand()) {
                // tx may be null, which is what InitDepartmentComboBox passes; the command then
                // runs without a transaction.
                cmd.Transaction = tx;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "FetchDepartments";

                SQLUtils.AddParameter(cmd, "@DivisionGUID", divisionGUID, ParameterDirection.Input, DbType.Guid);
                SQLUtils.AddParameter(cmd, "@ActiveOnly", activeOnly);
                SQLUtils.AddParameter(cmd, "@ForceIncludeDepartmentGUID", forceIncludeDepartmentGUID, ParameterDirection.Input, DbType.Guid);

                using (DbDataReader reader = cmd.ExecuteReader()) {
                    while (reader.Read()) {
                        Department person = new Department();
                        // Each row must carry every column SetPropertiesWithReader reads,
                        // including the division and notify-person columns.
                        person.SetPropertiesWithReader(reader);
                        list.Add(person);
                    }
                }
            }

            return list;
        }

        //-------------------------------------------------------------------------------------------
        //  Static function intended to be used to bind the list of Departments to a ComboBox.
        //-------------------------------------------------------------------------------------------
        public static void InitDepartmentComboBox(DbConnection connection, ComboBox cb, Guid divisionGUID, bool activeOnly, Guid forceIncludeDepartmentGUID)
        {
            // DisplayMember and ValueMember are set before DataSource, so the list binds showing
            // DepartmentName and the selected value is the department's Guid.
            cb.DisplayMember = "DepartmentName";
            cb.ValueMember = "DepartmentGUID";
            // No transaction is passed here, so the list is read outside any transaction.
            List<Department> DepartmentList = Department.FetchDepartmentList(connection, null, divisionGUID, activeOnly, forceIncludeDepartmentGUID);
            cb.DataSource = DepartmentList;
        }

        //-------------------------------------------------------------------------------------------
        //  Reads the properties from the given DbDataReader
        //-------------------------------------------------------------------------------------------
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            // The base reads its own columns first; this override then adds the department,
            // division and notify-person columns.
            base.SetPropertiesWithReader(reader);

            this.DivisionGUID = SQLUtils.ReadGuid(reader, "DivisionGUID");
            this.DepartmentCode = SQLUtils.ReadString(reader, "DepartmentCode");
            // Only DepartmentName goes through Toolkit.ReadNullableString; the other strings use
            // SQLUtils.ReadString.
            this.DepartmentName = Toolkit.ReadNullableString(reader, "DepartmentName");
            // IsActive comes through ReadLogicalInt, the same reader CanDelete uses for its flag
            // column.
            this.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
            this.PvnNotifyPersonGUID = SQLUtils.ReadGuid(reader, "PvnNotifyPersonGUID");
            this.DivisionCode = SQLUtils.ReadString(reader, "DivisionCode");
            this.DivisionName = SQLUtils.ReadString(reader, "DivisionName");
            this.PvnNotifyPersonFirstName = SQLUtils.ReadString(reader, "PvnNotifyPersonFirstName");
            this.PvnNotifyPersonMiddleName = SQLUtils.ReadString(reader, "PvnNotifyPersonMiddleName");
            this.PvnNotifyPersonLastName = SQLUtils.ReadString(reader, "PvnNotifyPersonLastName");
        }

        //-------------------------------------------------------------------------------------------
        //  Clear all properties
        //-------------------------------------------------------------------------------------------
        public override void Clear()
        {
            // After Clear, a department defaults to active, with empty GUIDs and empty strings
            // rather than nulls.
            base.Clear();
            DivisionGUID = System.Guid.Empty;
            this.DepartmentCode = "";
            this.DepartmentName = "";
            this.IsActive = true;
            this.PvnNotifyPersonGUID = System.Guid.Empty;
            this.DivisionCode = "";
            this.DivisionName = "";
            this.PvnNotifyPersonFirstName = "";
            this.PvnNotifyPersonMiddleName = "";
            this.PvnNotifyPersonLastName = "";
        }

        //-------------------------------------------------------------------------------------------
        //  Determine whether the object can be deleted.
        //-------------------------------------------------------------------------------------------
        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            // The base check runs first. The CanDeleteDepartment procedure is only consulted when
            // the base allows deletion, and its NoDeleteReason and CanDelete columns then replace
            // the base answer.
            bool result = base.CanDelete(connection, transaction, out noDeleteReason);
            if (result) {
                // The GUID is written into the statement text as a quoted literal by
                // Toolkit.GuidToQuotedStr instead of being passed as a parameter.
                using (DbDataReader reader = ADOHelper.ExecuteReader(connection, transaction, "EXECUTE dbo.CanDeleteDepartment @DepartmentGUID = " + Toolkit.GuidToQuotedStr(DepartmentGUID))) {
                    // runs within the given transaction, if any
                    if (reader.Read()) {
                        // Only the first row is read. If the procedure returns no row, the else
                        // branch throws instead of keeping the base answer.
                        noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                        result = SQLUtils.ReadLogicalInt(reader, "CanDelete");
                    }
                    else
                        throw new Exception("No rows returned from CanDeleteDepartment stored procedure");
                }
            }
            return result;
        }


        //-------------------------------------------------------------------------------------------
        //  Provides convenient way to move some properties around.
        //-------------------------------------------------------------------------------------------
        public void SetPropertiesWithDivision(Division division) {
            // Copies the division's GUID, code and name onto this department; nothing is saved or
            // reloaded here.
            DivisionGUID = division.DivisionGUID;
            DivisionCode = division.DivisionCode;
            DivisionName = division.DivisionName;

        }

        //-------------------------------------------------------------------------------------------
        //  Provides convenient way to move some properties around.
        //-------------------------------------------------------------------------------------------
        public void SetPropertiesWithPerson(Person person) {
            // Copies just the three name parts. PvnNotifyPersonGUID is not set from the person, so
            // it has to be set separately when the person changes.
            PvnNotifyPersonFirstName = person.FirstName;
            PvnNotifyPersonMiddleName = person.MiddleName;
            PvnNotifyPersonLastName = person.LastName;
        }

        //-------------------------------------------------------------------------------------------
        //  Return the HTML for the Department
        //-------------------------------------------------------------------------------------------
        public string ToHtml()
        {
            // Each value is HTML-encoded before it is inserted, and every row has the same four
            // cells, two of them empty. The notify person's name is built by Toolkit.PrettyName
            // from the three name parts.
            return ""
                   + "<html>"
                   + "<head>"
                   + "</head>"
                   + "<body>"
                   + "<h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>Department</h1>"
                   + "<h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>General</h2>"
                   + "<table style='font: 12pt arial;width: 100%;'>"
                   + "<tr>"
                   +     "<td style='font-weight: bold;'>Division Code:</td>"
                   +     "<td>" + System.Web.HttpUtility.HtmlEncode(DivisionCode) + "</td>"
                   +     "<td></td>"
                   +     "<td></td>"
                   + "</tr>"
                   + "<tr>"
                   +     "<td style='font-weight: bold;'>Division Name:</td>"
                   +     "<td>" + System.Web.HttpUtility.HtmlEncode(DivisionName) + "</td>"
                   +     "<td></td>"
                   +     "<td></td>"
                   + "</tr>"
                   + "<tr>"
                   +     "<td style='font-weight: bold;'>Department Code:</td>"
                   +     "<td>" + System.Web.HttpUtility.HtmlEncode(DepartmentCode) + "</td>"
                   +     "<td></td>"
                   +     "<td></td>"
                   + "</tr>"
                   + "<tr>"
                   +     "<td style='font-weight: bold;'>Department Name:</td>"
                   +     "<td>" + System.Web.HttpUtility.HtmlEncode(DepartmentName) + "</td>"
                   +     "<td></td>"
                   +     "<td></td>"
                   + "</tr>"
                   + "<tr>"
                   +     "<td style='font-weight: bold;'>Send Procedure Violation Notifications To:</td>"
                   +     "<td>" + System.Web.HttpUtility.HtmlEncode(Toolkit.PrettyName(PvnNotifyPersonFirstName, PvnNotifyPersonMiddleName, PvnNotifyPersonLastName)) + "</td>"
                   +     "<td></td>"
                   +     "<td></td>"
                   + "</tr>"
                   + "</table>"
                   + "</body>"
                   + "</html>";
        }

        /// <summary>
        /// Only the department's own columns go to the save: DivisionGUID, code and name with their
        /// width limits, IsActive and PvnNotifyPersonGUID. The division and person texts read from
        /// the view are left out.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("DivisionGUID", DivisionGUID);
            values.AddFieldValue("DepartmentCode", DepartmentCode, FLEN_DepartmentCode);
            values.AddFieldValue("DepartmentName", DepartmentName, FLEN_DepartmentName);
            values.AddFieldValue("IsActive", IsActive);
            values.AddFieldValue("PvnNotifyPersonGUID", PvnNotifyPersonGUID);
        }



        /// <summary>
        /// This static is shared by every caller in the process; 0 means it has not yet been seeded
        /// from the table.
        /// </summary>
        static int departmentCounter = 0;
        /// <summary>
        /// On first use, it seeds from the Departments COUNT(*) plus one and returns that; after
        /// that it only increments in memory. For example, with 7 rows the first call returns 8 and
        /// the next returns 9 without querying again.
        /// </summary>
        static int GetNextDepartmentCount(DbConnection connection, DbTransaction trans)
        {
            if (departmentCounter > 0) {
                ++departmentCounter;
                return departmentCounter;
            }
            else {
                Dictionary<string, object> pars = new Dictionary<string, object>();
                using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, "SELECT COUNT(*) as Counter FROM Departments", pars)) {
                    if (reader.Read()) {
                        departmentCounter = ReaderUtils.ReadInt(reader, "Counter") + 1;
                        return departmentCounter;
                    }
                    else {
                        // This branch runs only if the count query gives back no row. The counter
                        // is still 0 here, so it returns 1.
                        ++departmentCounter;
                        return departmentCounter;
                    }
                }
            }
        }

        /// <summary>
        /// Finds a department in the given division whose name matches and returns its GUID. If
        /// none is found, it saves a new active department when createIfNone is set, and otherwise
        /// returns Guid.Empty.
        /// </summary>
        internal static Guid GetDepartmentGuidByName(DbConnection connection, DbTransaction trans, Guid divisionGuid, string departmentName, bool createIfNone)
        {
            Dictionary<string, object> pars = new Dictionary<string, object>();
            pars.Add("divisionGuid", divisionGuid);
            pars.Add("departmentName", departmentName);

            // Division and name go in as named parameters, not spliced text. The using block
            // closes this reader before the insert below runs on the same connection and
            // transaction.
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, Department.GetPropertiesSelectFrom(null) + " WHERE DivisionGuid = @divisionGuid AND DepartmentName = @departmentName ", pars)) {
                if (reader.Read()) {
                    Department p = new Department();
                    p.SetPropertiesWithReader(reader);
                    return p.DepartmentGUID;
                }
            }

            if (createIfNone) {
                Department d = new Department();
                d.DivisionGUID = divisionGuid;
                d.DepartmentGUID = Guid.NewGuid();
                // The GUID is generated here, not by the database, and the record is marked as not
                // yet in the database and as modified before Save is called.
                d.InDatabase = false;
                d.DepartmentName = departmentName;
                // For example, with 7 existing rows and an unseeded counter, the new code is
                // "Dept-8".
                d.DepartmentCode = "Dept-" + GetNextDepartmentCount(connection, trans).ToString();
                d.IsActive = true;
                d.SetModifiedFlag();
                d.Save(connection, trans, true);
                return d.DepartmentGUID;
            }
            else {
                return Guid.Empty;
            }
        }
    }

}
