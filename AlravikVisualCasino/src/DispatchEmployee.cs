using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino;

/// <summary>
/// Row of the DispatchEmployees table, keyed by the base RecordID. Besides its own columns it
/// carries person and general location values, which SetPropertiesWithReader fills from the joined
/// query but AddFieldValues never writes back.
/// </summary>
public class DispatchEmployee : Renronia.Data.DbObject
{
    /// <summary>
    /// Alias of the base RecordID, so setting either changes the other; Clear resets it to
    /// Guid.Empty.
    /// </summary>
    public Guid DispatchEmployeeGuid
    {
        get
        {
            return RecordID;
        }
        set
        {
            RecordID = value;
        }
    }

    public Guid EmployeeGuid { get; set; }

    public string RadioID { get; set; }

    public string CallSign { get; set; }

    public string Certification { get; set; }

    public string Location { get; set; }

    public Guid GeneralLocationGuid { get; set; }

    public string Shift { get; set; }

    public string ShiftTime { get; set; }

    /// <summary>
    /// Defaults to true after Clear and is read back with ReadLogicalInt rather than a plain
    /// boolean read.
    /// </summary>
    public bool IsActive { get; set; }

    public string Note { get; set; }

    /// <summary>
    /// The properties from here to MiddleName come from the Persons and GeneralLocations joins in
    /// GetPropertiesSelectFrom and are not in AddFieldValues, so changing them here does not change
    /// the stored row.
    /// </summary>
    public int PersonID { get; set; }

    public string EmployeeNumber { get; set; }

    public string GeneralLocationName { get; set; }

    public string LastName { get; set; }

    public string FirstName { get; set; }

    public string MiddleName { get; set; }

    /// <summary>
    /// Built fresh on each read from the three name parts; it differs from SortName only by the
    /// false flag passed to BL.Name.ToString.
    /// </summary>
    public string FullName
    {
        get
        {
            BL.Name mName = new BL.Name(FirstName, MiddleName, LastName);
            return mName.ToString(false);
        }
    }

    /// <summary>
    /// Same name parts as FullName, formatted with the true flag instead.
    /// </summary>
    public string SortName
    {
        get
        {
            BL.Name mName = new BL.Name(FirstName, MiddleName, LastName);
            return mName.ToString(true);
        }
    }

    /// <summary>
    /// Clear runs first so every property starts at its default. A new object is then marked
    /// modified and not yet in the database, and tableName and recordIDFieldName tell the base
    /// class which table and key column to use.
    /// </summary>
    public DispatchEmployee() : base()
    {
        Clear();

        IsModified = true;
        InDatabase = false;
        tableName = "DispatchEmployees";
        recordIDFieldName = "DispatchEmployeeGuid";
    }

    /// <summary>
    /// Calls the base Clear before resetting the key, so RecordID ends as Guid.Empty through the
    /// DispatchEmployeeGuid setter. Strings become empty rather than null.
    /// </summary>
    public override void Clear()
    {
        base.Clear();

        DispatchEmployeeGuid = Guid.Empty;
        EmployeeGuid = Guid.Empty;
        RadioID = "";
        CallSign = "";
        Certification = "";
        Location = "";
        GeneralLocationGuid = Guid.Empty;
        Shift = "";
        ShiftTime = "";
        IsActive = true;
        Note = "";
        PersonID = 0;
        EmployeeNumber = "";
        GeneralLocationName = "";
        FirstName = "";
        LastName = "";
        MiddleName = "";
    }

    /// <summary>
    /// Adds the columns owned by DispatchEmployees after the base fields; the key is not added
    /// here, and joined person and location values are left out.
    /// </summary>
    protected override void AddFieldValues(Renronia.Data.FieldValuesList values)
    {
        base.AddFieldValues(values);

        values.AddFieldValue("EmployeeGuid", EmployeeGuid);
        values.AddFieldValue("RadioID", RadioID);
        values.AddFieldValue("CallSign", CallSign);
        values.AddFieldValue("Certification", Certification);
        values.AddFieldValue("Location", Location);
        values.AddFieldValue("GeneralLocationGuid", GeneralLocationGuid);
        values.AddFieldValue("Shift", Shift);
        values.AddFieldValue("ShiftTime", ShiftTime);
        values.AddFieldValue("IsActive", IsActive);
        values.AddFieldValue("Note", Note);
    }

