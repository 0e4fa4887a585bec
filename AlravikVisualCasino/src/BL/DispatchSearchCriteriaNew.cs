/*
 * Builds the dispatch search: each DispatchField holds a list of chosen values with a parallel
 * list of display texts, filled through AddSearchValue. GetWhereClause turns each filled field
 * into its own SQL condition with numbered parameters, joins them with AND, and adds optional
 * conditions for auto refresh, a date window and recently completed dispatches; GetSQL supplies
 * the Dispatch select the clause is attached to. GetOptionsDisplay renders the same state as
 * readable text, and GetObjects supplies the pick-list choices for the id-based fields. The
 * criteria round-trip through JSON, with Factory excluded.
 */
using Renronia;
using Renronia.Data;
using GalnoBex.Controls;
using GalnoBex.Data;
using GalnoBex.Json;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using UserManagement;

namespace Alravik.VisualCasino.BL
{
    public class DispatchSearchCriteriaNew : ISearchCriteria, GalnoBex.Controls.IToDisplay
    {


        #region Variables

        /// <summary>
        /// Both dictionaries have the same keys, and the value and display text at the same index
        /// describe the same choice; AddSearchValue keeps them in step and GetFieldDisplay relies
        /// on that.
        /// </summary>
        private Dictionary<DispatchField, List<Object>> searchFields = new Dictionary<DispatchField, List<Object>>();
        private Dictionary<DispatchField, List<string>> searchDisplayFields = new Dictionary<DispatchField, List<string>>();

        /// <summary>
        /// Below zero this turns the recently-completed filter off; zero or more keeps every
        /// dispatch not completed plus completed ones whose CompletionDateTime falls within that
        /// many days before the database's current time.
        /// </summary>
        public int CurrentLastDays = -1;
        public int lastDays = 7;
        public int lastWeeks = 1;
        public int lastMonths = 1;

        /// <summary>
        /// The fields offered for searching, each paired with its label from ToDisplay; the object
        /// itself is the DispatchField value.
        /// </summary>
        public static List<ObjectHolder> GetFieldObjects()
        {
            return new List<ObjectHolder>()
            {
                GetObjectHolder(DispatchField.DispatchNumber),
                GetObjectHolder(DispatchField.Keyword),
                GetObjectHolder(DispatchField.TypeGuid),
                GetObjectHolder(DispatchField.CreatedByGuid),
                GetObjectHolder(DispatchField.PersonnelName),
                GetObjectHolder(DispatchField.Location),
                GetObjectHolder(DispatchField.GeneralLocationGuid),
                GetObjectHolder(DispatchField.SpecificLocationGuid),
                GetObjectHolder(DispatchField.ShiftGuid),
                GetObjectHolder(DispatchField.DispatchStatus),
            };
        }

        private static ObjectHolder GetObjectHolder(DispatchField field)
        {
            return new ObjectHolder(field, ToDisplay(field));
        }



