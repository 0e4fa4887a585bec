/*
 * Maps a division row to and from the database through the DbObject base, in the same way as
 * Department. The constructor names the Divisions table and its GUID key column.
 * SetPropertiesWithReader reads the code, name and active flag, and AddFieldValues supplies those
 * same three for saving. Static helpers build select text over the SearchDivisions view, load a
 * list for a combo box through FetchDivisions, check deletion through CanDeleteDivision, and find
 * a division by name, optionally creating one with a generated "Div-n" code.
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

    public class Division : DbObject {
        /// <summary>
        /// Maximum widths passed with the code and name values in AddFieldValues.
        /// </summary>
        public const int FLEN_DivisionCode = 20;
        public const int FLEN_DivisionName = 50;

        private String divisionCode;
        private String divisionName;
        private bool isActive;
        private bool flagImportFound;


        /// <summary>
        /// DivisionGUID is the base RecordID; Department.SetPropertiesWithDivision copies it from
        /// here.
        /// </summary>
        public Guid DivisionGUID {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public String DivisionCode {
            get { return this.divisionCode; }
            set { this.divisionCode = value; }
        }

        public String DivisionName {
            get { return this.divisionName; }
            set { this.divisionName = value; }
        }

        public bool IsActive {
            get { return this.isActive; }
            set { this.isActive = value; }
        }
        public bool FlagImportFound {
            get { return this.flagImportFound; }
            set { this.flagImportFound = value; }
        }

        

        /// <summary>
        /// The base gets the Divisions table and key column, while the static select text reads
        /// from the SearchDivisions view.
        /// </summary>
        public Division()
        {
            this.TableName = "Divisions";
            this.RecordIDFieldName = "DivisionGUID";
        }

        
        

        //-------------------------------------------------------------------------------------------
        //  Static selection of the select statement
        //-------------------------------------------------------------------------------------------

        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            // For example, GetPropertiesSelectFrom(null) gives "SELECT Divisions.*" followed by
            // "FROM SearchDivisions AS Divisions", ready for a WHERE clause to be appended.
            return Division.GetPropertiesSelect(maxResults) + "\r\n" + Division.GetPropertiesFrom();
        }

        //  Retrieves the select statement for the object
        public static string GetPropertiesSelect(int? maxResults)
        {
            string str;
            // A null maxResults leaves out TOP and returns every row; the Divisions qualifier
            // relies on the alias set in GetPropertiesFrom.
            if (maxResults.HasValue) {
                str = "SELECT TOP " + maxResults.Value.ToString();
            }
            else {
                str = "SELECT";
            }

            str += " Divisions.*\r\n";
            return str;
        }

        //  Retrieves the from clause for the object
        public static string GetPropertiesFrom()
        {
            return "FROM SearchDivisions AS Divisions\r\n";
        }

        /// <summary>
        /// Runs FetchDivisions with the active flag and a GUID to force into the list, and returns
        /// one Division per row in the order the procedure gives them; the filtering itself is done
        /// by the procedure.
        /// </summary>
        public static List<Division> FetchDivisionList(DbConnection connection, DbTransaction tx, bool activeOnly, Guid forceIncludeDivisionGUID) {
            List<Division> list = new List<Division>();

            using (DbCommand cmd = connection.CreateCommand()) {
                // A null tx, as passed by InitDivisionComboBox, runs the command without a
                // transaction.
                cmd.Transaction = tx;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "FetchDivisions";

                SQLUtils.AddParameter(cmd, "@ActiveOnly", activeOnly);
                SQLUtils.AddParameter(cmd, "@ForceIncludeDivisionGUID", forceIncludeDivisionGUID);

                using (DbDataReader reader = cmd.ExecuteReader()) {
                    while (reader.Read()) {
                        Division division = new Division();
                        division.SetPropertiesWithReader(reader);
                        list.Add(division);
                    }
                }
            }

            return list;
        }


        //-------------------------------------------------------------------------------------------
        //  Static function intended to be used to bind the list of Divisions to a ComboBox.
        //-------------------------------------------------------------------------------------------
        public static void InitDivisionComboBox(DbConnection connection, ComboBox cb, bool activeOnly, Guid forceIncludeDivisionGUID)
        {
            // Display and value members are set before DataSource, so the combo box shows
            // DivisionName and the selected value is the division's Guid.
            cb.DisplayMember = "DivisionName";
            cb.ValueMember = "DivisionGUID";
            List<Division> divisionList = Division.FetchDivisionList(connection, null, activeOnly, forceIncludeDivisionGUID);
            cb.DataSource = divisionList;
        }

        //-------------------------------------------------------------------------------------------
        //  Reads the properties from the given DbDataReader
        //-------------------------------------------------------------------------------------------
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            // The base reads its own columns first; this override then adds code, name and the
            // active flag.
            base.SetPropertiesWithReader(reader);

            this.DivisionCode = SQLUtils.ReadString(reader, "DivisionCode");
            // The name uses Toolkit.ReadNullableString while the code uses SQLUtils.ReadString, as
            // in Department.
            this.DivisionName = Toolkit.ReadNullableString(reader, "DivisionName");
            this.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
        }

        //-------------------------------------------------------------------------------------------
        //  Clear all properties
        //-------------------------------------------------------------------------------------------
        public override void Clear()
        {
            // A cleared division is active, with empty code and name.
            base.Clear();
            this.DivisionCode = "";
            this.DivisionName = "";
            this.IsActive = true;
        }

        //-------------------------------------------------------------------------------------------
        //  Determine whether the object can be deleted.
        //-------------------------------------------------------------------------------------------
        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            // The CanDeleteDivision procedure is only asked when the base check allows deletion,
            // and its answer and reason then replace the base result.
            bool result = base.CanDelete(connection, transaction, out noDeleteReason);
            if (result) {
                // The GUID goes into the statement text as a quoted literal from
                // Toolkit.GuidToQuotedStr.
                using (DbDataReader reader = ADOHelper.ExecuteReader(connection, transaction, "EXECUTE dbo.CanDeleteDivision @DivisionGUID = " + Toolkit.GuidToQuotedStr(DivisionGUID))) {
                    // runs within the given transaction, if any
                    if (reader.Read()) {
                        // Only the first row is read; an empty result throws rather than keeping
                        // the base answer.
                        noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                        result = SQLUtils.ReadLogicalInt(reader, "CanDelete");
                    }
                    else
                        throw new Exception("No rows returned from CanDeleteDivision stored procedure");
                }
            }
            return result;
        }

        //-------------------------------------------------------------------------------------------
        //  Return the HTML for the Division
        //-------------------------------------------------------------------------------------------
        public string ToHtml()
        {
            // Both values are HTML-encoded; each row keeps four cells, two of them empty, matching
            // the layout of Department.ToHtml.
            return ""
                   + "<html>"
                   + "<head>"
                   + "</head>"
                   + "<body>"
                   + "<h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>Division</h1>"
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
                   + "</table>"
                   + "</body>"
                   + "</html>";
        }

        /// <summary>
        /// Saves code and name with their width limits plus IsActive, on top of whatever the base
        /// adds.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("DivisionCode", DivisionCode, FLEN_DivisionCode);
            values.AddFieldValue("DivisionName", DivisionName, FLEN_DivisionName);
            values.AddFieldValue("IsActive", IsActive);
        }




        /// <summary>
        /// This static is shared across the process; 0 means it has not yet been seeded from the
        /// Divisions table.
        /// </summary>
        static int divisionCounter = 0;
        /// <summary>
        /// On first use, it returns the Divisions COUNT(*) plus one; later calls only increment in
        /// memory. For example, 3 rows give 4, then 5 on the next call.
        /// </summary>
        static int GetNextDivisionCount(DbConnection connection, DbTransaction trans)
        {
            if (divisionCounter > 0) {
                ++divisionCounter;
                return divisionCounter;
            }
            else {
                Dictionary<string, object> pars = new Dictionary<string, object>();
                using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, "SELECT COUNT(*) as Counter FROM Divisions", pars)) {
                    if (reader.Read()) {
                        divisionCounter = ReaderUtils.ReadInt(reader, "Counter") + 1;
                        return divisionCounter;
                    }
                    else {
                        // Reached only when the count query gives no row; the counter is 0 here,
                        // so this returns 1.
                        ++divisionCounter;
                        return divisionCounter;
                    }
                }
            }
        }

        /// <summary>
        /// Matches by name alone across all divisions and returns the GUID of the first row read.
        /// Otherwise it creates a division when createIfNone is set, or returns Guid.Empty.
        /// </summary>
        internal static Guid GetDivisionGuidByName(DbConnection connection, DbTransaction trans, string divisionName, bool createIfNone)
        {
            Dictionary<string, object> pars = new Dictionary<string, object>();
            pars.Add("divisionName", divisionName);

            // The name is passed as a parameter, and the reader is closed before any save runs on
            // the same connection.
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, Division.GetPropertiesSelectFrom(null) + " WHERE DivisionName = @divisionName ", pars)) {
                if (reader.Read()) {
                    Division p = new Division();
                    p.SetPropertiesWithReader(reader);
                    return p.DivisionGUID;
                }
            }

            if (createIfNone) {
                Division d = new Division();
                // The GUID is generated here, and the record is marked as not in the database and
                // as modified before Save.
                d.DivisionGUID = Guid.NewGuid();
                d.InDatabase = false;
                d.DivisionName = divisionName;
                // For example, with 3 existing divisions and an unseeded counter, the code becomes
                // "Div-4".
                d.DivisionCode = "Div-" + GetNextDivisionCount(connection, trans).ToString();
                d.IsActive = true;
                d.SetModifiedFlag();
                d.Save(connection, trans, true);
                return d.DivisionGUID;
            }
            else {
                return Guid.Empty;
            }
        }
    }

}