    /// <summary>
    /// Column list shared by every query built from GetPropertiesSelectFrom. Its aliases must match
    /// the names SetPropertiesWithReader reads, so renaming a column means changing both.
    /// EmployeeGuid falls back to Persons.PersonGuid when the DispatchEmployees value is null.
    /// </summary>
    public static string GetSelectList()
    {
        return @"DispatchEmployees.DispatchEmployeeGuid
, ISNULL(DispatchEmployees.EmployeeGuid, Persons.PersonGuid) as EmployeeGuid
, DispatchEmployees.RadioID
, DispatchEmployees.CallSign
, DispatchEmployees.Certification
, DispatchEmployees.Location
, DispatchEmployees.GeneralLocationGuid
, DispatchEmployees.Shift
, DispatchEmployees.ShiftTime
, DispatchEmployees.IsActive
, DispatchEmployees.Note
, Persons.PersonID
, Persons.LastName
, Persons.MiddleName
, Persons.FirstName
, Persons.EmployeeNumber
, GeneralLocations.GeneralLocationName
";
    }

    /// <summary>
    /// The INNER JOIN keeps only dispatch rows whose EmployeeGuid matches a person. The LEFT JOIN
    /// keeps rows with no general location, leaving GeneralLocationName null. Callers append their
    /// own WHERE clause after the returned text, which ends in a newline.
    /// </summary>
    public static string GetPropertiesSelectFrom()
    {
        return @"SELECT " + GetSelectList() +
@"
FROM DispatchEmployees
LEFT JOIN GeneralLocations
ON GeneralLocations.GeneralLocationGuid = DispatchEmployees.GeneralLocationGuid
INNER JOIN Persons
ON Persons.PersonGuid = DispatchEmployees.EmployeeGuid
";
    }

    /// <summary>
    /// Expects a reader positioned on a row shaped by GetPropertiesSelectFrom; the base call reads
    /// the shared fields, then each column is read by the alias given in GetSelectList.
    /// </summary>
    public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
    {
        base.SetPropertiesWithReader(reader);

        EmployeeGuid = Renronia.Data.SQLUtils.ReadGuid(reader, "EmployeeGuid");
        RadioID = Renronia.Data.SQLUtils.ReadString(reader, "RadioID");
        CallSign = Renronia.Data.SQLUtils.ReadString(reader, "CallSign");
        Certification = Renronia.Data.SQLUtils.ReadString(reader, "Certification");
        Location = Renronia.Data.SQLUtils.ReadString(reader, "Location");
        GeneralLocationGuid = Renronia.Data.SQLUtils.ReadGuid(reader, "GeneralLocationGuid");
        Shift = Renronia.Data.SQLUtils.ReadString(reader, "Shift");
        ShiftTime = Renronia.Data.SQLUtils.ReadString(reader, "ShiftTime");
        IsActive = Renronia.Data.SQLUtils.ReadLogicalInt(reader, "IsActive");
        Note = Renronia.Data.SQLUtils.ReadString(reader, "Note");
        PersonID = Renronia.Data.SQLUtils.ReadInt(reader, "PersonID");
        EmployeeNumber = Renronia.Data.SQLUtils.ReadString(reader, "EmployeeNumber");
        FirstName = Renronia.Data.SQLUtils.ReadString(reader, "FirstName");
        LastName = Renronia.Data.SQLUtils.ReadString(reader, "LastName");
        MiddleName = Renronia.Data.SQLUtils.ReadString(reader, "MiddleName");
        GeneralLocationName = Renronia.Data.SQLUtils.ReadString(reader, "GeneralLocationName");
    }

