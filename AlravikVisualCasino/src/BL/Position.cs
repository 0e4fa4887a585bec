/*
 * Represents a Positions row that belongs to a department, plus division and department codes and
 * names taken from the SearchPositions source it is read through. Reads go through the static
 * SELECT builders or the FetchPositions procedure into SetPropertiesWithReader. Saves go through
 * AddFieldValues, which writes only the position's own columns. Deleting checks the base rules and
 * then the CanDeletePosition procedure, and removes PositionRoutings rows first.
 * GetPositionGuidByName finds a position by department and name and can create one, taking its
 * code from a process-wide counter.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;
using Renronia;
using GalnoBex.Data;
using System.Data;
using System.Windows.Forms;

namespace Alravik.VisualCasino.BL
{
    public class Position : DbObject
    {
        #region Constants
        /// <summary>
        /// Column lengths passed to the field list in AddFieldValues; Notes has no constant and is
        /// sent without a limit.
        /// </summary>
        public const int FLEN_PositionCode = 20;
        public const int FLEN_PositionName = 50;
        public const int FLEN_BadgeColour = 15;
        public const int FLEN_BadgeLetter = 2;
        public const int FLEN_Licence = 50;
        public const int FLEN_ReportsTo = 4;
        #endregion

        #region Fields
        private Guid departmentGUID;
        private string positionCode;
        private string positionName;
        private string badgeColour;
        private string badgeLetter;
        private string licence;
        private bool isActive;
        private string notes;
        private string reportsTo;

        /// <summary>
        /// Filled from the search source or by SetPropertiesWithDepartment but never added to the
        /// save list, so changing them does not alter the database.
        /// </summary>
        private string divisionCode;
        private string divisionName;
        private string departmentCode;
        private string departmentName;

        /// <summary>
        /// Only set from outside: it is not read from or written to the database here, and Clear
        /// leaves it untouched.
        /// </summary>
        private bool flagImportFound;
        #endregion

        #region Properties
        /// <summary>
        /// Same value as the base RecordID, stored in the PositionGUID column.
        /// </summary>
        public Guid PositionGUID
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid DepartmentGUID
        {
            get { return departmentGUID; }
            set { departmentGUID = value; }
        }

        public string PositionCode
        {
            get { return positionCode; }
            set { positionCode = value; }
        }

        public string PositionName
        {
            get { return positionName; }
            set { positionName = value; }
        }

        public string BadgeColour
        {
            get { return badgeColour; }
            set { badgeColour = value; }
        }

        public string BadgeLetter
        {
            get { return badgeLetter; }
            set { badgeLetter = value; }
        }

        public string Licence
        {
            get { return licence; }
            set { licence = value; }
        }        

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }

        public string ReportsTo
        {
            get { return reportsTo; }
            set { reportsTo = value; }
        }

        public string DivisionName
        {
            get { return divisionName; }
            set { divisionName = value; }
        }

        public string DivisionCode
        {
            get { return divisionCode; }
            set { divisionCode = value; }
        }

        public string DepartmentCode
        {
            get { return departmentCode; }
            set { departmentCode = value; }
        }

        public string DepartmentName
        {
            get { return departmentName; }
            set { departmentName = value; }
        }

        public bool FlagImportFound
        {
            get { return flagImportFound; }
            set { flagImportFound = value; }
        }
        #endregion

        /// <summary>
        /// Gives the base class the table and key column for saving; reads instead come from
        /// SearchPositions through GetPropertiesFrom.
        /// </summary>
        public Position()
        {
            TableName = "Positions";
            RecordIDFieldName = "PositionGUID";
        }

        // -------------------------------------------------
        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            // Puts an extra line break between the parts: with maxResults 10 the text is SELECT
            // TOP 10 Positions.*, a blank line, then FROM SearchPositions AS Positions.
            return GetPropertiesSelect(maxResults) + "\r\n" + GetPropertiesFrom();
        }

        /// <summary>
        /// A null maxResults drops TOP; otherwise the number is written in as given.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults)
        {
            string sqlString;

            if (maxResults != null)
            { sqlString = "SELECT TOP " + maxResults.Value.ToString(); }
            else
            { sqlString = "SELECT"; }

            sqlString += " Positions.*\r\n";
            return sqlString;
        }

        public static string GetPropertiesFrom()
        {
            // Aliasing SearchPositions as Positions lets Positions.* and the Positions-prefixed
            // columns used by PositionSearchCriteria resolve. It also supplies the division and
            // department columns that SetPropertiesWithReader reads.
            return "FROM SearchPositions AS Positions\r\n";
        }

        
        public static List<Position> FetchPositionList(DbConnection connection, DbTransaction tx, object departmentGUID, bool activeOnly, Guid forceIncludePositionGUID)
        {
            List<Position> list = new List<Position>();

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "FetchPositions";
                // departmentGUID arrives as object, so the parameter is given an explicit
                // DbType.Guid instead of relying on the value's type.
                SQLUtils.AddParameter(cmd, "@DepartmentGUID", departmentGUID, System.Data.ParameterDirection.Input, System.Data.DbType.Guid);
                SQLUtils.AddParameter(cmd, "@ActiveOnly", activeOnly);
                SQLUtils.AddParameter(cmd, "@ForceIncludePositionGUID", forceIncludePositionGUID);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Position obj = new Position();
                        obj.SetPropertiesWithReader(reader);
                        list.Add(obj);
                    }
                }
            }

            return list;
        }        

        // -------------------------------------------------
        public static void InitPositionComboBox(DbConnection connection, ComboBox cb, Guid divisionGUID, bool activeOnly, Guid forceIncludePositionGUID)
        {
            // DisplayMember and ValueMember are set before DataSource, so the first binding
            // already shows PositionName and yields PositionGUID as the value.
            cb.DisplayMember = "PositionName";
            cb.ValueMember = "PositionGUID";

            // Runs outside any transaction by passing null for tx.
            List<Position> list = FetchPositionList(connection, null, divisionGUID, activeOnly, forceIncludePositionGUID);
            cb.DataSource = list;
        }

        // -------------------------------------------------        
        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            // Always remember to call the DeleteChildren methods of the base classes
            base.DeleteChildren(con, tx, commitChanges);

            // Delete any of the object's children which have foreign keys to the object's PK here
            using (DbCommand cmd = con.CreateCommand())
            {
                // Joins the caller's transaction, so the routing rows are removed or kept together
                // with the rest of the delete. PositionGUID is quoted into the command text.
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM PositionRoutings WHERE PositionRoutings.CorporateGuid = " + SQLUtils.ToQuotedString(PositionGUID);
                cmd.ExecuteNonQuery();
            }
        }

        // -------------------------------------------------
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            // Beyond the base columns, each row must supply the position columns and the four
            // division and department columns, so only sources that return them, such as the
            // SearchPositions select, can be read here.
            base.SetPropertiesWithReader(reader);
            DepartmentGUID = SQLUtils.ReadGuid(reader, "DepartmentGUID");
            PositionCode = SQLUtils.ReadString(reader, "PositionCode");
            PositionName = SQLUtils.ReadString(reader, "PositionName");
            BadgeColour = SQLUtils.ReadString(reader, "BadgeColour");
            BadgeLetter = SQLUtils.ReadString(reader, "BadgeLetter");
            Licence = SQLUtils.ReadString(reader, "Licence");            
            IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
            Notes = SQLUtils.ReadString(reader, "Notes");
            ReportsTo = SQLUtils.ReadString(reader, "ReportsTo");
            DivisionCode = SQLUtils.ReadString(reader, "DivisionCode");
            DivisionName = SQLUtils.ReadString(reader, "DivisionName");
            DepartmentCode = SQLUtils.ReadString(reader, "DepartmentCode");
            DepartmentName = SQLUtils.ReadString(reader, "DepartmentName");
        }

        // -------------------------------------------------
        public override void Clear()
        {
            // IsActive resets to true, so a cleared position counts as active; every text field
            // becomes an empty string.
            base.Clear();
            DepartmentGUID = Guid.Empty;
            PositionCode = "";
            PositionName = "";
            BadgeColour = "";
            BadgeLetter = "";
            Licence = "";
            IsActive = true;
            Notes = "";        
            ReportsTo = "";
            DivisionCode = "";
            DivisionName = "";
            DepartmentCode = "";
            DepartmentName = "";
        }
        
        // -------------------------------------------------
        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            // The base check runs first. CanDeletePosition is only asked when the base allows the
            // delete, and its reason then replaces the base's reason.
            bool can = base.CanDelete(connection, transaction, out noDeleteReason);

            if (can == true)
            {
                // Runs in the caller's transaction with the GUID quoted into the text; a procedure
                // that returns no row throws rather than answering.
                using (DbDataReader reader = ADOHelper.ExecuteReader(connection, transaction, "EXECUTE dbo.CanDeletePosition @PositionGUID = " + Toolkit.GuidToQuotedStr(PositionGUID)))
                {
                    if (reader.Read())
                    {
                        noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                        can = SQLUtils.ReadLogicalInt(reader, "CanDelete");
                    }
                    else
                    { throw new Exception("No rows returned from CanDeletePosition stored procedure"); }
                }
            }

            return can;
        }                        

        #region Behavior Methods
        /// <summary>
        /// Copies the department's GUID and its four display codes and names. Only DepartmentGUID
        /// is saved by AddFieldValues; the others just keep the displayed values matching the
        /// chosen department.
        /// </summary>
        public void SetPropertiesWithDepartment(Department department)
        {
            this.DepartmentGUID = department.DepartmentGUID;
            this.DivisionCode = department.DivisionCode;
            this.DivisionName = department.DivisionName;
            this.DepartmentCode = department.DepartmentCode;
            this.DepartmentName = department.DepartmentName;
        }

        /// <summary>
        /// Builds a standalone HTML page with a heading and a four-column table of six rows: a
        /// label, a value and two empty cells. Each value is HTML-encoded, so a name such as
        /// A&amp;B displays as written instead of being read as markup.
        /// </summary>
        public string ToHtml()
        {
            string html = "";
            html += "<html>";
            html += "<head>";
            html += "</head>";
            html += "<body>";

            html += "<h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>Position</h1>";
            html += "<h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>General</h2>";
            html += "<table style='font: 12pt arial;width: 100%;'>";

            html += "<tr>";
            html += "<td style='font-weight: bold;'>Division Code:</td>";
            html += "<td>" + System.Web.HttpUtility.HtmlEncode(DivisionCode) + "</td>";
            html += "<td></td>";
            html += "<td></td>";
            html += "</tr>";

            html += "<tr>";
            html += "<td style='font-weight: bold;'>Division Name:</td>";
            html += "<td>" + System.Web.HttpUtility.HtmlEncode(DivisionName) + "</td>";
            html += "<td></td>";
            html += "<td></td>";
            html += "</tr>";

            html += "<tr>";
            html += "<td style='font-weight: bold;'>Department Code:</td>";
            html += "<td>" + System.Web.HttpUtility.HtmlEncode(DepartmentCode) + "</td>";
            html += "<td></td>";
            html += "<td></td>";
            html += "</tr>";

            html += "<tr>";
            html += "<td style='font-weight: bold;'>Department Name:</td>";
            html += "<td>" + System.Web.HttpUtility.HtmlEncode(DepartmentName) + "</td>";
            html += "<td></td>";
            html += "<td></td>";
            html += "</tr>";

            html += "<tr>";
            html += "<td style='font-weight: bold;'>Position Code:</td>";
            html += "<td>" + System.Web.HttpUtility.HtmlEncode(PositionCode) + "</td>";
            html += "<td></td>";
            html += "<td></td>";
            html += "</tr>";

            html += "<tr>";
            html += "<td style='font-weight: bold;'>Position Name:</td>";
            html += "<td>" + System.Web.HttpUtility.HtmlEncode(PositionName) + "</td>";
            html += "<td></td>";
            html += "<td></td>";
            html += "</tr>";            

            html += "</table>";
            html += "</body>";
            html += "</html>";
            return html;

        }
        #endregion

        /// <summary>
        /// Writes only the position's own columns after the base fields; the division and
        /// department codes and names and FlagImportFound are not included.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("DepartmentGUID", DepartmentGUID);
            values.AddFieldValue("PositionCode", PositionCode, FLEN_PositionCode);
            values.AddFieldValue("PositionName", PositionName, FLEN_PositionName);
            values.AddFieldValue("BadgeColour", BadgeColour, FLEN_BadgeColour);
            values.AddFieldValue("BadgeLetter", BadgeLetter, FLEN_BadgeLetter);
            values.AddFieldValue("Licence", Licence, FLEN_Licence);            
            values.AddFieldValue("IsActive", IsActive);
            values.AddFieldValue("Notes", Notes);
            values.AddFieldValue("ReportsTo", ReportsTo, FLEN_ReportsTo);            
        }

        /// <summary>
        /// Process-wide cache of the last number handed out by GetNextPositionCount. A value of 0
        /// means the table has not been counted yet, and nothing here ever resets it.
        /// </summary>
        static int positionCounter = 0;

        /// <summary>
        /// The first call counts Positions rows and returns that count plus one. Later calls add
        /// one to the cached value without touching the database. With 12 rows the first call gives
        /// 13 and the next gives 14, even if rows were added or deleted in between.
        /// </summary>
        static int GetNextPositionCount(DbConnection connection, DbTransaction trans)
        {
            if (positionCounter > 0)
            {
                positionCounter++;
                return positionCounter;
            }

            Dictionary<string, object> parms = new Dictionary<string, object>();
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, "SELECT COUNT(*) as Counter FROM Positions", parms))
            {
                if (reader.Read())
                {
                    positionCounter = ReaderUtils.ReadInt(reader, "Counter") + 1;
                    return positionCounter;
                }
                else
                {
                    // Without a result row the counter simply steps from its current value, which
                    // gives 1 on a first call.
                    positionCounter++;
                    return positionCounter;
                }
            }
        }

        /// <summary>
        /// Looks up a position by department and exact name and returns the first match's GUID. If
        /// none matches, it either creates and saves a new position when createIfNone is true, or
        /// returns Guid.Empty.
        /// </summary>
        internal static Guid GetPositionGuidByName(DbConnection connection, DbTransaction trans, Guid departmentGuid, string positionName, bool createIfNone)
        {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms.Add("departmentGuid", departmentGuid);
            parms.Add("positionName", positionName);
            // The WHERE is appended to the unlimited SearchPositions select, with both values
            // passed as named parameters.
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, Position.GetPropertiesSelectFrom(null) + " WHERE DepartmentGuid = @departmentGuid AND PositionName = @positionName ", parms))
            {
                if (reader.Read())
                {
                    Position divi = new Position();
                    divi.SetPropertiesWithReader(reader);
                    return divi.PositionGUID;
                }
            }

            if (createIfNone == true)
            {
                Position divi = new Position();
                
                divi.DepartmentGUID = departmentGuid;
                // A fresh GUID, InDatabase false and the modified flag mark the object as new and
                // changed before Save is called.
                divi.PositionGUID = System.Guid.NewGuid();
                divi.InDatabase = false;
                divi.PositionName = positionName;                
                // The generated code is Pos- followed by the counter, for example Pos-13 on a
                // first call when the table held 12 rows.
                divi.PositionCode = "Pos-" + GetNextPositionCount(connection, trans).ToString();                
                divi.IsActive = true;
                divi.SetModifiedFlag();
                // Saved in the caller's transaction with commitChanges true before its GUID is
                // returned.
                divi.Save(connection, trans, true);
                return divi.PositionGUID;
            }
            else
            { return System.Guid.Empty; }
        }


    }
}
