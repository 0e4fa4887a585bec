/*
 * Holds the filters for an incident search and turns them into a parameterized SQL WHERE clause
 * and a readable summary. Callers fill it through AddSearchValue. That method checks and
 * normalizes each raw value by field kind, then stores it with its display text in two parallel
 * dictionaries keyed by IncidentField. GetWhereClause walks those fields and asks GetFieldWhere
 * for each one's condition and parameters. It joins them with AND, together with the optional
 * auto-refresh and date conditions, and then ANDs the result with a clearance condition for the
 * user. GetObjects and GetFieldObjects supply the value lists a picker can offer per field, and
 * the criteria can be written to and read from JSON text.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using Renronia.Data;
using UserManagement;
using GalnoBex.Data;
using GalnoBex.Json;
using Newtonsoft.Json;
using System.Linq;
using GalnoBex.Controls;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Serves as the search, clearance and display source for incident lists: it supplies the
    /// select text, the WHERE clause with parameters, row-to-object mapping, equality by incident
    /// GUID and display labels for fields.
    /// </summary>
    public class IncidentSearchCriteriaNew : ISearchCriteriaClearance, ISearchCriteria, IToDisplay
    {
        /// <summary>
        /// Lists the fields offered as search choices, each paired with its label from ToDisplay.
        /// Type, subtype, creator and locations are offered only as their Guid variants, so the
        /// Name variants and PersonGuid are not listed here even though AddSearchValue and
        /// GetFieldWhere accept them.
        /// </summary>
        public static List<ObjectHolder> GetFieldObjects()
        {
             
                return  new List<ObjectHolder> {    GetObjectHolder(IncidentField.Keyword),
                                                    GetObjectHolder(IncidentField.TypeGuid),
                                                    GetObjectHolder(IncidentField.SubTypeGuid),
                                                    GetObjectHolder(IncidentField.CreatedByGuid),
                                                    GetObjectHolder(IncidentField.PersonName),
                                                    GetObjectHolder(IncidentField.HasVideo),
                                                    GetObjectHolder(IncidentField.PoliceInvolved),
                                                    GetObjectHolder(IncidentField.IsExecutiveSummary),
                                                    GetObjectHolder(IncidentField.PoliceInfo),
                                                    GetObjectHolder(IncidentField.GamingCommissionNotified),
                                                    GetObjectHolder(IncidentField.GamingCommissionInfo),
                                                    GetObjectHolder(IncidentField.ProcduralViolation),
                                                    GetObjectHolder(IncidentField.Proactive),
                                                    GetObjectHolder(IncidentField.GeneralLocationGuid),
                                                    GetObjectHolder(IncidentField.SpecificLocationGuid),
                                                    GetObjectHolder(IncidentField.IncidentStatus),
                                                    GetObjectHolder(IncidentField.IncidentStage),
                                                    GetObjectHolder(IncidentField.ClearanceGroupGuid)
                                    };
        }

        private static ObjectHolder GetObjectHolder(IncidentField field)
        {
            // The holder's value is the enum member itself and its text the label, e.g.
            // IncidentField.Proactive shown as "Proactive / Reactive".
            return new ObjectHolder(field, ToDisplay(field));
        }


        /// <summary>
        /// Opens a connection from the factory and builds the list with no transaction. It hands
        /// the connection back to the factory in the finally block, so the connection is released
        /// even when a query throws.
        /// </summary>
        public static List<ObjectHolder> GetObjects(IDatabaseConnectionFactory factory, IncidentField field)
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
        /// Builds the selectable values for one field as value/text pairs, where the value is what
        /// AddSearchValue later stores for that field. Name and Guid variants share a case and both
        /// yield Guid values. Free-text fields such as Keyword, PersonName, PoliceInfo and
        /// GamingCommissionInfo match no case and get an empty list.
        /// </summary>
        public static List<ObjectHolder> GetObjects(DbConnection connection, DbTransaction trans, IncidentField field)
        {
            List<ObjectHolder> items = new List<ObjectHolder>();

            switch(field)
            {
                case IncidentField.TypeName:
                case IncidentField.TypeGuid:
                    // Only active rows are listed: the IsActive test is appended on its own line
                    // after the select/from text built by IncidentType.
                    foreach(IncidentType type in DbObject.GetList<IncidentType>(connection, trans, 
                            IncidentType.GetPropertiesSelectFrom() +
                                "\r\nWHERE IncidentTypes.IsActive <> 0"))
                    {
                        items.Add(new ObjectHolder(type.IncidentTypeGUID, type.IncidentTypeName));
                    }
                    break;
                case IncidentField.SubTypeName:
                case IncidentField.SubTypeGuid:
                    foreach (IncidentSubType type in DbObject.GetList<IncidentSubType>(connection, trans,
                            IncidentSubType.GetPropertiesSelectFrom() +
                                "\r\nWHERE IncidentSubTypes.IsActive <> 0"))
                    {
                        // Each subtype is shown after its parent type name, as "type - subtype",
                        // so subtypes with the same name under different types can be told apart.
                        items.Add(new ObjectHolder(type.IncidentSubTypeGUID, type.IncidentTypeName + " - " + type.IncidentSubTypeName));
                    }
                    break;
                case IncidentField.CreatedByName:
                case IncidentField.CreatedByGuid:
                    foreach (User user in User.FetchUserList(connection, trans, true))
                    {
                        // Users are shown as "username - full name" with the user GUID as the
                        // stored value.
                        items.Add(new ObjectHolder(user.UserGUID, user.Username + " - " + user.FullName));
                    }
                    break;
                case IncidentField.HasVideo:
                    // Has Video offers only true, which matches AddSearchValue: a false value is
                    // never stored for this field.
                    items.Add(new ObjectHolder(true, true.ToString()));
                    break;
                case IncidentField.PoliceInvolved:
                case IncidentField.IsExecutiveSummary:
                case IncidentField.GamingCommissionNotified:
                case IncidentField.ProcduralViolation:
                    // These flags offer both values, shown with the bool's own ToString text,
                    // "True" and "False".
                    items.Add(new ObjectHolder(true, true.ToString()));
                    items.Add(new ObjectHolder(false, false.ToString()));
                    break;
                case IncidentField.Proactive:
                    // Proactive shows true as "Proactive" and false as "Reactive"; AddSearchValue
                    // also accepts these two words back as strings and turns them into the same
                    // bools.
                    items.Add(new ObjectHolder(true, "Proactive"));
                    items.Add(new ObjectHolder(false, "Reactive"));
                    break;
                case IncidentField.GeneralLocationName:
                case IncidentField.GeneralLocationGuid:
                    foreach (GeneralLocation type in DbObject.GetList<GeneralLocation>(connection, trans, GeneralLocation.GetPropertiesSelectFrom() + "\r\nWHERE GeneralLocations.IsActive <> 0"))
                    {
                        items.Add(new ObjectHolder(type.GeneralLocationGUID, type.GeneralLocationName));
                    }
                    break;
                case IncidentField.SpecificLocationName:
                case IncidentField.SpecificLocationGuid:
                    foreach (SpecificLocation type in DbObject.GetList<SpecificLocation>(connection, trans, SpecificLocation.GetPropertiesSelectFrom() + "\r\nWHERE SpecificLocations.IsActive <> 0"))
                    {
                        // Specific locations are shown after their general location, as "general -
                        // specific".
                        items.Add(new ObjectHolder(type.SpecificLocationGUID, type.GeneralLocationName + " - " + type.SpecificLocationName));
                    }
                    break;
                case IncidentField.IncidentStatus:
                    // One entry is added for each member of the enum, with the display text taken
                    // from IncidentEnums.
                    foreach (IncidentStatus type in Enum.GetValues(typeof(IncidentStatus)))
                    {
                        items.Add(new ObjectHolder(type, IncidentEnums.IncidentStatusToName(type)));
                    }
                    break;
                case IncidentField.IncidentStage:
                    foreach (IncidentStage type in Enum.GetValues(typeof(IncidentStage)))
                    {
                        items.Add(new ObjectHolder(type, IncidentEnums.IncidentStageToName(type)));
                    }
                    break;
                case IncidentField.ClearanceGroupGuid:
                    ClearanceGroupSearchCriteria search = new ClearanceGroupSearchCriteria();
                    // Only active clearance groups are listed, using the SQL built by
                    // ClearanceGroupSearchCriteria.
                    search.ActiveOnly = true;
                    List<object> groups = DbObject.GetList<ClearanceGroup>(connection, null, search.GetFullSql());

                    // Guid.Empty is listed first as the public choice. GetFieldWhere looks for it
                    // in the stored values and then also accepts incidents whose IsPublicClearance
                    // flag is set, instead of relying only on a clearance group row.
                    items.Add(new ObjectHolder(Guid.Empty, "Public (All Users)"));
                    foreach (ClearanceGroup group in groups)
                    {
                        items.Add(new ObjectHolder(group.ClearanceGroupGUID, group.ClearanceGroupName));
                    }
                    break;
            }

            return items;
        }


        public static IncidentSearchCriteriaNew FromJsonFile(string fileName)
        {
            // Reads the whole file as UTF-8 text and parses it with FromJsonText.
            return FromJsonText(System.IO.File.ReadAllText(fileName, System.Text.Encoding.UTF8));
        }
        public static IncidentSearchCriteriaNew FromJsonText(string text)
        {
            // Creates a new criteria object from JSON text through the GalnoBex Json helper.
            return Json.ToObject<IncidentSearchCriteriaNew>(text, true);
        }
        public string SerializeJson()
        {
            // Serializes this object with the same helper that FromJsonText uses to read it back.
            return Json.ToString(this, true);
        }

        /// <summary>
        /// Membership uses List.Contains, which compares with Equals. Two boxed Guids or bools with
        /// the same value therefore count as a duplicate.
        /// </summary>
        private bool ContainsValue(IncidentField field, object value)
        {
            if (!searchFields.ContainsKey(field))
            {
                return false;
            }

            return searchFields[field].Contains(value);
        }

        public void ClearSearchFields()
        {
            // Both dictionaries are cleared together so their keys stay in step.
            searchFields.Clear();
            searchDisplayFields.Clear();
        }


        /// <summary>
        /// Returns the stored list itself when the field has values, so changes made to it change
        /// the criteria. A field with no values gets a fresh empty list that is not stored.
        /// </summary>
        public List<object> GetSearchValues(IncidentField field)
        {
            if (searchFields.ContainsKey(field))
            {
                return searchFields[field];
            }

            return new List<object>();
        }
        /// <summary>
        /// Works like GetSearchValues for the display texts. Index i of this list belongs to index
        /// i of the value list.
        /// </summary>
        public List<string> GetSearchDisplayValues(IncidentField field)
        {
            if (searchDisplayFields.ContainsKey(field))
            {
                return searchDisplayFields[field];
            }

            return new List<string>();
        }

        /// <summary>
        /// Checks and normalizes value by field kind, then stores it with displayValue. Invalid
        /// values set no flag and are dropped without an error. The add flag decides whether
        /// anything is stored, and clear turns the field into a single-valued one, where a new
        /// value replaces the old.
        /// </summary>
        public void AddSearchValue(IncidentField field, object value, string displayValue)
        {
            bool add = false;
            bool clear = false;
            switch (field)
            {
                case IncidentField.Keyword:
                case IncidentField.TypeName:
                case IncidentField.SubTypeName:
                case IncidentField.CreatedByName:
                case IncidentField.PersonName:
                case IncidentField.PoliceInfo:
                case IncidentField.GamingCommissionInfo:
                case IncidentField.GeneralLocationName:
                case IncidentField.SpecificLocationName:
                    // Text fields accept only non-empty strings; any other type, or an empty
                    // string, is ignored.
                    if (value is string)
                    {
                        add = !string.IsNullOrEmpty((string)value);
                    }
                    break;
                case IncidentField.TypeGuid:
                case IncidentField.SubTypeGuid:
                case IncidentField.CreatedByGuid:
                case IncidentField.PersonGuid:
                case IncidentField.GeneralLocationGuid:
                case IncidentField.SpecificLocationGuid:
                case IncidentField.ClearanceGroupGuid:
                    // Guid fields accept a Guid, or anything whose ToString text parses as a Guid.
                    // The parsed Guid replaces the raw value so that later duplicate checks and
                    // SQL parameters see a Guid. Text that does not parse throws inside the try
                    // and is dropped.
                    if (value is Guid)
                    {
                        add = true;
                    }
                    else
                    {
                        try
                        {
                            Guid guid = new Guid(value.ToString());
                            value = guid;
                            add = true;
                        }
                        catch { }
                    }
                    break;
                case IncidentField.HasVideo:
                    // Has Video stores only true. A false value, or a string that parses to false
                    // or fails to parse, leaves add false, so nothing is stored and an existing
                    // true entry stays in place.
                    if (value is bool)
                    {
                        add = (bool)value;
                        clear = true;
                    }
                    else if (value is string)
                    {
                        try
                        {
                            value = bool.Parse((string)value);
                            add = (bool)value;
                            clear = true;
                        }
                        catch { }
                    }
                    break;
                case IncidentField.PoliceInvolved:
                case IncidentField.IsExecutiveSummary:
                case IncidentField.GamingCommissionNotified:
                case IncidentField.ProcduralViolation:
                    // These flags store either value and use clear to hold a single one. For
                    // example, a field holding [true] that is given "False" parses it to false,
                    // both lists are emptied, and the field ends as [false] with the new display
                    // text.
                    if (value is bool)
                    {
                        add = true;
                        clear = true;
                    }
                    else if (value is string)
                    {
                        try
                        {
                            value = bool.Parse((string)value);
                            add = true;
                            clear = true;
                        }
                        catch { }
                    }
                    break;
                case IncidentField.Proactive:
                    // Proactive accepts a bool, the text "true" or "false" through bool.Parse, or,
                    // when parsing fails, the words "Proactive" and "Reactive".
                    if (value is bool)
                    {
                        add = true;
                        clear = true;
                    }
                    else if (value is string)
                    {
                        try
                        {
                            value = bool.Parse((string)value);
                            add = true;
                            clear = true;
                        }
                        catch
                        {
                            // value is still the original string here, because bool.Parse threw
                            // before the assignment took place.
                            if (value.Equals("Proactive"))
                            {
                                add = true;
                                value = true;
                                clear = true;
                            }
                            else if (value.Equals("Reactive"))
                            {
                                add = true;
                                value = false;
                                clear = true;
                            }
                        }
                    }
                    break;
                case IncidentField.IncidentStatus:
                    // An enum value is stored as its name string, e.g. an IncidentStatus member
                    // becomes its ToString name. A string input is kept unchanged once Enum.Parse
                    // accepts it; the parsed result only serves to validate it.
                    if (value is IncidentStatus)
                    {
                        value = value.ToString();
                        add = true;
                    }
                    else if (value is string)
                    {
                        try
                        {
                            IncidentStatus status = (IncidentStatus)Enum.Parse(typeof(IncidentStatus), (string)value);
                            add = true;
                        }
                        catch { }
                    }
                    break;
                case IncidentField.IncidentStage:
                    // Works like IncidentStatus: an enum value is stored as its name, and a string
                    // is kept as given once Enum.Parse accepts it.
                    if (value is IncidentStage)
                    {
                        value = value.ToString();
                        add = true;
                    }
                    else if (value is string)
                    {
                        try
                        {
                            IncidentStage stage = (IncidentStage)Enum.Parse(typeof(IncidentStage), (string)value);
                            add = true;
                        }
                        catch { }
                    }
                    break;
            }

            // The duplicate check runs before any clearing, so adding the value a single-valued
            // field already holds changes nothing, not even its display text.
            if (add && !ContainsValue(field, value))
            {
                // Empties and refills the existing lists instead of replacing them, so lists
                // already returned by GetSearchValues or GetSearchDisplayValues see the new value.
                if (searchFields.ContainsKey(field) & clear)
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
                    // The first value for a field creates both lists and adds both keys at once,
                    // so the two dictionaries keep the same keys.
                    List<object> values = new List<object>();
                    values.Add(value);
                    List<string> displayVales = new List<string>();
                    displayVales.Add(displayValue);

                    searchFields.Add(field, values);
                    searchDisplayFields.Add(field, displayVales);
                }
            }
        }

        /// <summary>
        /// Builds the SQL condition and parameters for one field, in one of three shapes. Guid,
        /// flag and enum fields get an IN list on a column. Video, clearance groups and persons get
        /// an EXISTS subquery. Text fields get LIKE patterns. A field with no stored values gives
        /// "" and no parameters.
        /// </summary>
        private string GetFieldWhere(IncidentField field, out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();
            if (!searchFields.ContainsKey(field))
            {
                return "";
            }

            string fieldValues = "";
            string comma = "";
            List<object> values = searchFields[field];
            // Parameter names are the field name plus the value index. For example, TypeGuid with
            // two values yields @TypeGuid0 and @TypeGuid1, and fieldValues becomes "@TypeGuid0,
            // @TypeGuid1". Because each name starts with the field name, GetWhereClause can merge
            // the parameters of all fields without name clashes.
            for (int i = 0; i < values.Count; i++)
            {
                // Has Video gets no parameters, because its EXISTS test does not use the stored
                // true.
                if (field != IncidentField.HasVideo)
                {
                    parameters.Add(field.ToString() + i.ToString(), values[i]);
                    fieldValues = fieldValues + comma + "@" + field.ToString() + i.ToString();
                    comma = ", ";
                }
            }

            string where = "";

            string fieldString = "";
            switch(field)
            {
                case IncidentField.TypeGuid:
                    fieldString = "IncidentTypes.IncidentTypeGuid";
                    break;
                case IncidentField.SubTypeGuid:
                    fieldString = "IncidentSubTypes.IncidentSubTypeGuid";
                    break;
                case IncidentField.CreatedByGuid:
                    fieldString = "Users.UserGUID";
                    break;
                case IncidentField.PoliceInvolved:
                    // ISNULL treats a null flag as 0, so searching for false also matches
                    // incidents where the flag was never set.
                    fieldString = "ISNULL(Incidents.IsPoliceInvolved, 0)";
                    break;
                case IncidentField.IsExecutiveSummary:
                    fieldString = "ISNULL(Incidents.IsExecutiveSummary, 0)";
                    break;
                case IncidentField.GamingCommissionNotified:
                    fieldString = "ISNULL(Incidents.IsGamingCommissionNotified, 0)";
                    break;
                case IncidentField.ProcduralViolation:
                    fieldString = "ISNULL(Incidents.IsProcedureViolation, 0)";
                    break;
                case IncidentField.Proactive:
                    fieldString = "ISNULL(Incidents.IsProactive, 0)";
                    break;
                case IncidentField.GeneralLocationGuid:
                    fieldString = "Incidents.GeneralLocationGuid";
                    break;
                case IncidentField.SpecificLocationGuid:
                    fieldString = "Incidents.SpecificLocationGuid";
                    break;
                case IncidentField.IncidentStatus:
                    fieldString = "Incidents.IncidentStatus";
                    break;
                case IncidentField.IncidentStage:
                    fieldString = "Incidents.IncidentStage";
                    break;
                default:
                    break;
            }

            // Every field mapped to a column returns here, e.g. "Incidents.IncidentStage IN
            // (@IncidentStage0)".
            if (!string.IsNullOrEmpty(fieldString))
            {
                where =  fieldString + " IN (" + fieldValues + ")";
                return where;
            }

            switch (field)
            {
                // Has Video only asks whether at least one video row exists for the incident.
                case IncidentField.HasVideo:
                    where = "EXISTS \r\n" +
                            "                            (SELECT *\r\n" +
                            "                            FROM IncidentVideos\r\n" +
                            "                            WHERE IncidentVideos.IncidentGUID = Incidents.IncidentGUID)";
                    return where;
                case IncidentField.ClearanceGroupGuid:
                    where = "EXISTS \r\n" +
                            "                            (SELECT *\r\n" +
                            "                            FROM IncidentClearanceGroups\r\n" +
                            "                            WHERE IncidentClearanceGroups.ClearanceGroupGuid IN (" + fieldValues + ")\r\n" +
                            "                            AND Incidents.IncidentGuid = IncidentClearanceGroups.IncidentGuid\r\n" +
                            "                            )";
                    
                    // When Guid.Empty, the "Public (All Users)" choice, is among the values, the
                    // group test is ORed with the public flag so public incidents also match. Its
                    // parameter stays in the IN list as well.
                    if(values.Contains(Guid.Empty))
                    {
                        where = "(" + where + " OR Incidents.IsPublicClearance <> 0 )";
                    }

                    return where;
                // A person GUID matches through the link table between incidents and persons.
                case IncidentField.PersonGuid:
                    where = "EXISTS \r\n" +
                            "                            (SELECT *\r\n" +
                            "                            FROM IncidentPersons\r\n" +
                            "                            WHERE IncidentPersons.PersonGUID IN (" + fieldValues + ")\r\n" +
                            "                            AND IncidentPersons.IncidentGUID = Incidents.IncidentGUID)";
                    return where;
            }

            // The remaining fields are text fields. The IN-list parameters are discarded and
            // rebuilt as LIKE patterns under the same names. The cast to string holds because
            // AddSearchValue stores only strings for these fields.
            parameters.Clear();
            string fields = "";
            comma = "";
            values = searchFields[field];
            for (int i = 0; i < values.Count; i++)
            {
                // Spaces and commas become wildcards, and the whole value is wrapped in %. For
                // example, "john smith,jr" becomes "%john%smith%jr%", which matches those words in
                // that order with anything between them.
                string val = "%" + ((string)values[i]).Replace(" ", "%").Replace(",", "%") + "%";
                parameters.Add(field.ToString() + i.ToString(), val);
                // @LIKEFIELD is a placeholder that each case below replaces with its own column
                // expression. The terms are joined with OR, so a match on any one value is enough.
                fields = fields + comma + "@LIKEFIELD LIKE @" + field.ToString() + i.ToString();
                comma = " OR ";
            }

            switch (field)
            {
                 
                case IncidentField.PoliceInfo:
                    where = fields.Replace("@LIKEFIELD", "Incidents.PoliceInfo");
                    break;
                case IncidentField.GamingCommissionInfo:
                    where = fields.Replace("@LIKEFIELD", "Incidents.GamingCommissionInfo");
                    break;
                // Keyword builds its own condition for each parameter and does not use fields.
                // Each keyword is tested against the incident number, persons and aliases,
                // descriptions, commission and police text, and linked notes, attachments, videos,
                // investigations and cameras. The groups for several keywords are joined with OR.
                case IncidentField.Keyword:
                    comma = "";
                    where = "";
                    foreach (string key in parameters.Keys)
                    {
                        string paramName = "@" + key;
                        string incidentKeywordWhere = "";
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, "Incidents.IncidentNumber LIKE " + paramName, " OR\n");
                        // Name parts are joined without separators. For example, "%john%smith%"
                        // matches FirstName "John", MiddleName "A" and LastName "Smith" as
                        // "JohnASmith". The ~tablename~ placeholder lets the same text be used for
                        // both Persons and Aliases.
                        string personKeywordWhere = "(ISNULL(~tablename~.FirstName, '') + ISNULL(~tablename~.MiddleName, '') +  ISNULL(~tablename~.LastName, '') LIKE " + paramName + ") ";
                        string incidentPersonKeywordWhere = "EXISTS \r\n" +
                            "                                (SELECT *\r\n" +
                            "                                FROM IncidentPersons\r\n" +
                            "                                  INNER JOIN Persons\r\n" +
                            "                                        LEFT JOIN Aliases\r\n" +
                            "                                        ON Aliases.PersonGuid = Persons.PersonGUID\r\n" +
                            "                                  ON Persons.PersonGUID = IncidentPersons.PersonGUID\r\n" +
                            "                                WHERE IncidentPersons.IncidentGUID = Incidents.IncidentGUID\r\n" +
                            "                                AND (   Persons.EmployeeNumber LIKE " + paramName + " OR\r\n" +
                            "                                        Persons.AccountNumber LIKE " + paramName + " OR\r\n" +
                            "                                        " + personKeywordWhere.Replace("~tablename~", "Persons") + " OR\r\n" +
                            "                                        " + personKeywordWhere.Replace("~tablename~", "Aliases") + "))";
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, incidentPersonKeywordWhere, " OR ");
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, "Incidents.Description LIKE " + paramName, " OR ");
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, "Incidents.BriefDescription LIKE " + paramName, " OR ");
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, "Incidents.GamingCommissionReference LIKE " + paramName, " OR ");
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, "Incidents.GamingCommissionInfo LIKE " + paramName, " OR ");
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, "Incidents.PoliceInfo LIKE " + paramName, " OR ");
                                                
                        // Notes, attachments and investigations must also pass
                        // ClearanceGroup.GetClearanceWhere for their own table. A keyword
                        // therefore matches only rows of those tables that the clearance condition
                        // accepts.
                        string incidentNotesKeywordWhere = "\r\n" +
                            "    EXISTS\r\n" +
                            "        (SELECT * \r\n" +
                            "        FROM IncidentNotes\r\n" +
                            "        WHERE IncidentNotes.IncidentGuid = Incidents.IncidentGuid\r\n" +
                            "        AND LargeComments LIKE " + paramName + "\r\n" +
                            "        AND " + ClearanceGroup.GetClearanceWhere("IncidentNote", "IncidentNotes", true) + "\r\n" +
                            "    )";
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, incidentNotesKeywordWhere, " OR ");

                        string incidentAttachmentsKeywordWhere = "\r\n" +
                            "    EXISTS\r\n" +
                            "        (SELECT * \r\n" +
                            "        FROM IncidentAttachments\r\n" +
                            "        WHERE IncidentAttachments.IncidentGuid = Incidents.IncidentGuid\r\n" +
                            "        AND (FileName LIKE " + paramName + " OR Description LIKE " + paramName + ")\r\n" +
                            "        AND " + ClearanceGroup.GetClearanceWhere("IncidentAttachment", "IncidentAttachments", false) + "\r\n" +
                            "    )";
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, incidentAttachmentsKeywordWhere, " OR ");

                        string incidentVideoKeywordWhere = "\r\n" +
                            "    EXISTS\r\n" +
                            "        (SELECT * \r\n" +
                            "        FROM IncidentVideos\r\n" +
                            "        WHERE IncidentVideos.IncidentGuid = Incidents.IncidentGuid\r\n" +
                            "        AND (VideoIdentifier LIKE " + paramName + " \r\n" +
                            "                OR ReleasedBy LIKE " + paramName + " \r\n" +
                            "                OR Comments LIKE " + paramName + ")    \r\n" +
                            "    )";
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, incidentVideoKeywordWhere, " OR ");

                        string incidentIvestigationKeywordWhere = "\r\n" +
                            "    EXISTS\r\n" +
                            "        (SELECT * \r\n" +
                            "        FROM IncidentInvestigations\r\n" +
                            "        WHERE IncidentInvestigations.IncidentGuid = Incidents.IncidentGuid\r\n" +
                            "        AND (LargeComments LIKE " + paramName + ")    \r\n" +
                            "        AND " + ClearanceGroup.GetClearanceWhere("IncidentInvestigation", "IncidentInvestigations", true) + "\r\n" +
                            "    )";
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, incidentIvestigationKeywordWhere, " OR ");

                        string incidentCameraKeywordWhere = "\r\n" +
                            "    EXISTS\r\n" +
                            "        (SELECT * \r\n" +
                            "        FROM IncidentCameras\r\n" +
                            "        WHERE IncidentCameras.IncidentGuid = Incidents.IncidentGuid\r\n" +
                            "        AND (CameraNumber LIKE " + paramName + " \r\n" +
                            "                OR Comments LIKE " + paramName + ")    \r\n" +
                            "    )";
                        incidentKeywordWhere = Renronia.Toolkit.AddToken(incidentKeywordWhere, incidentCameraKeywordWhere, " OR ");

                        where = where + comma + "(" + incidentKeywordWhere + ")";
                        comma = " OR ";
                    }

                    break;

                case IncidentField.TypeName:
                    where = "EXISTS \r\n" +
                        "(SELECT Top 1 * \r\n" +
                        "FROM IncidentTypes \r\n" +
                        "WHERE IncidentTypes.IncidentTypeGuid = Incidents.IncidentTypeGuid AND (" + fields.Replace("@LIKEFIELD", "IncidentTypes.IncidentTypeName") + "))";
                    break;
                case IncidentField.SubTypeName:
                    where = "EXISTS \r\n" +
                        "(SELECT Top 1 * \r\n" +
                        "FROM IncidentSubTypes \r\n" +
                        "WHERE IncidentSubTypes.IncidentSubTypeGuid = IncidentsExt.IncidentSubTypeGuid AND (" + fields.Replace("@LIKEFIELD", "IncidentSubTypes.IncidentSubTypeName") + "))";
                    break;
                case IncidentField.CreatedByName:
                    where = "(" + fields.Replace("@LIKEFIELD", "ISNULL(Users.UserName, '') + ISNULL(Users.FullName, '')") + ")";
                    break;
                case IncidentField.PersonName:
                    where = "EXISTS \r\n" +
                        "(SELECT Top 1 * \r\nFROM IncidentPersons\r\n" + 
                        "INNER JOIN Persons \r\n" +
                        "    LEFT JOIN Aliases\r\n" +
                        "    ON Aliases.PersonGUID = Persons.PersonGUID\r\n" +
                        "ON Persons.PersonGUID = IncidentPersons.PersonGUID \r\n" + 
                        "WHERE IncidentPersons.IncidentGuid = Incidents.IncidentGuid AND (" +
                        fields.Replace("@LIKEFIELD", "ISNULL(Persons.FirstName, '') + ISNULL(Persons.LastName, '') + ISNULL(Persons.MiddleName, '') + ISNULL(Aliases.FirstName, '') + ISNULL(Aliases.LastName, '') + ISNULL(Aliases.MiddleName, '') ") + "))";
                    break;
                case IncidentField.GeneralLocationName:
                    where = "EXISTS \r\n" +
                    "(SELECT Top 1 * \r\nFROM GeneralLocations\r\n" + 
                    "WHERE GeneralLocations.GeneralLocationGuid = Incidents.GeneralLocationGuid AND (" +
                        fields.Replace("@LIKEFIELD", "GeneralLocations.GeneralLocationName") + "))";
                    break;
                case IncidentField.SpecificLocationName:
                    where = "EXISTS \r\n" +
                    "(SELECT Top 1 * \r\nFROM SpecificLocations\r\n" + 
                    "WHERE SpecificLocations.SpecificLocationGuid = Incidents.SpecificLocationGUID AND (" +
                        fields.Replace("@LIKEFIELD", "SpecificLocations.SpecificLocationName") + "))";
                    break;
            }

            // When no case produced text, the result is an empty string.
            if (!string.IsNullOrEmpty(where))
            {
                return where;
            }
            return "";

        }

        /// <summary>
        /// Gives the field's label followed by its display texts joined with ", ", e.g. "Type Name:
        /// A, B". A field with no values gives "".
        /// </summary>
        private string GetFieldDisplay(IncidentField field)
        {
            if (!searchFields.ContainsKey(field))
            {
                return "";
            }

            string fields = "";
            string comma = "";
            List<string> values = searchDisplayFields[field];
            for (int i = 0; i < values.Count; i++)
            {
                fields = fields + comma + values[i];
                comma = ", ";
            }

            return ToDisplay(field) + ": " + fields;
        }

        /// <summary>
        /// Falls back only when the bound is null. A MinValue bound is returned as it is, although
        /// HasDate treats MinValue as unset.
        /// </summary>
        public DateTime GetStartDateLow(DateTime ifNullValue)
        {
            if (StartDateLow == null)
            {
                return ifNullValue;
            }

            return StartDateLow.Value;
        }

        public DateTime GetStartDateHigh(DateTime ifNullValue)
        {
            if (StartDateHigh == null)
            {
                return ifNullValue;
            }

            return StartDateHigh.Value;
        }

        /// <summary>
        /// Bounds of the reported-date range. They filter only when both are set and neither is
        /// DateTime.MinValue, as HasDate checks.
        /// </summary>
        public DateTime? StartDateLow;
        public DateTime? StartDateHigh;
        public DateSelections dateSelection;
        public int lastDays = 7;
        public int lastWeeks = 1;
        public int lastMonths = 1;
        /// <summary>
        /// Shown in the options summary when it has a value.
        /// </summary>
        public IncidentStatus? IncidentStatus
        {
            get;
            set;
        }

        /// <summary>
        /// The user whose clearance limits the results. GetWhereClause replaces Guid.Empty before
        /// it builds the clearance condition.
        /// </summary>
        public Guid ClearanceUserGUID
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the list itself, so callers change its contents directly; the property has no
        /// setter.
        /// </summary>
        public List<Guid> ClearanceGroupGuids
        {
            get
            {
                return clearanceGroupGuids;
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }
        /// <summary>
        /// When true, GetWhereClause returns only incidents created since its previous call.
        /// </summary>
        public bool ForAutoRefresh
        {
            get;
            set;
        }
        public Guid SearchGuid
        {
            get;
            set;
        }

        /// <summary>
        /// Carries Newtonsoft's JsonIgnore, so the connection factory is left out of serialized
        /// criteria and has to be set again after loading.
        /// </summary>
        [JsonIgnore]
        public IDatabaseConnectionFactory Factory
        {
            get;
            set;
        }
        public GalnoBex.Controls.ColumnSorter ColumnSorter
        {
            // No column sorter is supplied; the getter returns null.
            get 
            {
                return null;
            }
        }

        public string GetSQL()
        {
            // Returns only Incident's select/from text; GetWhereClause supplies the filtering.
            return Incident.GetPropertiesSelectFrom();
        }

        /// <summary>
        /// True only when both bounds are set and neither is DateTime.MinValue.
        /// </summary>
        private bool HasDate()
        {
            if(StartDateLow == null ||
                StartDateHigh == null)
            {
                return false;
            }

            if(StartDateLow.Value == DateTime.MinValue ||
                StartDateHigh.Value == DateTime.MinValue)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parallel stores: for each field, index i of the value list belongs to index i of the
        /// display list, and both dictionaries hold the same keys. AddSearchValue and
        /// ClearSearchFields keep them in step.
        /// </summary>
        private Dictionary<IncidentField, List<object>> searchFields = new Dictionary<IncidentField, List<object>>();
        private Dictionary<IncidentField, List<string>> searchDisplayFields = new Dictionary<IncidentField, List<string>>();

        /// <summary>
        /// Assembles the full WHERE text and its parameters. It adds the auto-refresh test, then
        /// each field's condition joined with AND in dictionary order, then the date range. The
        /// result is ANDed with the clearance condition and returned with the "WHERE " prefix.
        /// </summary>
        public string GetWhereClause(out Dictionary<string, object> parameters)
        {
            string where = "";
            parameters = new Dictionary<string, object>();
            string and = "";
            string andString = " \r\nAND ";
            // Uses the time of the previous call, or the construction time on the first call.
            if(ForAutoRefresh)
            {
                where = where + and  + @"IncidentsExt.CreationDate >= @LastSearchDate";
                and = andString;
                parameters.Add("LastSearchDate", LastSearchDate);
            }
            // Updated on every call, even without auto-refresh, so the next auto-refresh call
            // looks back only to this moment.
            LastSearchDate = DateTime.Now;

            foreach (IncidentField field in searchFields.Keys)
            {
                Dictionary<string, object> fieldParameters;
                string fieldWhere = GetFieldWhere(field, out fieldParameters);
                where = where + and + @"(" + fieldWhere + ")";
                and = andString;

                foreach (KeyValuePair<string, object> kv in fieldParameters)
                {
                    parameters.Add(kv.Key, kv.Value);
                }
            }

            if(HasDate())
            {
                where = where + and  + @"(Incidents.ReportedDate BETWEEN @StartLow AND @StartHigh)";
                and = andString;
                parameters.Add("StartLow", StartDateLow.Value);
                parameters.Add("StartHigh", StartDateHigh.Value);
            }

            // An unset user is given a new random GUID, which no creator or group membership is
            // expected to hold. Only the public test can then pass.
            if(ClearanceUserGUID.Equals(Guid.Empty))
            {
                ClearanceUserGUID = Guid.NewGuid();
            }

            // After the previous step the GUID is never empty, so the clearance condition is added
            // on every call.
            if (!ClearanceUserGUID.Equals(Guid.Empty))
            {


                // An incident is visible if the user created it, if it is public, or if one of its
                // clearance groups is linked to a group the user belongs to.
                string clearanceWhere = "  (Incidents.CreatedByUserGUID = @ClearanceUserGUID) OR\r\n" +
                            "                            (Incidents.IsPublicClearance <> 0) OR\r\n" +
                            "                            EXISTS\r\n" +
                            "                            (   SELECT *\r\n" +
                            "                                FROM IncidentClearanceGroups\r\n" +
                            "                                  INNER JOIN ClearanceGroupGroups\r\n" +
                            "                                    INNER JOIN Groups\r\n" +
                            "                                      INNER JOIN UserGroups\r\n" +
                            "                                      ON UserGroups.GroupGUID = Groups.GroupGUID\r\n" +
                            "                                    ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID\r\n" +
                            "                                  ON ClearanceGroupGroups.ClearanceGroupGUID = IncidentClearanceGroups.ClearanceGroupGUID\r\n" +
                            "                                WHERE IncidentClearanceGroups.IncidentGUID = Incidents.IncidentGUID\r\n" +
                            "                                AND UserGroups.UserGUID = @ClearanceUserGUID)";


                // The search conditions are bracketed as a whole so their ORs cannot get around
                // the clearance AND.
                parameters.Add("ClearanceUserGUID", ClearanceUserGUID);
                if (where == "")
                {
                    where = clearanceWhere;
                }
                else
                {
                    where = "(" + where + ") " + "\r\nAND (" + clearanceWhere + ")";
                }
            }

            if (!string.IsNullOrEmpty(where))
            {
                where = "WHERE " + where;
            }

            return where;
        }

        /// <summary>
        /// Builds a summary joined with " ~ ": the status, then the date range, then each field
        /// with values. The fields follow the enum's declaration order, not the order in which they
        /// were added.
        /// </summary>
        public string GetOptionsDisplay()
        {
            string display = ""; 
            
            
            if (this.IncidentStatus != null)
            {
                display = Renronia.Toolkit.AddToken(display, 
                    "Status: " + IncidentEnums.IncidentStatusToName(this.IncidentStatus.Value), @" ~ ");

            }

            if (HasDate() && StartDateHigh.Value != DateTime.MinValue && StartDateLow.Value != DateTime.MinValue)
            {
                display = Renronia.Toolkit.AddToken(display, "Date Between: " + VisualCasinoToolkit.DateFormatterDisplay(StartDateLow)
                    + " and " + VisualCasinoToolkit.DateFormatterDisplay(StartDateHigh), " ~ ");

            }

            foreach (IncidentField field in Enum.GetValues(typeof(IncidentField)))
            {
                // Fields with no values give "" and are left out of the summary.
                string fieldDisplay = GetFieldDisplay(field);

                if (!string.IsNullOrEmpty(fieldDisplay))
                {
                    display = Renronia.Toolkit.AddToken(display,
                        fieldDisplay, @" ~ ");
                }
            }

            return display;
        }

        public GalnoBex.Data.ILoader GetObjectFromReader(DbDataReader reader)
        {
            // Maps the reader's current row onto a new Incident.
            Incident incident = new Incident();
            incident.SetPropertiesWithReader(reader);
            return incident;
        }

        /// <summary>
        /// Two incidents are equal when both are null or when they share the same IncidentGUID. An
        /// argument that is not an Incident fails the cast, which is caught and gives false.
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

                Incident incident1 = (Incident)obj1;
                Incident incident2 = (Incident)obj2;

                return incident1.IncidentGUID.Equals(incident2.IncidentGUID);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fields are labeled through the static overload; any other object is shown with its
        /// ToString text.
        /// </summary>
        public string ToDisplay(object obj)
        {
            if (obj is IncidentField)
            {
                return ToDisplay((IncidentField)obj);
            }
            return obj.ToString();

        }

        /// <summary>
        /// Name and Guid variants share a label, so the summary reads the same whichever variant
        /// holds the values. A member with no case falls back to its enum name.
        /// </summary>
        public static string ToDisplay(IncidentField field)
        {
            switch (field)
            {
                case IncidentField.Keyword:
                    return "Keyword";
                case IncidentField.TypeName:
                case IncidentField.TypeGuid:
                    return "Type Name";
                case IncidentField.SubTypeName:
                case IncidentField.SubTypeGuid:
                    return "Sub Type Name";
                case IncidentField.CreatedByName:
                case IncidentField.CreatedByGuid:
                    return "Created By";
                case IncidentField.PersonName:
                case IncidentField.PersonGuid:
                    return "Person Involved";
                case IncidentField.HasVideo:
                    return "Has Video";
                case IncidentField.PoliceInvolved:
                    return "Police Involved";
                case IncidentField.IsExecutiveSummary:
                    return "Is Executive Summary";
                case IncidentField.GamingCommissionNotified:
                    return "Gaming Commission Notified";
                case IncidentField.GamingCommissionInfo:
                    return "Gaming Details";
                case IncidentField.PoliceInfo:
                    return "Police Details";
                case IncidentField.ProcduralViolation:
                    return "Procedure Violation";
                case IncidentField.Proactive:
                    return "Proactive / Reactive";
                case IncidentField.GeneralLocationName:
                case IncidentField.GeneralLocationGuid:
                    return "General Location";
                case IncidentField.SpecificLocationName:
                case IncidentField.SpecificLocationGuid:
                    return "Specific Location";
                case IncidentField.IncidentStatus:
                    return "Daily Log Status";
                case IncidentField.IncidentStage:
                    return "Daily Log Stage";
                case IncidentField.ClearanceGroupGuid:
                    return "Permissions";
                default:
                    return field.ToString();
            }
        }

        private List<Guid> clearanceGroupGuids = new List<Guid>();
        /// <summary>
        /// Starts at construction time, so the first auto-refresh search returns incidents created
        /// since this object was made.
        /// </summary>
        private DateTime LastSearchDate = DateTime.Now;
        /// <summary>
        /// Default title for the search, changeable through Title.
        /// </summary>
        private string title = "Incidents";
    }
}