        /// <summary>
        /// Opens a connection from the factory and hands it back through the factory in the finally
        /// block, even when loading throws.
        /// </summary>
        public static List<ObjectHolder> GetObjects(IDatabaseConnectionFactory factory, DispatchField field)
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
        /// Returns id and label pairs for a field's pick list. The Name and Guid variants of a
        /// field share one case, so both yield ids; a field with no case, such as Keyword or
        /// PersonnelGuid, yields an empty list. Every database list is limited to active rows.
        /// </summary>
        public static List<ObjectHolder> GetObjects(DbConnection connection, DbTransaction trans, DispatchField field)
        {
            List<ObjectHolder> list = new List<ObjectHolder>();
            switch (field)
            {
                case DispatchField.TypeName:
                case DispatchField.TypeGuid:
                    List<DispatchType> dispatchTypeList = LoadableExtensions.GetList<DispatchType>(connection, trans, DispatchType.GetSelectQuery() + @"
WHERE DispatchTypes.IsActive <> 0");
                    foreach (DispatchType dispatchType in dispatchTypeList)
                    {
                        list.Add(new ObjectHolder(dispatchType.DispatchTypeGuid, dispatchType.DispatchTypeName));
                    }
                    break;

                case DispatchField.PriorityName:
                case DispatchField.PriorityGuid:
                    List<DispatchPriority> dispatchPriorityList = LoadableExtensions.GetList<DispatchPriority>(
                        connection, trans, DispatchPriority.GetSelectQuery((int)IsActive.Yes, null) + @"
WHERE DispatchPrioritys.IsActive <> 0");
                    foreach (DispatchPriority dispatchPriority in dispatchPriorityList)
                    {
                        list.Add(new ObjectHolder(dispatchPriority.DispatchPriorityGuid, dispatchPriority.ToString()));
                    }
                    break;

                case DispatchField.CreatedByName:
                case DispatchField.CreatedByGuid:
                    List<User> userList = User.FetchUserList(connection, trans, true);
                    foreach (User user in userList)
                    {
                        // Label is the user name, a dash, then the full name.
                        list.Add(new ObjectHolder(user.UserGUID, user.Username + " - " + user.FullName));
                    }
                    break;

                case DispatchField.GeneralLocationName:
                case DispatchField.GeneralLocationGuid:
                    List<GeneralLocation> generalLocationList = DbObject.GetList<GeneralLocation>(connection, trans,
                        GeneralLocation.GetPropertiesSelectFrom() +
                        @"
WHERE GeneralLocations.IsActive <> 0");
                    foreach (GeneralLocation generalLocation in generalLocationList)
                    {
                        list.Add(new ObjectHolder(generalLocation.GeneralLocationGUID, generalLocation.GeneralLocationName));
                    }
                    break;

                case DispatchField.SpecificLocationName:
                case DispatchField.SpecificLocationGuid:
                    List<SpecificLocation> generalLocationList2 = DbObject.GetList<SpecificLocation>(connection, trans,
                        SpecificLocation.GetPropertiesSelectFrom() +
                        @"
WHERE SpecificLocations.IsActive <> 0");
                    foreach (SpecificLocation generalLocation in generalLocationList2)
                    {
                        // Label is the general location name, a dash, then the specific location
                        // name.
                        list.Add(new ObjectHolder(generalLocation.SpecificLocationGUID, generalLocation.GeneralLocationName + " - " + generalLocation.SpecificLocationName));
                    }
                    break;

                case DispatchField.ShiftGuid:
                    string whereClause = "";
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    whereClause = "WHERE Shifts.IsActive <> 0";
                    // The shift list is loaded with only the active-rows clause; the parameters
                    // dictionary stays empty because the clause has no placeholders.
                    List<Shift> shiftList = LoadableExtensions.GetList<Shift>(connection, null, whereClause, parameters);
                    foreach (Shift shift in shiftList)
                    {
                        list.Add(new ObjectHolder(shift.ShiftGuid, shift.ShiftName));
                    }
                    break;

                case DispatchField.DispatchStatus:
                    foreach (DispatchStatus val in Enum.GetValues(typeof(DispatchStatus)))
                    {
                        // The enum value itself is the id, labelled through
                        // DispatchEnums.ToDisplay; AddSearchValue turns it into its name string
                        // when added.
                        list.Add(new ObjectHolder(val, DispatchEnums.ToDisplay(val)));
                    }
                    break;
            }
            return list;
        }


        #endregion

        #region Load and Serialize

        public static DispatchSearchCriteriaNew FromJsonFile(string fileName)
        {
            return FromJsonText(File.ReadAllText(fileName, System.Text.Encoding.UTF8));
        }
        public static DispatchSearchCriteriaNew FromJsonText(string text)
        {
            DispatchSearchCriteriaNew retval = new DispatchSearchCriteriaNew();
            return Json.ToObject<DispatchSearchCriteriaNew>(text, true);
        }

        public string SerializeJson()
        {
            return Json.ToString(this, true);
        }

        #endregion

        #region Functions

        /// <summary>
        /// Uses List.Contains, so values are compared with Equals; strings and Guids match by
        /// value, which is what stops duplicates in AddSearchValue.
        /// </summary>
        private bool ContainsValue(DispatchField field, object value)
        {
            if (!searchFields.ContainsKey(field))
            {
                return false;
            }
            return searchFields[field].Contains(value);
        }


        public void ClearSearchFields()
        {
            searchFields.Clear();
            searchDisplayFields.Clear();
        }

        /// <summary>
        /// Returns the stored list itself, so a caller changing it changes the criteria; for a
        /// field with no values a new empty list is returned and not stored.
        /// </summary>
        public List<object> GetSearchValues(DispatchField field)
        {
            if (searchFields.ContainsKey(field))
            {
                return searchFields[field];
            }
            return new List<object>();
        }

        public List<string> GetSearchDisplayValues(DispatchField field)
        {
            if (searchDisplayFields.ContainsKey(field))
            {
                return searchDisplayFields[field];
            }
            return new List<string>();
        }


        /// <summary>
        /// Checks the value by the kind of field, may convert it, then appends it with its display
        /// text. An invalid value, or one already chosen for that field, is dropped without error.
        /// </summary>
        public void AddSearchValue(DispatchField field, object value, string displayValue)
        {
            bool isValid = false;
            bool clearFirst = false;
            switch (field)
            {

                case DispatchField.DispatchNumber:
                case DispatchField.Keyword:
                case DispatchField.TypeName:
                case DispatchField.CreatedByName:
                case DispatchField.PersonnelName:
                case DispatchField.Location:
                case DispatchField.GeneralLocationName:
                case DispatchField.SpecificLocationName:
                    // Text fields accept only a non-empty string; null or any other type is
                    // rejected.
                    if (value is string)
                    {
                        isValid = !string.IsNullOrEmpty((string) value);
                    }
                    break;

                case DispatchField.TypeGuid:
                case DispatchField.CreatedByGuid:
                case DispatchField.PersonnelGuid:
                case DispatchField.GeneralLocationGuid:
                case DispatchField.SpecificLocationGuid:
                case DispatchField.ShiftGuid:
                    // Id fields accept a Guid or anything whose ToString parses as one, and store
                    // the parsed Guid, so the string form and the Guid of one id count as a
                    // duplicate. A null value throws inside the try and is rejected.
                    if (value is Guid)
                    {
                        isValid = true;
                    }
                    else
                    {
                        try
                        {
                            value = new Guid(value.ToString());
                            isValid = true;
                        }
                        catch { }
                    }
                    break;

                case DispatchField.DispatchStatus:
                    // A DispatchStatus value is stored as its name string, the same text form
                    // GetWhereClause uses for the Completed status. A string is stored as given
                    // once Enum.Parse accepts it.
                    if (value is DispatchStatus)
                    {
                        value = value.ToString();
                        isValid = true;
                    }
                    else if (value is string)
                    {
                        try
                        {
                            Enum.Parse(typeof(DispatchStatus), (string)value);
                            isValid = true;
                        }
                        catch { }
                    }
                    break;
            }


            // The first value for a field creates both lists; later values are appended to both,
            // keeping their indexes aligned.
            if (isValid && ! ContainsValue(field, value))
            {
                if (searchFields.ContainsKey(field) && clearFirst)
                {
                    searchFields[field].Clear();
                    searchDisplayFields[field].Clear();
                    searchFields[field].Add(value);
                    searchDisplayFields[field].Add(displayValue);
                }
                else
                {
                    if (searchFields.ContainsKey(field))
                    {
                        searchFields[field].Add(value);
                        searchDisplayFields[field].Add(displayValue);
                    }
                    else
                    {
                        List<object> valueList = new List<object>();
                        valueList.Add(value);
                        List<string> displayList = new List<string>();
                        displayList.Add(displayValue);
                        searchFields.Add(field, valueList);
                        searchDisplayFields.Add(field, displayList);
                    }
                }
            }
        }

        private string GetFieldWhere(DispatchField field, out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();
            if (!searchFields.ContainsKey(field))
            {
                return "";
            }

            string parameterList = "";
            string comma = "";
            List<object> fieldValues = searchFields[field];
            for (int i = 0; i < fieldValues.Count; i++)
            {
                parameters.Add(field.ToString() + i.ToString(), fieldValues[i]);
                parameterList += comma + "@" + field.ToString() + i.ToString();
                comma = ", ";
            }


            string retval = "";
            string joinString = "";

            // Id fields and the status are matched with IN directly against a column, so these
            // tables and columns must be available in the select returned by GetSQL.
            switch (field)
            {
                case DispatchField.TypeGuid:
                    joinString = "DispatchTypes.DispatchTypeGuid";
                    break;
                case DispatchField.CreatedByGuid:
                    joinString = "Users.UserGUID";
                    break;
                

                case DispatchField.GeneralLocationGuid:
                    joinString = "Dispatches.GeneralLocationGuid";
                    break;
                case DispatchField.SpecificLocationGuid:
                    joinString = "Dispatches.SpecificLocationGuid";
                    break;
                case DispatchField.DispatchStatus:
                    joinString = "Dispatches.DispatchStatus";
                    break;

            }
            if (!string.IsNullOrEmpty(joinString))
            {
                retval = joinString + " IN (" + parameterList + ")";
                return retval;
            }

            if (field == DispatchField.ShiftGuid)
            {
                // A dispatch matches a shift when a TagDisplays row for that dispatch has a
                // MinDate and MaxDate for which dbo.fn_CompareTime returns a positive value
                // against one chosen shift's start and end times.
                retval = @"EXISTS 
                        (SELECT *
                        FROM Shifts
                        INNER JOIN TagDisplays
                        ON TagDisplays.RowGuid = Dispatches.DispatchGuid
                        WHERE Shifts.ShiftGuid IN ( " + parameterList + @")
                        AND dbo.fn_CompareTime(Shifts.StartTime, Shifts.EndTime, TagDisplays.MinDate, TagDisplays.MaxDate) > 0
                        )";

                return retval;
            }

            // A personnel id matches when the dispatch has staff whose employee is a selected person.
            if (field == DispatchField.PersonnelGuid)
            {
                retval = @"EXISTS 
(SELECT Top 1 * 
FROM DispatchPersonnels
INNER JOIN DispatchEmployees
ON DispatchEmployees.DispatchEmployeeGUID = DispatchPersonnels.DispatchEmployeeGUID
WHERE DispatchPersonnels.DispatchGuid = Dispatches.DispatchGuid AND DispatchEmployees.EmployeeGUID IN (" + parameterList + "))";

                return retval;
            }




            // Only the text fields reach this point: the IN parameters are discarded and rebuilt
            // as one LIKE per value joined by OR, with @LIKEFIELD as a placeholder replaced below
            // by the column expression. For Keyword values red and blue this gives @LIKEFIELD LIKE
            // @Keyword0 OR @LIKEFIELD LIKE @Keyword1 with %red% and %blue%.
            parameters.Clear();
            string containsAnyWord = "";
            comma = "";
            fieldValues = searchFields[field];
            for (int i = 0; i < fieldValues.Count; i++)
            {
                string containsValue = "%" + ((string)fieldValues[i]) + "%";
                // A dispatch number gets no surrounding % signs, so it is matched against the text
                // produced by Dispatch.FormatDispatchNumber rather than as a substring.
                if (field == DispatchField.DispatchNumber)
                {
                    containsValue = Dispatch.FormatDispatchNumber((string)fieldValues[i]);
                }
                parameters.Add(field.ToString() + i.ToString(), containsValue);
                containsAnyWord += comma + "@LIKEFIELD LIKE @" + field.ToString() + i.ToString();
                comma = " OR ";
            }

            switch (field)
            {
                case DispatchField.DispatchNumber:
                    // ISNULL turns a null column into an empty string so the LIKE still yields
                    // true or false.
                    retval = "(" + containsAnyWord.Replace("@LIKEFIELD", "ISNULL(Dispatches.DispatchNumber, '')") + ")";
                    break;

                case DispatchField.Keyword:
                    retval = @"EXISTS 
(SELECT Top 1 * 
FROM Tags 
WHERE Tags.LookupRowGUID = Dispatches.DispatchGUID AND (" + containsAnyWord.Replace("@LIKEFIELD", "Tags.Tag") + "))";
                    break;
                case DispatchField.TypeName:
                    retval = @"EXISTS 
(SELECT Top 1 * 
FROM DispatchTypes 
WHERE DispatchTypes.DispatchTypeGuid = Dispatches.DispatchTypeGuid AND (" + containsAnyWord.Replace("@LIKEFIELD", "DispatchTypes.DispatchTypeName") + "))";
                    break;

                    

                case DispatchField.CreatedByName:
                    // User name and full name are joined into one string, so a value found in
                    // either one matches, and so does one that runs across the point where they
                    // meet.
                    retval = "(" + containsAnyWord.Replace("@LIKEFIELD", "ISNULL(Users.UserName, '') + ISNULL(Users.FullName, '')") + ")";
                    break;

                case DispatchField.Location:
                    retval = "(" + containsAnyWord.Replace("@LIKEFIELD", "ISNULL(Dispatches.Location, '') + ISNULL(SpecificLocations.SpecificLocationName, '') + ISNULL(GeneralLocations.GeneralLocationName, '')") + ")";
                    break;

                case DispatchField.PersonnelName:
                    // Matches a dispatch when any of its personnel has the value in their name or
                    // in an alias; the LEFT JOIN keeps people without aliases searchable through
                    // their own name.
                    retval = @"EXISTS 
(SELECT Top 1 * 
FROM DispatchPersonnels
INNER JOIN DispatchEmployees
    INNER JOIN Persons 
        LEFT JOIN Aliases
        ON Aliases.PersonGUID = Persons.PersonGUID
    ON Persons.PersonGUID = DispatchEmployees.EmployeeGUID
ON DispatchEmployees.DispatchEmployeeGUID = DispatchPersonnels.DispatchEmployeeGUID
WHERE DispatchPersonnels.DispatchGuid = Dispatches.DispatchGuid AND (" + containsAnyWord.Replace("@LIKEFIELD", "ISNULL(Persons.FirstName, '') + ISNULL(Persons.LastName, '') + ISNULL(Persons.MiddleName, '') + ISNULL(Aliases.FirstName, '') + ISNULL(Aliases.LastName, '') + ISNULL(Aliases.MiddleName, '') ") + "))";
                    break;

                case DispatchField.GeneralLocationName:
                    retval = @"EXISTS 
(SELECT Top 1 * 
FROM GeneralLocations
WHERE GeneralLocations.GeneralLocationGuid = Dispatches.GeneralLocationGuid AND (" + containsAnyWord.Replace("@LIKEFIELD", "GeneralLocations.GeneralLocationName") + "))";
                    break;

                case DispatchField.SpecificLocationName:
                    retval = @"EXISTS 
(SELECT Top 1 * 
FROM SpecificLocations
WHERE SpecificLocations.SpecificLocationGuid = Dispatches.SpecificLocationGUID AND (" + containsAnyWord.Replace("@LIKEFIELD", "SpecificLocations.SpecificLocationName") + "))";
                    break;
            }

            return retval;
        }

        /// <summary>
        /// Lists the display texts in the order they were added after the field's label, for
        /// example Keyword: red, blue; a field with no values gives an empty string.
        /// </summary>
        private string GetFieldDisplay(DispatchField field)
        {
            if (!searchFields.ContainsKey(field))
            {
                return "";
            }
            string retval = "";

            string comma = "";
            List<string> fieldValues = searchDisplayFields[field];
            for (int i = 0; i < fieldValues.Count; i++)
            {
                retval += comma + fieldValues[i];
                comma = ", ";
            }
            return ToDisplay(field) + ": " + retval;
        }


        /// <summary>
        /// Returns the fallback when no lower bound is set; GetStartDateHigh below works the same
        /// way for the upper bound.
        /// </summary>
        public DateTime GetStartDateLow(DateTime ifNullValue)
        {
            if (!StartDateLow.HasValue)
            {
                return ifNullValue;
            }
            return this.StartDateLow.Value;
        }

        public DateTime GetStartDateHigh(DateTime ifNullValue)
        {
            if (!StartDateHigh.HasValue)
            {
                return ifNullValue;
            }
            return StartDateHigh.Value;
        }

        #endregion


        #region Properties

        /// <summary>
        /// Shown in GetOptionsDisplay only; the where clause filters status through
        /// DispatchField.DispatchStatus values.
        /// </summary>
        public DispatchStatus? DispatchStatus { get; set; }

        public string Title { get { return title; } set { title = value; } }

        public bool ForAutoRefresh { get; set; }

        public Guid SearchGuid { get; set; }

        /// <summary>
        /// Excluded from JSON so a connection factory is never written into saved criteria; a
        /// restored object needs it set again.
        /// </summary>
        [JsonIgnore]
        public IDatabaseConnectionFactory Factory { get; set; }

        public ColumnSorter ColumnSorter => null;
        string title = "Dispatches";

        private DateTime LastSearchDate = DateTime.Now;
        #endregion

        #region ISearchCriteria Members

        public string GetSQL()
        {
            return Dispatch.GetPropertiesSelectFrom();
        }

        /// <summary>
        /// The date window is applied only when both bounds are set and neither is
        /// DateTime.MinValue, as HasDate checks.
        /// </summary>
        public DateTime? StartDateLow;
        public DateTime? StartDateHigh;

        public GalnoBex.Data.DateSelections dateSelection;

        private bool HasDate()
        {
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
        /// Adds conditions in a fixed order: auto refresh, then each chosen field, then the date
        /// window, then the recently-completed filter, all joined with AND. For auto refresh the
        /// value used is the time of the previous call, or of construction for the first one, and
        /// it is reset just after, so each refresh returns dispatches created since the last
        /// search.
        /// </summary>
        public string GetWhereClause(out Dictionary<string, object> parameters)
        {
            string retval = "";
            parameters = new Dictionary<string, object>();

            string oper = "";
            string joiner = " \r\nAND ";

            if (ForAutoRefresh)
            {
                retval += oper + "Dispatches.CreationDate >= @LastSearchDate";
                oper = joiner;
                parameters.Add("LastSearchDate", LastSearchDate);
            }

            LastSearchDate = DateTime.Now;

            // Walks a copy of the keys, so field conditions appear in the dictionary's enumeration
            // order.
            List<DispatchField> Dispatchs = new List<DispatchField>(searchFields.Keys);
            foreach (DispatchField Dispatch in Dispatchs)
            {
                Dictionary<string, object> subParameters;
                string whereClause = GetFieldWhere(Dispatch, out subParameters);
                retval += oper + whereClause;
                oper = joiner;
                foreach (KeyValuePair<string, object> pair in subParameters)
                {
                    parameters.Add(pair.Key, pair.Value);
                }
            }

            if (HasDate())
            {
                // BETWEEN includes both ends; a dispatch matches when any one of its sixteen
                // timestamps falls inside the window.
                retval += oper + 
                    @"(Dispatches.DispatchDateTime BETWEEN @StartLow AND @StartHigh
OR Dispatches.ArrivalDateTime BETWEEN @StartLow AND @StartHigh
OR Dispatches.CompletionDateTime BETWEEN @StartLow AND @StartHigh
OR Dispatches.CallDateTime BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherArrivalDateTime BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherArrivalDateTime2 BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherArrivalDateTime3 BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherArrivalDateTime4 BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherDepartDateTime BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherDepartDateTime2 BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherDepartDateTime3 BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherDepartDateTime4 BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherDispatchDateTime BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherDispatchDateTime2 BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherDispatchDateTime3 BETWEEN @StartLow AND @StartHigh
OR Dispatches.OtherDispatchDateTime4 BETWEEN @StartLow AND @StartHigh
)";
                oper = joiner;
                parameters.Add("StartLow", StartDateLow.Value);
                parameters.Add("StartHigh", StartDateHigh.Value);
            }

            if (CurrentLastDays >= 0)
            {
                // Subtracting a number from GetDate() counts days, so with CurrentLastDays of 3 a
                // completed dispatch stays in the results for 72 hours after its
                // CompletionDateTime; the status is compared by its name text.
                retval += oper + @" ((Dispatches.DispatchStatus <> @CurrentCompleted)
    OR (Dispatches.DispatchStatus = @CurrentCompleted
    AND Dispatches.CompletionDateTime > GetDate() - @CurrentLastDays
))
";
                oper = joiner;
                parameters.Add("CurrentCompleted", BL.DispatchStatus.Completed.ToString());
                parameters.Add("CurrentLastDays", CurrentLastDays);
            }
            // With no conditions at all an empty string is returned rather than a bare WHERE.
            if (!string.IsNullOrEmpty(retval))
            {
                retval = "WHERE " + retval;
            }
            return retval;
        }

        /// <summary>
        /// Joins the parts with " ~ " through Toolkit.AddToken, for example Status: x ~ Date
        /// Between: a and b ~ Keyword: red; fields appear in enum order, not in the order they were
        /// added.
        /// </summary>
        public string GetOptionsDisplay()
        {
            string retval = "";
            if (DispatchStatus.HasValue)
            {
                retval = Toolkit.AddToken(retval, "Status: " + DispatchEnums.ToDisplay(DispatchStatus.Value), " ~ ");
            }
            if (HasDate())
            {
                if (this.StartDateHigh.Value == DateTime.MinValue || this.StartDateLow.Value == DateTime.MinValue)
                {
                }
                else
                {
                    retval = Toolkit.AddToken(retval, "Date Between: " + VisualCasinoToolkit.DateFormatterDisplay(this.StartDateLow.Value) + " and " + VisualCasinoToolkit.DateFormatterDisplay(this.StartDateHigh.Value), " ~ ");
                }
            }

            foreach (DispatchField field in Enum.GetValues(typeof(DispatchField)))
            {
                string fieldDisplay = GetFieldDisplay(field);
                if (!string.IsNullOrEmpty(fieldDisplay))
                {
                    retval = Toolkit.AddToken(retval, fieldDisplay, " ~ ");
                }
            }
            return retval;
        }


        public ILoader GetObjectFromReader(DbDataReader reader)
        {
            Dispatch retval = new Dispatch();
            retval.SetPropertiesWithReader(reader);
            return retval;
        }

        /// <summary>
        /// Two nulls count as equal and a single null as unequal; otherwise dispatches are compared
        /// by DispatchGuid, and a failed cast from a non-Dispatch object returns false through the
        /// catch.
        /// </summary>
        public bool IsEqual(object obj1, object obj2)
        {
            try
            {
                if (obj1 == null && obj2 == null)
                {
                    return true;
                }
                if (obj1 == null)
                {
                    return false;
                }
                if (obj2 == null)
                {
                    return false;
                }

                Dispatch driver1 = (Dispatch)obj1;
                Dispatch driver2 = (Dispatch)obj2;

               

                return driver1.DispatchGuid.Equals(driver2.DispatchGuid);
            }
            catch
            {
                return false;
            }
        }


        #endregion





        /// <summary>
        /// Labels a DispatchField through the static overload and shows any other object by its
        /// ToString.
        /// </summary>
        public string ToDisplay(object obj)
        {
            if (obj is DispatchField)
            {
                return ToDisplay((DispatchField)obj);
            }
            return obj.ToString();
        }

        /// <summary>
        /// The Name and Guid variants of a field share one label; a field not listed falls back to
        /// its enum name.
        /// </summary>
        public static string ToDisplay(DispatchField field)
        {
            switch (field)
            {
                case DispatchField.DispatchNumber:
                    return "Dispatch Number";
                case DispatchField.Keyword:
                    return "Keyword";
                case DispatchField.TypeGuid:
                case DispatchField.TypeName:
                    return "Type Name";
                case DispatchField.PriorityGuid:
                case DispatchField.PriorityName:
                    return "Priority";
                case DispatchField.CreatedByGuid:
                case DispatchField.CreatedByName:
                    return "Created By";
                case DispatchField.PersonnelGuid:
                case DispatchField.PersonnelName:
                    return "Dispatch Personnel";
                case DispatchField.Location:
                    return "Location";
                case DispatchField.GeneralLocationGuid:
                case DispatchField.GeneralLocationName:
                    return "General Location";
                case DispatchField.SpecificLocationGuid:
                case DispatchField.SpecificLocationName:
                    return "Specific Location";
                case DispatchField.ShiftGuid:
                    return "Shift";
                case DispatchField.DispatchStatus:
                    return "Daily Log Status";
            }
            return field.ToString();
        }
    }
}
