/*
 * Represents one row of PositionRoutings, which links a corporate position to a target position, a
 * target employee, or both, and is stored through the DbObject base class. Rows are read from
 * queries built with GetSelect and GetFrom, where joins supply the display names. Only the GUIDs
 * and the IsActive flag are written back. Static helpers build the listing queries, copy all
 * routings of one corporate position onto another, and list the Person rows that a corporate
 * position's routings reach.
 */
using System;
using System.Data.Common;

using System.Collections.Generic;

using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    public class PositionRouting : DbObject, IRouting
    {
        /// <summary>
        /// Static, so one value is shared by every instance in the process rather than held per
        /// routing.
        /// </summary>
        public static Guid ClipBoardCorporateGuid = Guid.Empty;
        public static string ClipBoardCorporateName = "";

        private Guid corporateGuid = Guid.Empty;
        private string corporateName;
        private Guid routeToPositionGuid = Guid.Empty;
        private string routeToPositionName;
        private Guid routeToEmployeeGuid = Guid.Empty;
        private string routeToEmployeeName;
        private bool isActive = false;

        #region Constructors

        public PositionRouting()
        {
            // These tell the DbObject base which table and key column this record maps to, and
            // they are set before Clear runs.
            TableName = "PositionRoutings";
            RecordIDFieldName = "PositionRoutingGuid";
            Clear();
        }

        #endregion

        public Guid PositionRoutingGuid
        {
            get { return base.RecordID; }
            set { base.RecordID = value; }
        }

        public Guid CorporateGuid
        {
            get { return corporateGuid; }
            set { corporateGuid = value; }
        }

        public string CorporateName
        {
            get { return corporateName; }
            set { corporateName = value; }
        }

        public Guid RouteToPositionGuid
        {
            get { return routeToPositionGuid; }
            set { routeToPositionGuid = value; }
        }

        public string RouteToPositionName
        {
            get { return routeToPositionName; }
            set { routeToPositionName = value; }
        }

        public Guid RouteToEmployeeGuid
        {
            get { return routeToEmployeeGuid; }
            set { routeToEmployeeGuid = value; }
        }

        public string RouteToEmployeeName
        {
            get { return routeToEmployeeName; }
            set { routeToEmployeeName = value; }
        }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        public override void Clear()
        {
            base.Clear();

            corporateGuid = Guid.Empty;
            routeToEmployeeGuid = Guid.Empty;
            routeToPositionGuid = Guid.Empty;
            // A new or cleared routing starts active, which overrides the false field initializer;
            // the three name fields keep whatever they held.
            isActive = true;
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            // Only stored columns are added; the three name properties come from joins in
            // GetSelect and are never written.
            base.AddFieldValues(values);

            values.AddFieldValue("CorporateGuid", corporateGuid);
            values.AddFieldValue("RouteToEmployeeGuid", routeToEmployeeGuid);
            values.AddFieldValue("RouteToPositionGuid", routeToPositionGuid);
            values.AddFieldValue("IsActive", isActive);
        }

        /// <summary>
        /// Expects a row shaped by GetSelect and GetFrom, because CorporateName,
        /// RouteToPositionName and RouteToEmployeeName exist only as aliases in that query.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            corporateGuid = SQLUtils.ReadGuid(reader, "CorporateGuid");
            corporateName = SQLUtils.ReadString(reader, "CorporateName");
            routeToPositionGuid = SQLUtils.ReadGuid(reader, "RouteToPositionGuid");
            routeToPositionName = SQLUtils.ReadString(reader, "RouteToPositionName");
            routeToEmployeeGuid = SQLUtils.ReadGuid(reader, "RouteToEmployeeGuid");
            routeToEmployeeName = SQLUtils.ReadString(reader, "RouteToEmployeeName");
            isActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
        }

        public static string GetSelect()
        {
            // Each name is a code or number plus name parts joined by spaces; through the LEFT
            // JOINs, a routing with no employee or no target position gets a NULL name for that
            // side.
            string retval = @"SELECT PositionRoutings.*,
ISNULL(Persons.EmployeeNumber, '') + ' ' + Persons.FirstName + ' ' + Persons.MiddleName + ' ' + Persons.LastName AS RouteToEmployeeName,
RouteToPositions.PositionCode + ' ' + RouteToPositions.PositionName AS RouteToPositionName,
CorporatePositions.PositionCode + ' ' + CorporatePositions.PositionName AS CorporateName";
            return retval;
        }

        public static string GetFrom()
        {
            // The INNER JOIN drops routings whose CorporateGuid matches no Positions row, while
            // the LEFT JOINs keep routings that target only a position or only an employee.
            string retval = @"FROM PositionRoutings
INNER JOIN Positions CorporatePositions
ON CorporatePositions.PositionGUID = PositionRoutings.CorporateGuid
LEFT JOIN Persons
ON Persons.PersonGUID = PositionRoutings.RouteToEmployeeGuid
LEFT JOIN Positions RouteToPositions
ON RouteToPositions.PositionGUID = PositionRoutings.RouteToPositionGUID";
            return retval;
        }

        public static string GetSelectFrom(Guid positionGuid)
        {
            // Lists the routings owned by one corporate position, sorted by target position name
            // and then by the target employee's last, middle and first name.
            string retval = @"" + GetSelect() + @"
" + GetFrom() + @"
WHERE PositionRoutings.CorporateGuid = " + SQLUtils.ToQuotedString(positionGuid) + @"
ORDER BY RouteToPositions.PositionName, Persons.LastName, Persons.MiddleName, Persons.FirstName";

            return retval;
        }
        
        public static string GetSelectFrom(Guid employeeGuid, Guid positionGuid)
        {
            // Lists routings that point at the given employee or at the given position, for
            // example everything that reaches employee E directly or through E's position P,
            // sorted by the CorporateName alias.
            string retval = @"" + GetSelect() + @"
" + GetFrom() + @"
WHERE PositionRoutings.RouteToEmployeeGuid = " + SQLUtils.ToQuotedString(employeeGuid) + @"
OR PositionRoutings.RouteToPositionGuid = " + SQLUtils.ToQuotedString(positionGuid) + @"
ORDER BY CorporateName";

            return retval;
        }

        public static bool CopyRouting(DbConnection connection, DbTransaction trans, Guid SourceCorporateGuid, Guid TargetCorporateGuid)
        {
            // Copying a position onto itself would delete the source rows before they are read, so
            // it is refused with false.
            if (SourceCorporateGuid.Equals(TargetCorporateGuid))
            {
                return false;
            }
            if (SourceCorporateGuid.Equals(Guid.Empty) || TargetCorporateGuid.Equals(Guid.Empty))
            {
                return false;
            }

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                // The target's existing routings are removed first, so the target ends with
                // exactly the source's set; both statements run in the caller's transaction and
                // commit or roll back with it.
                command.CommandText = "DELETE PositionRoutings WHERE CorporateGuid = " + SQLUtils.ToQuotedString(TargetCorporateGuid);
                command.ExecuteNonQuery();

                // Each copied row gets a fresh key from NewID() and the target's CorporateGuid,
                // and keeps the source's position, employee and IsActive values.
                command.CommandText = @"INSERT INTO PositionRoutings
(PositionRoutingGuid, CorporateGuid, RouteToPositionGuid, RouteToEmployeeGuid, IsActive)
SELECT
NewID(), " + SQLUtils.ToQuotedString(TargetCorporateGuid) + @"
, RouteToPositionGuid, RouteToEmployeeGuid, IsActive
FROM PositionRoutings
WHERE CorporateGuid = " + SQLUtils.ToQuotedString(SourceCorporateGuid);

                command.ExecuteNonQuery();
            }

            return true;
        }

        public static List<Person> GetRoutings(DbConnection connection, DbTransaction trans, Guid corporateGuid)
        {
            List<Person> listPositions = new List<Person>();

            // A person matches when their PositionGuid is a routed position or they are the routed
            // employee; a person matched by more than one routing row is returned once per match.
            string query = Person.GetPropertiesSelectFrom() + @"
INNER JOIN PositionRoutings
ON PositionRoutings.RouteToPositionGuid = Persons.PositionGuid
OR PositionRoutings.RouteToEmployeeGuid = Persons.PersonGuid
WHERE PositionRoutings.CorporateGuid = " + SQLUtils.ToQuotedString(corporateGuid);

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;

                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each row is loaded as a Person, not a PositionRouting, from the columns
                        // of Person.GetPropertiesSelectFrom.
                        Person positionRouting = new Person();
                        positionRouting.SetPropertiesWithReader(reader);

                        listPositions.Add(positionRouting);
                    }
                }
            }

            return listPositions;
        }
    }
}
