/*
 * Builds the filter for a daily-log search and turns it into parameterized SQL Server text.
 * Callers add values per field through AddSearchValue, which checks and normalizes each one and
 * stores it beside its display text in two parallel dictionaries keyed by field. GetWhereClause
 * walks those fields, asks GetFieldWhere for one SQL fragment per field, ANDs them with optional
 * auto-refresh and date-range tests, and then wraps the result in a clearance condition built from
 * ClearanceUserGUID. GetObjects loads the choices a user can pick for a field, and
 * GetOptionsDisplay renders the current criteria as readable text; the whole object can be written
 * to and read from JSON.
 */
using Renronia;
using Renronia.Data;
using GalnoBex;
using GalnoBex.Controls;
using GalnoBex.Data;
using GalnoBex.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Holds one daily-log search: per-field values, a start-date range, auto-refresh state and the
    /// user whose clearance limits the results; GetWhereClause changes LastSearchDate and can
    /// change ClearanceUserGUID, so calling it is not free of side effects.
    /// </summary>
    public class DailyLogSearchCriteriaNew : ISearchCriteriaClearance, ISearchCriteria, IToDisplay
    {
        #region Variables

        /// <summary>
        /// Search values per field, and a field is a key only while its list holds at least one
        /// value; AddSearchValue stores normalized values here (Guid, bool, non-empty string or a
        /// status name), and GetFieldWhere binds them as SQL parameters.
        /// </summary>
        Dictionary<DailyLogField, List<object>> searchFields = new Dictionary<DailyLogField, List<object>>();
        /// <summary>
        /// Display text parallel to searchFields: the same keys, with lists aligned by index, so
        /// entry i here labels value i there; only AddSearchValue and ClearSearchFields change
        /// either dictionary, and they do so together.
        /// </summary>
        Dictionary<DailyLogField, List<string>> searchDisplayFields = new Dictionary<DailyLogField, List<string>>();

        public int lastDays = 7;
        public int lastWeeks = 1;
        public int lastMonths = 1;
        public int IncludeContinousDaysCutoff = 30;

        /// <summary>
        /// Backing list for ClearanceGroupGuids; the property hands out this same instance, so
        /// callers change it in place.
        /// </summary>
        List<Guid> clearanceGroupGuids = new List<Guid>();
        string title = "Daily Logs";

        #endregion

        #region Constructors

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Fields offered for searching, each paired with its label from ToDisplay; GUID-keyed
        /// variants are listed for lookup fields, while Keyword, Number and PersonName take free
        /// text.
        /// </summary>
        public static List<ObjectHolder> GetFieldObjects()
        {
            return new List<ObjectHolder>()
            {
                GetObjectHolder(DailyLogField.Keyword),
                GetObjectHolder(DailyLogField.Number),
                GetObjectHolder(DailyLogField.TypeGuid),
                GetObjectHolder(DailyLogField.SubTypeGuid),
                GetObjectHolder(DailyLogField.CreatedByGuid),
                GetObjectHolder(DailyLogField.PersonName),
                GetObjectHolder(DailyLogField.Continuous),
                GetObjectHolder(DailyLogField.HighPriority),
                GetObjectHolder(DailyLogField.IsExecutiveSummary),
                GetObjectHolder(DailyLogField.ProcduralViolation),
                GetObjectHolder(DailyLogField.GeneralLocationGuid),
                GetObjectHolder(DailyLogField.SpecificLocationGuid),
                GetObjectHolder(DailyLogField.CameraGuid),
                GetObjectHolder(DailyLogField.MonitorGuid),
                GetObjectHolder(DailyLogField.ShiftGuid),
                GetObjectHolder(DailyLogField.DailyLogStatus),
                GetObjectHolder(DailyLogField.ClearanceGroupGuid)
            };
        }

        static ObjectHolder GetObjectHolder(DailyLogField field)
        {
            // Pairs the field with its user-facing label so that the picker shows text while the
            // enum value is kept.
            return new ObjectHolder(field, ToDisplay(field));
        }

        /// <summary>
        /// Opens a connection from the factory and runs the query with no transaction; the finally
        /// block hands the connection back to the factory even when loading throws.
        /// </summary>
        public static List<ObjectHolder> GetObjects(IDatabaseConnectionFactory factory, DailyLogField field)
        {
            DbConnection connection = factory.CreateConnection();
            try
            {
                return GetObjects(connection, null, field);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// Returns value/label pairs for a field's picker. A Name field and its Guid field share
        /// one case, so both yield GUID-valued choices. Fields with no case here, such as Keyword,
        /// Number, PersonName and PersonGuid, get an empty list.
        /// </summary>
        public static List<ObjectHolder> GetObjects(DbConnection connection, DbTransaction trans, DailyLogField field)
        {
            List<ObjectHolder> objects = new List<ObjectHolder>();

            switch (field)
            {
                case DailyLogField.TypeName:
                case DailyLogField.TypeGuid:
                    // Only active types are offered, filtered by IsActive in the appended WHERE
                    // text.
                    List<DailyLogType> types = DailyLogType.GetList<DailyLogType>(connection, trans, $"{DailyLogType.GetPropertiesSelectFrom()}\r\nWHERE DailyLogTypes.IsActive <> 0");
                    foreach (DailyLogType type in types)
                    {
                        objects.Add(new ObjectHolder(type.DailyLogTypeGUID, type.DailyLogTypeName));
                    }
                    break;
                case DailyLogField.SubTypeName:
                case DailyLogField.SubTypeGuid:
                    List<DailyLogSubType> subTypes = DailyLogSubType.GetList<DailyLogSubType>(connection, trans, $"{DailyLogSubType.GetPropertiesSelectFrom()}\r\nWHERE DailyLogSubTypes.IsActive <> 0");
                    foreach (DailyLogSubType subType in subTypes)
                    {
                        // Sub types are labelled with their parent type name first, since sub type
                        // names alone can repeat across types.
                        objects.Add(new ObjectHolder(subType.DailyLogSubTypeGUID, $"{subType.DailyLogTypeName} - {subType.DailyLogSubTypeName}"));
                    }
                    break;
                case DailyLogField.CreatedByName:
                case DailyLogField.CreatedByGuid:
                    List<UserManagement.User> users = UserManagement.User.FetchUserList(connection, trans, true);
                    foreach (UserManagement.User user in users)
                    {
                        // The label joins the login name and full name, so users who share a full
                        // name can still be told apart.
                        objects.Add(new ObjectHolder(user.UserGUID, $"{user.Username} - {user.FullName}"));
                    }
                    break;
                case DailyLogField.Continuous:
                case DailyLogField.HighPriority:
                case DailyLogField.IsExecutiveSummary:
                case DailyLogField.ProcduralViolation:
                    // Flag fields offer True and False; the values are real bools, which
                    // AddSearchValue accepts as they are and stores as a single choice.
                    objects.Add(new ObjectHolder(true, true.ToString()));
                    objects.Add(new ObjectHolder(false, false.ToString()));
                    break;
                case DailyLogField.GeneralLocationName:
                case DailyLogField.GeneralLocationGuid:
                    List<GeneralLocation> generalLocations = GeneralLocation.GetList<GeneralLocation>(connection, trans, $"{GeneralLocation.GetPropertiesSelectFrom()}\r\nWHERE GeneralLocations.IsActive <> 0");
                    foreach (GeneralLocation generalLocation in generalLocations)
                    {
                        objects.Add(new ObjectHolder(generalLocation.GeneralLocationGUID, generalLocation.GeneralLocationName));
                    }
                    break;
                case DailyLogField.SpecificLocationName:
                case DailyLogField.SpecificLocationGuid:
                    List<SpecificLocation> specificLocations = SpecificLocation.GetList<SpecificLocation>(connection, trans, $"{SpecificLocation.GetPropertiesSelectFrom()}\r\nWHERE SpecificLocations.IsActive <> 0");
                    foreach (SpecificLocation specificLocation in specificLocations)
                    {
                        objects.Add(new ObjectHolder(specificLocation.SpecificLocationGUID, $"{specificLocation.GeneralLocationName} - {specificLocation.SpecificLocationName}"));
                    }
                    break;
                case DailyLogField.CameraName:
                case DailyLogField.CameraGuid:
                    List<Camera> cameras = Camera.GetList<Camera>(connection, trans, $"{Camera.GetPropertiesSelectFrom()}\r\nWHERE Cameras.IsActive <> 0");
                    foreach (Camera camera in cameras)
                    {
                        objects.Add(new ObjectHolder(camera.CameraGUID, camera.CameraName));
                    }
                    break;
                case DailyLogField.MonitorName:
                case DailyLogField.MonitorGuid:
                    List<Monitor> monitors = Monitor.GetList<Monitor>(connection, trans, $"{Monitor.GetPropertiesSelectFrom()}\r\nWHERE Monitors.IsActive <> 0");
                    foreach (Monitor monitor in monitors)
                    {
                        objects.Add(new ObjectHolder(monitor.MonitorGUID, monitor.MonitorName));
                    }
                    break;
                case DailyLogField.ShiftName:
                case DailyLogField.ShiftGuid:
                    string where = "";
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    where = "WHERE Shifts.IsActive <> 0";
                    // Active shifts are loaded through LoadableExtensions with an empty parameter
                    // dictionary, because the filter text has no parameters.
                    List<Shift> shifts = LoadableExtensions.GetList<Shift>(connection, null, where, parameters);
                    foreach (Shift shift in shifts)
                    {
                        objects.Add(new ObjectHolder(shift.ShiftGuid, shift.ShiftName));
                    }
                    break;
                case DailyLogField.DailyLogStatus:
                    // One choice per DailyLogStatus member, valued by the enum itself;
                    // AddSearchValue later turns it into its name string.
                    foreach (DailyLogStatus status in Enum.GetValues(typeof(DailyLogStatus)))
                    {
                        objects.Add(new ObjectHolder(status, DailyLogEnums.DailyLogStatusToName(status)));
                    }
                    break;
                case DailyLogField.ClearanceGroupGuid:
                    ClearanceGroupSearchCriteria cgCriteria = new ClearanceGroupSearchCriteria();
                    cgCriteria.ActiveOnly = true;
                    // Active clearance groups come from the SQL that ClearanceGroupSearchCriteria
                    // builds with ActiveOnly set.
                    List<ClearanceGroup> groups = DbObject.GetList<ClearanceGroup>(connection, null, cgCriteria.GetFullSql());

                    // Guid.Empty stands for public logs; when it is among the ClearanceGroupGuid
                    // values, GetFieldWhere adds an OR test on DailyLogs.IsPublicClearance.
                    objects.Add(new ObjectHolder(Guid.Empty, "Public (All Users)"));
                    foreach (ClearanceGroup group in groups)
                    {
                        objects.Add(new ObjectHolder(group.ClearanceGroupGUID, group.ClearanceGroupName));
                    }
                    break;
            }

            return objects;
        }


        #endregion

        #region Public Static Json Methods

        /// <summary>
        /// Reads the whole file as UTF-8 text and deserializes it through FromJsonText.
        /// </summary>
        public static DailyLogSearchCriteriaNew FromJsonFile(string fileName)
        {
            string json = File.ReadAllText(fileName, Encoding.UTF8);
            return FromJsonText(json);
        }

        public static DailyLogSearchCriteriaNew FromJsonText(string text)
        {
            // Deserializes with the project's Json helper; Factory is marked JsonIgnore, so a
            // loaded object needs its factory set again before it can open a connection.
            return Json.ToObject<DailyLogSearchCriteriaNew>(text, true);
        }

        /// <summary>
        /// Serialize the object to a Json String
        /// </summary>
        /// <returns>JSON String of this object</returns>
        public string SerializeJson()
        {
            return Json.ToString(this, true);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// List.Contains compares with Equals, so boxed Guids, bools and strings match by value;
        /// AddSearchValue uses this to drop duplicates.
        /// </summary>
        private bool ContainsValue(DailyLogField field, object value)
        {
            if (!searchFields.ContainsKey(field))
            {
                return false;
            }

            return searchFields[field].Contains(value);
        }

        #endregion

        #region Search Field Methods

        /// <summary>
        /// Clears both dictionaries together so their keys and index alignment stay in step.
        /// </summary>
        public void ClearSearchFields()
        {
            searchFields.Clear();
            searchDisplayFields.Clear();
        }

        /// <summary>
        /// Returns the stored list itself, so a caller's edits change the criteria without touching
        /// the display list; for a field with no values it returns a new empty list and stores
        /// nothing.
        /// </summary>
        public List<object> GetSearchValues(DailyLogField field)
        {
            if (searchFields.ContainsKey(field))
            {
                return searchFields[field];
            }
            return new List<object>();
        }

        public List<string> GetSearchDisplayValues(DailyLogField field)
        {
            if (searchDisplayFields.ContainsKey(field))
            {
                return searchDisplayFields[field];
            }
            return new List<string>();
        }

        /// <summary>
        /// Checks and normalizes a value for the field's kind, then appends it with its display
        /// text unless it is invalid or already present. Bad input is ignored silently; nothing is
        /// thrown back to the caller.
        /// </summary>
        public void AddSearchValue(DailyLogField field, object value, string displayValue)
        {
            bool isValueValid = false;
            bool oneSearch = false;
            switch (field)
            {
                case DailyLogField.Keyword:
                case DailyLogField.Number:
                case DailyLogField.TypeName:
                case DailyLogField.SubTypeName:
                case DailyLogField.CreatedByName:
                case DailyLogField.PersonName:
                case DailyLogField.GeneralLocationName:
                case DailyLogField.SpecificLocationName:
                case DailyLogField.CameraName:
                case DailyLogField.MonitorName:
                case DailyLogField.ShiftName:
                    {
                        // Text fields accept only non-empty strings; null, an empty string or a
                        // value of any other type leaves isValueValid false, and the value is
                        // dropped.
                        if (value is string)
                            isValueValid = !String.IsNullOrEmpty((string)value);
                    }
                    break;
                case DailyLogField.TypeGuid:
                case DailyLogField.SubTypeGuid:
                case DailyLogField.CreatedByGuid:
                case DailyLogField.PersonGuid:
                case DailyLogField.GeneralLocationGuid:
                case DailyLogField.SpecificLocationGuid:
                case DailyLogField.CameraGuid:
                case DailyLogField.MonitorGuid:
                case DailyLogField.ShiftGuid:
                case DailyLogField.ClearanceGroupGuid:
                    {
                        // A Guid is accepted as it is; anything else is converted through its
                        // ToString into a Guid, so later duplicate checks and SQL parameters
                        // compare Guid values rather than text.
                        if (value is Guid)
                        {
                            isValueValid = true;
                        }
                        else
                        {
                            try
                            {
                                // A string that is not a Guid, or a null value (whose ToString
                                // call throws), ends in the empty catch, and the value is not
                                // added.
                                value = new Guid(value.ToString());
                                isValueValid = true;
                            }
                            catch { }
                        }
                    }
                    break;
                case DailyLogField.Continuous:
                case DailyLogField.HighPriority:
                case DailyLogField.IsExecutiveSummary:
                case DailyLogField.ProcduralViolation:
                    {
                        // Flag fields set oneSearch, so a new value replaces the stored one:
                        // adding true and then false leaves just false.
                        if (value is bool)
                        {
                            isValueValid = true;
                            oneSearch = true;
                        }
                        else if (value is string)
                        {
                            try
                            {
                                // Boolean.Parse accepts "True" or "false" in any letter case and
                                // ignores surrounding whitespace; any other text throws, and the
                                // value is dropped.
                                value = Boolean.Parse((string)value);
                                isValueValid = true;
                                oneSearch = true;
                            }
                            catch { }
                        }
                    }
                    break;
                case DailyLogField.DailyLogStatus:
                    {
                        if (value is DailyLogStatus)
                        {
                            // A status enum is stored as its name string, and that string is what
                            // GetFieldWhere binds against DailyLogsExt.DailyLogStatus.
                            value = value.ToString();
                            isValueValid = true;
                        }
                        else if (value is string)
                        {
                            try
                            {
                                // Parsing only checks the string; the parsed result is discarded,
                                // and the string as given is what gets stored.
                                DailyLogStatus status = (DailyLogStatus)Enum.Parse(typeof(DailyLogStatus), (string)value);
                                isValueValid = true;
                            }
                            catch { }

                        }

                        break;
                    }
            }

            // The duplicate check runs on the normalized value, so a Guid given once as text and
            // once as a Guid counts as the same value.
            if (isValueValid && !ContainsValue(field, value))
            {
                // For a single-choice flag already present, both lists are cleared and refilled
                // together so that they stay aligned at one entry each.
                if (searchFields.ContainsKey(field) && oneSearch)
                {
                    searchFields[field].Clear();
                    searchDisplayFields[field].Clear();

                    searchFields[field].Add(value);
                    searchDisplayFields[field].Add(displayValue);
                }
                else if (searchFields.ContainsKey(field))
                {
                    searchFields[field].Add(value);
                    searchDisplayFields[field].Add(displayValue);
                }
                else
                {
                    // The first value for a field creates both lists at once, keeping the two
                    // dictionaries' keys identical.
                    List<object> objects = new List<object>();
                    objects.Add(value);

                    List<string> displayObjects = new List<string>();
                    displayObjects.Add(displayValue);

                    searchFields.Add(field, objects);
                    searchDisplayFields.Add(field, displayObjects);
                }
            }
        }

        #endregion

        #region Methods

        string GetFieldWhere(DailyLogField field, out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();

            if (!searchFields.ContainsKey(field))
            {
                // A field with no values contributes no condition and no parameters.
                return "";
            }

            string fieldsBuilder = "";
            string delimiter = "";
            var fields = searchFields[field];
            for (int ixField = 0; ixField < fields.Count; ixField++)
            {
                parameters.Add(field.ToString() + ixField.ToString(), fields[ixField]);
                fieldsBuilder += delimiter + "@" + field.ToString() + ixField.ToString();
                delimiter = ", ";
            }

            string where = "";

            string validField = "";
            // Fields stored directly on the log rows map to a plain column and an IN list; fields
            // not matched here leave validField empty and fall through to the subquery cases
            // below.
            switch (field)
            {
                case DailyLogField.Number: validField = "DailyLogs.DailyLogNumber"; break;
                case DailyLogField.TypeGuid: validField = "DailyLogTypes.DailyLogTypeGuid"; break;
                case DailyLogField.SubTypeGuid: validField = "DailyLogSubTypes.DailyLogSubTypeGuid"; break;
                case DailyLogField.CreatedByGuid: validField = "Users.UserGUID"; break;
                // ISNULL makes a log with a null flag column count as false, so searching for
                // False also finds logs where the flag was never set.
                case DailyLogField.Continuous: validField = "ISNULL(DailyLogsExt.Continuous, 0)"; break;
                case DailyLogField.HighPriority: validField = "ISNULL(DailyLogsExt.HighPriority, 0)"; break;
                case DailyLogField.IsExecutiveSummary: validField = "ISNULL(DailyLogsExt.IsExecutiveSummary, 0)"; break;
                case DailyLogField.ProcduralViolation: validField = "ISNULL(DailyLogsExt.ProceduralViolation, 0)"; break;
                case DailyLogField.GeneralLocationGuid: validField = "DailyLogsExt.GeneralLocationGuid"; break;
                case DailyLogField.SpecificLocationGuid: validField = "DailyLogsExt.SpecificLocationGuid"; break;
                case DailyLogField.DailyLogStatus: validField = "DailyLogsExt.DailyLogStatus"; break;
            }

            if (!String.IsNullOrEmpty(validField))
            {
                where = validField + " IN (" + fieldsBuilder + ")";
                return where;
            }
            else
            {
                switch (field)
                {
                    // Matches logs for which dbo.fn_CompareTime returns a positive value for a
                    // chosen shift's start and end times against the log's start and end dates; it
                    // tests times, not any shift link on the log.
                    case DailyLogField.ShiftGuid:
                        where = @"EXISTS 
                            (SELECT *
                            FROM Shifts
                            WHERE Shifts.ShiftGuid IN (" + fieldsBuilder + @")
                            AND dbo.fn_CompareTime(Shifts.StartTime, Shifts.EndTime, DailyLogs.StartDate, DailyLogs.EndDate) > 0
                            )";
                        return where;
                    // Person, camera and monitor GUIDs are matched through their link tables, so a
                    // log matches when any one of its linked rows holds any chosen GUID.
                    case DailyLogField.PersonGuid:
                        where = @"EXISTS 
(SELECT Top 1 * 
FROM DailyLogPersons
WHERE DailyLogPersons.DailyLogGuid = DailyLogs.DailyLogGuid 
AND DailyLogPersons.PersonGuid IN (" + fieldsBuilder + @")
)";
                        return where;
                    case DailyLogField.CameraGuid:
                        where = @"EXISTS 
(SELECT Top 1 * 
FROM DailyLogCameras
WHERE DailyLogCameras.DailyLogGuid = DailyLogs.DailyLogGuid 
AND DailyLogCameras.CameraGUID IN (" + fieldsBuilder + @")
)";
                        return where;
                    case DailyLogField.MonitorGuid:
                        where = @"EXISTS 
(SELECT Top 1 * 
FROM DailyLogMonitors
WHERE DailyLogMonitors.DailyLogGuid = DailyLogs.DailyLogGuid 
AND DailyLogMonitors.MonitorGUID IN (" + fieldsBuilder + @")
)";
                        return where;
                    case DailyLogField.ClearanceGroupGuid:
                        where = @"EXISTS 
                            (SELECT *
                            FROM DailyLogClearanceGroups
                            WHERE DailyLogClearanceGroups.ClearanceGroupGuid IN (" + fieldsBuilder + @")
                            AND DailyLogs.DailyLogGuid = DailyLogClearanceGroups.DailyLogGuid
                            )";

                        // When the "Public (All Users)" choice is selected, public logs also
                        // match; Guid.Empty stays bound in the IN list.
                        if (fields.Contains(Guid.Empty))
                        {
                            where = "(" + where + " OR DailyLogs.IsPublicClearance <> 0 )";
                        }

                        return where;
                    default:
                        // Text fields bind their values again as %value% patterns under the same
                        // names, so the IN-list parameters built above are thrown away first.
                        parameters.Clear();
                        string fieldLike = "";
                        delimiter = "";
                        fields = searchFields[field];
                        for (int ixField = 0; ixField < fields.Count; ixField++)
                        {
                            string like = "%" + (string)(fields[ixField]) + "%";
                            parameters.Add(field.ToString() + ixField.ToString(), like);
                            // Patterns are ORed; for example, Keyword values "gun" and "fire" give
                            // "@LIKEFIELD LIKE @Keyword0 OR @LIKEFIELD LIKE @Keyword1", with
                            // @Keyword0 bound to '%gun%', and each case below swaps @LIKEFIELD for
                            // its real column.
                            fieldLike += delimiter + "@LIKEFIELD LIKE @" + field.ToString() + ixField.ToString();
                            delimiter = " OR ";
                        }

                        switch (field)
                        {
                            case DailyLogField.Keyword: where = @"EXISTS 
(SELECT Top 1 * 
FROM Tags 
WHERE Tags.LookupRowGUID = DailyLogs.DailyLogGUID AND (" + fieldLike.Replace("@LIKEFIELD", "Tags.Tag") + "))"; break;
                            case DailyLogField.TypeName: where = @"EXISTS 
(SELECT Top 1 * 
FROM DailyLogTypes 
WHERE DailyLogTypes.DailyLogTypeGuid = DailyLogs.DailyLogTypeGuid AND (" + fieldLike.Replace("@LIKEFIELD", "DailyLogTypes.DailyLogTypeName") + "))"; break;
                            case DailyLogField.SubTypeName: where = @"EXISTS 
(SELECT Top 1 * 
FROM DailyLogSubTypes 
WHERE DailyLogSubTypes.DailyLogSubTypeGuid = DailyLogsExt.DailyLogSubTypeGuid AND (" + fieldLike.Replace("@LIKEFIELD", "DailyLogSubTypes.DailyLogSubTypeName") + "))"; break;
                            // The user name and full name are joined before matching, so a pattern
                            // can also match text that spans the end of one and the start of the
                            // other.
                            case DailyLogField.CreatedByName: where = "(" + fieldLike.Replace("@LIKEFIELD", "ISNULL(Users.UserName, '') + ISNULL(Users.FullName, '')") + ")"; break;
                            // Person name parts and alias name parts are concatenated into one
                            // string; the LEFT JOIN keeps persons with no alias searchable, with
                            // their alias parts reduced to empty strings by ISNULL.
                            case DailyLogField.PersonName: where = @"EXISTS 
(SELECT Top 1 * 
FROM DailyLogPersons
INNER JOIN Persons 
    LEFT JOIN Aliases
    ON Aliases.PersonGUID = Persons.PersonGUID
ON Persons.PersonGUID = DailyLogPersons.PersonGUID 
WHERE DailyLogPersons.DailyLogGuid = DailyLogs.DailyLogGuid AND (" + fieldLike.Replace("@LIKEFIELD", "ISNULL(Persons.FirstName, '') + ISNULL(Persons.LastName, '') + ISNULL(Persons.MiddleName, '') + ISNULL(Aliases.FirstName, '') + ISNULL(Aliases.LastName, '') + ISNULL(Aliases.MiddleName, '') ") + "))"; break;
                            case DailyLogField.GeneralLocationName: where = @"EXISTS 
(SELECT Top 1 * 
FROM GeneralLocations
WHERE GeneralLocations.GeneralLocationGuid = DailyLogsExt.GeneralLocationGuid AND (" + fieldLike.Replace("@LIKEFIELD", "GeneralLocations.GeneralLocationName") + "))"; break;
                            case DailyLogField.SpecificLocationName: where = @"EXISTS 
(SELECT Top 1 * 
FROM SpecificLocations
WHERE SpecificLocations.SpecificLocationGuid = DailyLogsExt.SpecificLocationGUID AND (" + fieldLike.Replace("@LIKEFIELD", "SpecificLocations.SpecificLocationName") + "))"; break;
                            case DailyLogField.CameraName: where = @"EXISTS 
(SELECT Top 1 * 
FROM DailyLogCameras
INNER JOIN Cameras
ON Cameras.CameraGuid = DailyLogCameras.CameraGUID 
WHERE DailyLogCameras.DailyLogGuid = DailyLogs.DailyLogGuid AND (" + fieldLike.Replace("@LIKEFIELD", "Cameras.CameraName") + "))"; break;
                            case DailyLogField.MonitorName: where = @"EXISTS 
(SELECT Top 1 * 
FROM DailyLogMonitors
INNER JOIN Monitors
ON Monitors.MonitorGuid = DailyLogMonitors.MonitorGUID 
WHERE DailyLogMonitors.DailyLogGuid = DailyLogs.DailyLogGuid AND (" + fieldLike.Replace("@LIKEFIELD", "Monitors.MonitorName") + "))"; break;
                            // Like the ShiftGuid case, this ties the log to shifts by time through
                            // dbo.fn_CompareTime, and then filters those shifts by name.
                            case DailyLogField.ShiftName: where = @"EXISTS 
                            (SELECT *
                            FROM Shifts
                            WHERE dbo.fn_CompareTime(Shifts.StartTime, Shifts.EndTime, DailyLogs.StartDate, DailyLogs.EndDate) > 0
AND (" + fieldLike.Replace("@LIKEFIELD", "Shifts.ShiftName") + "))"; break;
                            }

                        return where;
                }
            }
        }

        /// <summary>
        /// Renders a field as its label followed by its display values joined by ", ", for example
        /// "Camera: Lobby, Vault"; it checks searchFields but reads searchDisplayFields, so it
        /// depends on the two having the same keys.
        /// </summary>
        string GetFieldDisplay(DailyLogField field)
        {
            if (!searchFields.ContainsKey(field))
            {
                return "";
            }

            string fieldsBuilder = "";
            string delimiter = "";
            var fields = searchDisplayFields[field];
            for (int ixField = 0; ixField < fields.Count; ixField++)
            {
                fieldsBuilder += delimiter + fields[ixField];
                delimiter = ", ";
            }

            return ToDisplay(field) + ": " + fieldsBuilder;
        }


        #endregion

        #region Properties

        //start Date
        public DateTime? StartDateLow;
        /// <summary>
        /// Upper bound of the start-date range; the date filter is applied only when both bounds
        /// are set and neither is DateTime.MinValue (see HasDate).
        /// </summary>
        public DateTime? StartDateHigh;
        public DateSelections dateSelection;

        /// <summary>
        /// When true, the date filter also admits continuous logs that began up to
        /// IncludeContinousDaysCutoff days before StartDateLow.
        /// </summary>
        public bool IncludeContinuous = false;
        //end Date

        public DateTime GetStartDateLow(DateTime ifNullValue)
        {
            // Returns the caller's fallback when no lower bound is set, so callers never have to
            // handle a null.
            if (!StartDateLow.HasValue) return ifNullValue;
            return StartDateLow.Value;
        }

        public DateTime GetStartDateHigh(DateTime ifNullValue)
        {
            if (!StartDateHigh.HasValue) return ifNullValue;
            return StartDateHigh.Value;
        }

        /// <summary>
        /// Shown by GetOptionsDisplay; status filtering in the WHERE clause comes from the
        /// DailyLogStatus search field instead.
        /// </summary>
        public DailyLogStatus? DailyLogStatus { get; set; }

        public Guid ClearanceUserGUID { get; set; }
        /// <summary>
        /// Exposes the internal list itself rather than a copy.
        /// </summary>
        public List<Guid> ClearanceGroupGuids { get { return clearanceGroupGuids; } }

        public string Title { get => title; set => title = value; }

        /// <summary>
        /// When set, GetWhereClause limits results to logs created since LastSearchDate.
        /// </summary>
        public bool ForAutoRefresh { get; set; } = false;
        /// <summary>
        /// Starts at construction time and is reset by every GetWhereClause call, which moves the
        /// auto-refresh window forward.
        /// </summary>
        public DateTime LastSearchDate = DateTime.Now;
        /// <summary>
        /// new Guid() is Guid.Empty, so a new search has an empty id until one is assigned.
        /// </summary>
        public Guid SearchGuid { get; set; } = new Guid();

        [Newtonsoft.Json.JsonIgnore] //ignore this property when serializing as json
        public IDatabaseConnectionFactory Factory { get; set; }

        /// <summary>
        /// No column sorter is supplied for this search.
        /// </summary>
        public ColumnSorter ColumnSorter { get => null; }

        #endregion

        #region Interface Implementation

        public string GetSQL()
        {
            // Returns only the select-from text for daily logs; the filter is built separately by
            // GetWhereClause.
            return DailyLog.GetPropertiesSelectFrom();
        }

        bool HasDate()
        {
            // A one-sided range counts as no range: both bounds must have values, and neither may
            // be DateTime.MinValue, for a date filter to apply.
            if (!StartDateLow.HasValue || !StartDateHigh.HasValue)
            {
                return false;
            }

            if (StartDateLow.Value == DateTime.MinValue || StartDateHigh.Value == DateTime.MinValue)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Joins every condition with AND and returns it with its parameters, prefixed by "WHERE ",
        /// or an empty string if there are no conditions. Each call moves LastSearchDate forward,
        /// and it may also replace an empty ClearanceUserGUID, so calling it twice does not give
        /// the same result.
        /// </summary>
        public string GetWhereClause(out Dictionary<string, object> parameters)
        {
            string where = "";
            parameters = new Dictionary<string, object>();

            string delimiter = "";
            string nextDelimiter = " \r\nAND ";

            //Automatic refresh based on creation date
            if (ForAutoRefresh)
            {
                where += delimiter + "DailyLogsExt.CreationDate >= @LastSearchDate";
                delimiter = nextDelimiter;
                // The previous search time is bound before being overwritten below, so this call
                // returns logs created since the last one.
                parameters.Add("LastSearchDate", LastSearchDate);
            }

            // The new timestamp is taken here, before the query runs, so a log created between now
            // and the query's execution falls inside the next window as well.
            LastSearchDate = DateTime.Now;

            // Each field with values adds one ANDed fragment, so different fields narrow the
            // results while values within one field widen them.
            foreach (DailyLogField field in searchFields.Keys)
            {
                Dictionary<string, object> localParameters;
                string localWhere = GetFieldWhere(field, out localParameters);

                where += delimiter + localWhere;
                delimiter = nextDelimiter;

                foreach (KeyValuePair<string, object> parameter in localParameters)
                {
                    // Dictionary.Add throws on a duplicate key; the field-name prefixes from
                    // GetFieldWhere keep keys distinct across fields and from LastSearchDate,
                    // StartLow and StartHigh.
                    parameters.Add(parameter.Key, parameter.Value);
                }
            }

            //BetweenDates
            if (HasDate())
            {
                // With the default cutoff of 30, a continuous log that started 20 days before
                // StartLow still matches, and one that started 31 days before does not; this
                // branch sets no upper bound, so continuous logs after StartHigh also match.
                if (IncludeContinuous)
                {
                    where += delimiter + @"((DailyLogs.StartDate BETWEEN @StartLow AND @StartHigh) OR 
(DailyLogsExt.Continuous > 0 AND DailyLogs.StartDate > (@StartLow - "+ IncludeContinousDaysCutoff.ToString()+ @"))
)";
                }
                else
                {
                    where += delimiter + "(DailyLogs.StartDate BETWEEN @StartLow AND @StartHigh)";
                }
                delimiter = nextDelimiter;

                parameters.Add("StartLow", StartDateLow.Value);
                parameters.Add("StartHigh", StartDateHigh.Value);
            }

            if (ClearanceUserGUID.Equals(Guid.Empty))
            {
                // An empty user id is replaced by a freshly generated one, so the clearance block
                // below runs on every call; with a random id the creator and group tests
                // practically never match, which leaves public logs only.
                ClearanceUserGUID = Guid.NewGuid();
            }

            //Clearance checks
            if (!ClearanceUserGUID.Equals(Guid.Empty))
            {
                // A log is visible when the user created it, when it is marked public, or when one
                // of its clearance groups is linked through ClearanceGroupGroups to a group that
                // the user belongs to in UserGroups.
                string localClearance = $@"  (DailyLogs.CreatedByUserGUID = @ClearanceUserGUID) OR
                            (DailyLogs.IsPublicClearance <> 0) OR
                            EXISTS
                            (   SELECT *
                                FROM DailyLogClearanceGroups
                                  INNER JOIN ClearanceGroupGroups
                                    INNER JOIN Groups
                                      INNER JOIN UserGroups
                                      ON UserGroups.GroupGUID = Groups.GroupGUID
                                    ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID
                                  ON ClearanceGroupGroups.ClearanceGroupGUID = DailyLogClearanceGroups.ClearanceGroupGUID
                                WHERE DailyLogClearanceGroups.DailyLogGUID = DailyLogs.DailyLogGUID
                                AND UserGroups.UserGUID = @ClearanceUserGUID)";

                parameters.Add("ClearanceUserGUID", ClearanceUserGUID);

                // The existing conditions are wrapped in parentheses so that their ANDs are
                // grouped before being combined with the ORs of the clearance test.
                if (where == "")
                {
                    where = localClearance;
                }
                else
                {
                    where = "(" + where + ") \r\nAND (" + localClearance + ")";
                }
            }

            if (!String.IsNullOrEmpty(where))
            {
                where = "WHERE " + where;
            }

            return where;
        }

        /// <summary>
        /// Builds a summary joined by " ~ ": status, then the date range, then each field's values,
        /// in the order they are checked here.
        /// </summary>
        public string GetOptionsDisplay()
        {
            string options = "";

            if (DailyLogStatus.HasValue)
            {
                options = Renronia.Toolkit.AddToken(options, "Status: " + DailyLogEnums.DailyLogStatusToName(DailyLogStatus.Value), " ~ ");
            }

            if (HasDate() && StartDateHigh.Value != DateTime.MinValue && StartDateLow.Value != DateTime.MinValue)
            {
                options = Renronia.Toolkit.AddToken(options, "Date Between: " + VisualCasinoToolkit.DateFormatterDisplay(StartDateLow) + " and " + VisualCasinoToolkit.DateFormatterDisplay(StartDateHigh), " ~ ");
            }

            // Walking the enum, rather than the dictionary, gives a stable order no matter in what
            // order values were added; fields with no values return an empty string and are
            // skipped.
            foreach (DailyLogField field in Enum.GetValues(typeof(DailyLogField)))
            {
                string fieldDisplay = GetFieldDisplay(field);
                if (!String.IsNullOrEmpty(fieldDisplay))
                {
                    options = Renronia.Toolkit.AddToken(options, fieldDisplay, " ~ ");
                }
            }

            return options;
        }

        /// <summary>
        /// Sets the title from the search mode and returns the option text. Both open modes replace
        /// the "Date: ..." text with "All Open" or "My Open"; AllDailyLogs and any other mode keep
        /// the date text, and every mode not named here is titled "My Daily Logs".
        /// </summary>
        public string GetOptionsDisplayMyMode(out string title, DateTime SearchDate, DailyLogSearchMode SearchMode)
        {
            string options = "";

            options = "Date: " + VisualCasinoToolkit.DateFormatterDisplay(SearchDate);
            if (SearchMode == DailyLogSearchMode.AllOpenDailyLogs)
            {
                title = "All Open Daily Logs";
                options = "All Open";
            }
            else if (SearchMode == DailyLogSearchMode.MyOpenDailyLogs)
            {
                title = "My Open Daily Logs";
                options = "My Open";
            }
            else if (SearchMode == DailyLogSearchMode.AllDailyLogs)
            {
                title = "All Daily Logs";
            }
            else
            {
                title = "My Daily Logs";
            }

            return options;
        }

        /// <summary>
        /// Get an item assuming each record is mapped exactly the same in the same order
        /// </summary>
        /// <param name="reader">The reader to get the item from</param>
        /// <returns></returns>
        public ILoader GetObjectFromReader(DbDataReader reader)
        {
            // Builds a DailyLog from the reader's current row, relying on the columns being in the
            // order that SetPropertiesWithReader expects.
            DailyLog item = new DailyLog();
            item.SetPropertiesWithReader(reader);
            return item;
        }

        /// <summary>
        /// Two logs are equal when their DailyLogGUIDs match; two nulls are equal, and one null is
        /// not equal to anything.
        /// </summary>
        public bool IsEqual(object obj1, object obj2)
        {
            try
            {
                if (obj1 == null && obj2 == null) return true;
                if (obj1 == null) return false;
                if (obj2 == null) return false;

                DailyLog object1 = (DailyLog)obj1;
                DailyLog object2 = (DailyLog)obj2;

                return object1.DailyLogGUID.Equals(object2.DailyLogGUID);
            }
            catch
            {
                // An argument that is not a DailyLog fails the cast, and the exception is turned
                // into false here.
                return false;
            }
        }

        public string ToDisplay(object obj)
        {
            // Fields get their friendly label; any other object falls back to its ToString.
            if (obj is DailyLogField)
            {
                return ToDisplay((DailyLogField)obj);
            }

            return obj.ToString();
        }

        /// <summary>
        /// A Name field and its Guid field share one label, so GetOptionsDisplay can show the same
        /// label twice when both have values; enum members not listed here fall back to their enum
        /// name.
        /// </summary>
        public static string ToDisplay(DailyLogField field)
        {
            switch (field)
            {
                case DailyLogField.Keyword: return "Keyword";
                case DailyLogField.Number: return "Daily Log Number";
                case DailyLogField.TypeName:
                case DailyLogField.TypeGuid:
                    return "Type Name";
                case DailyLogField.SubTypeName:
                case DailyLogField.SubTypeGuid:
                    return "Sub Type Name";
                case DailyLogField.CreatedByName:
                case DailyLogField.CreatedByGuid:
                    return "Created By";
                case DailyLogField.PersonName:
                case DailyLogField.PersonGuid:
                    return "Person Involved";
                case DailyLogField.Continuous: return "Continuous";
                case DailyLogField.HighPriority: return "High Priority";
                case DailyLogField.IsExecutiveSummary: return "Is Executive Summary";
                case DailyLogField.ProcduralViolation: return "Procedure Violation";
                case DailyLogField.GeneralLocationName:
                case DailyLogField.GeneralLocationGuid:
                    return "General Location";
                case DailyLogField.SpecificLocationName:
                case DailyLogField.SpecificLocationGuid:
                    return "Specific Location";
                case DailyLogField.CameraName:
                case DailyLogField.CameraGuid:
                    return "Camera";
                case DailyLogField.MonitorName:
                case DailyLogField.MonitorGuid:
                    return "Monitor";
                case DailyLogField.ShiftName:
                case DailyLogField.ShiftGuid:
                    return "Shift";
                case DailyLogField.DailyLogStatus: return "Daily Log Status";
                case DailyLogField.ClearanceGroupGuid: return "Permissions";
                default:
                    return field.ToString();
            }
        }


        #endregion
    }
}