    /// <summary>
    /// Looks for a DispatchEmployees row for the same employee. With a non-empty
    /// dispatchEmployeeGuid that record is excluded; with Guid.Empty every row for the employee
    /// counts. Example: editing record A for employee E reports a duplicate only if some other
    /// record B also points to E. On a match it returns true with that row's IsActive, otherwise
    /// false with isActive false.
    /// </summary>
    public static bool IsDuplicate(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? trans, System.Guid employeeGuid, System.Guid dispatchEmployeeGuid, out bool isActive)
    {
        string andDataQueryString = "AND DispatchEmployees.DispatchEmployeeGuid <> @DispatchEmployeeGuid";

        // A new record has no key yet, so the exclusion clause is dropped here and its parameter
        // is skipped below; both checks on dispatchEmployeeGuid must stay in step or the command
        // would name a parameter it never receives.
        if (dispatchEmployeeGuid.Equals(Guid.Empty))
        {
            andDataQueryString = "";
        }

        using (System.Data.Common.DbCommand command = connection.CreateCommand())
        {
            // Passing null for trans leaves the command without a transaction.
            command.Transaction = trans;
            command.CommandText = GetPropertiesSelectFrom() +
@"
WHERE DispatchEmployees.EmployeeGuid = @EmployeeGuid
" + andDataQueryString;
            
            GalnoBex.Data.ConnectionUtils.AddParameter(command, "EmployeeGuid", employeeGuid);

            if (!dispatchEmployeeGuid.Equals(Guid.Empty))
            {
                GalnoBex.Data.ConnectionUtils.AddParameter(command, "DispatchEmployeeGuid", dispatchEmployeeGuid);
            }

            using (System.Data.Common.DbDataReader reader = command.ExecuteReader())
            {
                // Only the first row is read. Since the query has no ORDER BY, when several
                // duplicates exist the database's row order decides which one supplies isActive.
                if (reader.Read())
                {
                    isActive = GalnoBex.Data.ReaderUtils.ReadLogicalInt(reader, "IsActive");

                    return true;
                }
                else
                {
                    isActive = false;

                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Returns the first dispatch record for the employee Guid, or null when no row matches and
    /// joins to a person. Further matches are ignored, and no order is set among them.
    /// </summary>
    public static DispatchEmployee? GetDispatchEmployee(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? trans, Guid employeeGuid)
    {
        using (System.Data.Common.DbCommand command = connection.CreateCommand())
        {
            command.Transaction = trans;
            command.CommandText = GetPropertiesSelectFrom() +
@"
WHERE DispatchEmployees.EmployeeGuid = @EmployeeGuid
";

            GalnoBex.Data.ConnectionUtils.AddParameter(command, "EmployeeGuid", employeeGuid);

            using (System.Data.Common.DbDataReader reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    // Filled through the same column aliases as every other query built on
                    // GetSelectList.
                    DispatchEmployee dispatchEmployee = new DispatchEmployee();

                    dispatchEmployee.SetPropertiesWithReader(reader);

                    return dispatchEmployee;
                }
                else
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Returns each distinct Shift value in the table, sorted by the database. An empty table gives
    /// an empty list, and empty strings stored by Clear defaults appear as an entry.
    /// </summary>
    public static List<string> GetShifts(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? trans)
    {
        List<string> list = new List<string>();

        using (System.Data.Common.DbCommand command = connection.CreateCommand())
        {
            command.Transaction = trans;
            command.CommandText = @"SELECT DISTINCT Shift FROM DispatchEmployees
ORDER BY Shift";

            using (System.Data.Common.DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(Renronia.Data.SQLUtils.ReadString(reader, "Shift"));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Works like GetShifts over the ShiftTime column.
    /// </summary>
    public static List<string> GetShiftTimes(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction? trans)
    {
        List<string> list = new List<string>();

        using (System.Data.Common.DbCommand command = connection.CreateCommand())
        {
            command.Transaction = trans;
            command.CommandText = @"SELECT DISTINCT ShiftTime FROM DispatchEmployees
ORDER BY ShiftTime";

            using (System.Data.Common.DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(Renronia.Data.SQLUtils.ReadString(reader, "ShiftTime"));
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Changes only the Shift column of the record with this key, storing newShift as given. No row
    /// changes when the key matches nothing, and the affected row count is not returned.
    /// </summary>
    public static void UpdateShift(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid dispatchEmployeeGuid, string newShift)
    {
        using (System.Data.Common.DbCommand command = connection.CreateCommand())
        {
            command.Transaction = trans;
            // Parameter names below are set without the @ prefix and must match the names in this
            // text.
            command.CommandText = @"UPDATE DispatchEmployees SET Shift = @Shift WHERE DispatchEmployeeGuid = @DispatchEmployeeGuid";

            System.Data.Common.DbParameter shiftParam = command.CreateParameter();
            shiftParam.Value = newShift;
            shiftParam.ParameterName = "Shift";

            System.Data.Common.DbParameter employeeGuidParam = command.CreateParameter();
            employeeGuidParam.Value = dispatchEmployeeGuid;
            employeeGuidParam.ParameterName = "DispatchEmployeeGuid";

            command.Parameters.Add(shiftParam);
            command.Parameters.Add(employeeGuidParam);

            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Mirror of UpdateShift for the ShiftTime column, with the same key matching and unchecked row
    /// count.
    /// </summary>
    public static void UpdateShiftTime(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid dispatchEmployeeGuid, string newShiftTime)
    {
        using (System.Data.Common.DbCommand command = connection.CreateCommand())
        {
            command.Transaction = trans;
            command.CommandText = @"UPDATE DispatchEmployees SET ShiftTime = @ShiftTime WHERE DispatchEmployeeGuid = @DispatchEmployeeGuid";

            System.Data.Common.DbParameter shiftTimeParam = command.CreateParameter();
            shiftTimeParam.Value = newShiftTime;
            shiftTimeParam.ParameterName = "ShiftTime";

            System.Data.Common.DbParameter employeeGuidParam = command.CreateParameter();
            employeeGuidParam.Value = dispatchEmployeeGuid;
            employeeGuidParam.ParameterName = "DispatchEmployeeGuid";

            command.Parameters.Add(shiftTimeParam);
            command.Parameters.Add(employeeGuidParam);

            command.ExecuteNonQuery();
        }
    }


    /// <summary>
    /// Updates the Location associated with a DispatchEmployee.
    /// </summary>
    /// <param name="connection">Database Connection.</param>
    /// <param name="trans">Database Transaction.</param>
    /// <param name="dispatchEmployeeGuid">Guid of the DispatchEmployee record to update.</param>
    /// <param name="generalLocationGuid">Guid of the GeneralLocation to be associated with the record.</param>
    public static void UpdateLocation(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Guid dispatchEmployeeGuid, Guid generalLocationGuid)
    {
        using (System.Data.Common.DbCommand command = connection.CreateCommand())
        {
            command.Transaction = trans;
            // Only the stored Guid changes; GeneralLocationName in any loaded object keeps its old
            // value until the record is read again.
            command.CommandText = @"UPDATE DispatchEmployees SET GeneralLocationGuid = @GeneralLocationGuid WHERE DispatchEmployeeGuid = @DispatchEmployeeGuid";

            System.Data.Common.DbParameter employeeGuidParam = command.CreateParameter();
            employeeGuidParam.Value = dispatchEmployeeGuid;
            employeeGuidParam.ParameterName = "DispatchEmployeeGuid";

            System.Data.Common.DbParameter generalLocationGuidParam = command.CreateParameter();

            // Guid.Empty is the in-memory "no location" value set by Clear, so it is written as
            // NULL; the LEFT JOIN in GetPropertiesSelectFrom still returns the row, with a null
            // location name.
            if (generalLocationGuid == Guid.Empty)
            {
                generalLocationGuidParam.Value = DBNull.Value;
            }
            else
            {
                generalLocationGuidParam.Value = generalLocationGuid;
            }

            generalLocationGuidParam.ParameterName = "GeneralLocationGuid";

            command.Parameters.Add(employeeGuidParam);
            command.Parameters.Add(generalLocationGuidParam);

            command.ExecuteNonQuery();
        }
    }
}
