/*
 * Holds the filter values for a person search in public fields and turns them into a SQL WHERE
 * clause over the Persons table, together with a readable summary of the chosen options.
 * GetWhereClauseSQL does all the work. WhereClauseSQL and OptionsDisplay each call it and keep one
 * of its two outputs, so the clause and the summary come from the same field values. Each set
 * filter adds a condition joined with AND. Exact ID matches are then ORed over that clause, and
 * the permission and clearance-group conditions are ANDed around the result. GetSuspectFinder
 * hands only Keyword to a new SuspectFinder.
 */
using System;
using System.Collections.Generic;

using Renronia;
using Renronia.Data;
using Alravik.VisualCasino.SinClient7.BL;
using Alravik.VisualCasino.SinClient7.BL.Finders;

namespace Alravik.VisualCasino.BL
{
    public class PersonSearchCriteria
    {
        /// <summary>
        /// This list is exposed only through KeywordList, so callers add to it rather than replace
        /// it; each entry must equal a PersonKeywords.Keyword exactly.
        /// </summary>
        private List<string> keywordList = new List<string>();

        public string Name = string.Empty;
        public string PersonID = string.Empty;
        public string Keyword = string.Empty;
        public string ExactKeyword = string.Empty;
        public string Notes = string.Empty;
        public string Category = string.Empty;
        /// <summary>
        /// Each type's ToString text is matched against the PersonType column; an empty list
        /// applies no type filter.
        /// </summary>
        public List<PersonType> PersonTypes = new List<PersonType>();

        public List<string> KeywordList
        {
            get { return keywordList; }
        }

        public List<string> Groups = new List<string>();

        public Guid DivisionGUID = Guid.Empty;
        public string DivisionName = "";
        public Guid DepartmentGUID = Guid.Empty;
        public string DepartmentName = "";
        public Guid PositionGUID = Guid.Empty;
        public string PositionName = "";
        /// <summary>
        /// An IsActive filter is added only when exactly one of IncludeActive and IncludeInactive
        /// is true; both true or both false searches everyone.
        /// </summary>
        public bool IncludeActive = true;
        public bool IncludeInactive = false;

        /// <summary>
        /// IncludeCID and IncludeLocalEnrolment work the same way on IsCID, but only when
        /// OnlyOnHold is false.
        /// </summary>
        public bool IncludeCID = true;
        public bool IncludeLocalEnrolment = true;
        public bool OnlyOnHold = false;
        
        public bool OnlyBanned = false;
        public DateTime StartBannedDate = DateTime.MinValue;
        /// <summary>
        /// The temporary-ban date range applies only when both StartBannedDate and
        /// EndBannedDateBuffered are later than MinValue.
        /// </summary>
        public DateTime EndBannedDateBuffered = DateTime.MinValue;

        /// <summary>
        /// When a permission is false, persons of that kind are excluded: without local permission
        /// only IsCID &lt;&gt; 0 rows remain, and without CID permission only IsCID = 0 rows
        /// remain. With both false, the two conditions are ANDed and no row can match.
        /// </summary>
        public bool hasPatronsCIDSearchPermission = false;
        public bool hasPatronsLocalSearchPermission = false;

        public string WhereClauseSQL
        {
            get
            {
                string options;
                // The options text is discarded here, so reading both properties builds the clause
                // twice.
                return (GetWhereClauseSQL(out options));
            }
        }

        public string OptionsDisplay
        {
            get
            {
                string options;
                GetWhereClauseSQL(out options);
                return (options);
            }
        }

        /// <summary>
        /// Returns the SQL for inserting into the where clause in order to search
        /// </summary>
        /// <param name="options">Text of the parameters being searched for friendly display</param>
        /// <returns>The SQL</returns>
        public string GetWhereClauseSQL(out string options)
        {
            // optionsAdded starts empty and becomes ", " after the first entry, so separators
            // appear only between summary entries.
            options = "";
            string optionsAdded = "";
            string optionsSeparatorToAdd = ", ";
            string Where = "";

            //build where statement here
            if (!string.IsNullOrEmpty(Name))
            {
                options += optionsAdded + "Name " + Name;
                optionsAdded = optionsSeparatorToAdd;
            
                string mySubWhere = "";
                string tempWhere = "";

                //support searching for multiple people or a name in different order
                string[] separators = new string[] {" ", ",", "\n", "\t"};
                // Example: Name "smith, john" splits into "smith", "" and "john". The empty piece
                // from the comma and space is skipped, leaving two LIKE groups joined by AND, so
                // every word must appear in some name part.
                string[] names = Name.Split(separators, StringSplitOptions.None);
                foreach (string curName in names)
                {
                    if (curName.Length > 0)
                    {
                        string quotedName = Toolkit.QuotedStr("%" + curName + "%");
                        string andSubWhere = "(~tablename~.FirstName LIKE " + quotedName +
                            " OR ~tablename~.MiddleName LIKE " + quotedName +
                            " OR ~tablename~.LastName LIKE " + quotedName + ")";
                        tempWhere = Toolkit.AddToken(tempWhere, andSubWhere, " AND ");
                    }
                }

                // If Name held only separators, no group is built and (1 = 0) is used instead, so
                // the name filter matches nobody rather than everybody.
                tempWhere = tempWhere.Length > 0
                    ? " (" + tempWhere + ") "
                    : " (1 = 0) ";

                // The same template is filled once for Persons and once for Aliases. A person
                // therefore matches when all words hit their own name, or all words hit a single
                // one of their aliases.
                mySubWhere += tempWhere.Replace("~tablename~", "Persons");
                mySubWhere += " OR EXISTS (\r\n" +
                    "SELECT FirstName \r\n" +
                    "FROM Aliases\r\n" +
                    "WHERE Aliases.PersonGuid = Persons.PersonGuid\r\n" +
                    "AND " + tempWhere.Replace("~tablename~", "Aliases") + "\r\n" +
                    ")";
                Where = Toolkit.AddToken(Where, "(" + mySubWhere + ")", " AND ");
            }

            if (!string.IsNullOrEmpty(PersonID))
            {
                options += optionsAdded + "Person ID " + PersonID;
                optionsAdded = optionsSeparatorToAdd;

                string mySubWhere = "";
                int personIDAsInt;
                // A numeric PersonID also matches PersonId exactly; any PersonID is matched as a
                // substring of the account and employee numbers.
                if (int.TryParse(PersonID, out personIDAsInt))
                {
                    mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.PersonId = " + personIDAsInt.ToString(), " OR\r\n");
                }
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.AccountNumber LIKE " + Toolkit.QuotedStr("%" + PersonID + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.EmployeeNumber LIKE " + Toolkit.QuotedStr("%" + PersonID + "%"), " OR\r\n");
                Where = Toolkit.AddToken(Where, "(" + mySubWhere + ")", " AND ");
            }

            if (!string.IsNullOrEmpty(Keyword))
            {
                options += optionsAdded + "General " + Keyword;
                optionsAdded = optionsSeparatorToAdd;

                string mySubWhere = "";
                // Keyword is matched as a substring against the name, address, phone, licence,
                // SSN, email, account and employee columns, against the comments column with an N
                // prefix, and against the person's keywords and aliases; any single hit is enough.
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.FirstName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.MiddleName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.LastName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");

                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.AddressStreet LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.AddressCity LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.AddressStateProvince LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.AddressZipCode LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.AddressCountry LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");

                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.PhoneNumber LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.LicenseNumber LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.SSN LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.Email LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.AccountNumber LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.EmployeeNumber LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.PhysicalCommentsMix LIKE N" + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");

                //keywords
                mySubWhere = Toolkit.AddToken(mySubWhere, "EXISTS \r\n" +
                    "(SELECT PersonKeywords.Keyword \r\n" +
                    "FROM PersonKeywords \r\n" +
                    "WHERE PersonKeywords.PersonGUID = Persons.PersonGUID\r\n" +
                    "AND PersonKeywords.Keyword LIKE " + Toolkit.QuotedStr("%" + Keyword + "%") +
                    ")", " OR\r\n");

                mySubWhere = Toolkit.AddToken(mySubWhere, "EXISTS \r\n" +
                    "(SELECT Aliases.FirstName\r\n" +
                    "FROM Aliases\r\n" +
                    "WHERE Aliases.PersonGUID = Persons.PersonGUID\r\n" +
                    "AND (Aliases.FirstName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%") + "\r\n" +
                    "    OR Aliases.LastName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%") + "\r\n" +
                    "    OR Aliases.MiddleName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%") + ")\r\n" +
                    ")", " OR\r\n");
                Where = Toolkit.AddToken(Where, "(" + mySubWhere + ")", " AND ");
            }

            if (!string.IsNullOrEmpty(Notes))
            {
                // Notes searches only the comments column and, unlike the other filters, adds
                // nothing to the summary.
                string mySubWhere = "";
                mySubWhere = Toolkit.AddToken(mySubWhere, "Persons.PhysicalCommentsMix LIKE N" + Toolkit.QuotedStr("%" + Notes + "%"), " OR\r\n");
                Where = Toolkit.AddToken(Where, "(" + mySubWhere + ")", " AND ");
            }

            if (!string.IsNullOrEmpty(ExactKeyword))
            {

                options += optionsAdded + "Keyword " + ExactKeyword;
                optionsAdded = optionsSeparatorToAdd;

                string mySubWhere = "";
                // ExactKeyword needs a keyword row equal to it, not merely containing it.
                mySubWhere = Toolkit.AddToken(mySubWhere, "EXISTS \r\n" +
                    "(SELECT PersonKeywords.Keyword \r\n" +
                    "FROM PersonKeywords \r\n" +
                    "WHERE PersonKeywords.PersonGUID = Persons.PersonGUID\r\n" +
                    "AND PersonKeywords.Keyword = " + Toolkit.QuotedStr(ExactKeyword) +
                    ")", " OR\r\n");
                Where = Toolkit.AddToken(Where, "(" + mySubWhere + ")", " AND ");

            }

            if (keywordList.Count > 0)
            {
                string list = "";
                foreach (string keyword in keywordList)
                {
                    list = Toolkit.AddToken(list, Toolkit.QuotedStr(keyword), ",");
                }

                // Example: quoted values 'A' and 'B' give the list 'A','B'. Replacing ',' between
                // quotes with ", " and then dropping the remaining quotes shows A, B in the
                // summary.
                options += optionsAdded + "Keywords " + list.Replace("','", ", ").Replace("'", "").Trim();
                optionsAdded = optionsSeparatorToAdd;

                // A person matches when any one of the listed keywords is present.
                list = "PersonKeywords.Keyword IN (" + list + ") ";

                string mySubWhere = "";
                mySubWhere = "EXISTS \r\n" +
                    "(SELECT PersonKeywords.Keyword \r\n" +
                    "FROM PersonKeywords \r\n" +
                    "WHERE PersonKeywords.PersonGUID = Persons.PersonGUID\r\n" +
                    "AND " + list +
                    ")";

                Where = Toolkit.AddToken(Where, "(" + mySubWhere + ")", " AND ");
            }




            // Category is trimmed for both the summary and the LIKE pattern, so a value of only
            // whitespace counts as unset.
            if (Category.Trim() != "")
            {
                options += optionsAdded + "Category " + Category.Trim();
                optionsAdded = optionsSeparatorToAdd;

                string myLike = "%" + Category.Trim() + "%";
                Where = Toolkit.AddToken(Where, "Persons.Category LIKE " + Toolkit.QuotedStr(myLike), " AND ");
            }

            string personWhere = "";
            if (PersonTypes.Count > 0)
            {
                string equalPersonTypes = "";
                foreach (PersonType pt in PersonTypes)
                {
                    equalPersonTypes = Toolkit.AddToken(equalPersonTypes, Toolkit.QuotedStr(pt.ToString()), ", ");
                }
                equalPersonTypes = "(" + equalPersonTypes + ")";


                // personWhere is kept so it can be ANDed again after the ID matches are ORed in
                // below; the type filter adds no summary text.
                personWhere = "PersonType IN " + equalPersonTypes;
                Where = Toolkit.AddToken(Where, personWhere, " AND ");
            }

            string equalGroups = "";
            string groupWhere = "";
            if (Groups.Count > 0)
            {
                foreach (string groupName in Groups)
                {
                    equalGroups = Toolkit.AddToken(equalGroups, Toolkit.QuotedStr(groupName), ", ");
                }
                equalGroups = "(" + equalGroups + ")";

                // This matches persons who belong to any one of the listed groups.
                groupWhere = "EXISTS (\r\n" +
                    "SELECT Top 1 PersonGroups.PersonGroupGUID\r\n" +
                    "FROM PersonGroups\r\n" +
                    "WHERE PersonGroups.PersonGUID = Persons.PersonGUID\r\n" +
                    "AND PersonGroups.GroupName IN " + equalGroups + "\r\n" +
                    ")\r\n";
                Where = Toolkit.AddToken(Where, groupWhere, " AND ");
            }

            // Division, department and position filter by Guid; their name fields are used only in
            // the summary.
            if (!DivisionGUID.Equals(Guid.Empty))
            {
                options += optionsAdded + "Division " + DivisionName.ToString().Trim();
                optionsAdded = optionsSeparatorToAdd;
                Where = Toolkit.AddToken(Where, "Persons.DivisionGUID = " + Toolkit.QuotedStr(DivisionGUID.ToString()), " AND ");
            }

            if (!DepartmentGUID.Equals(Guid.Empty))
            {
                options += optionsAdded + "Department " + DepartmentName.ToString().Trim();
                optionsAdded = optionsSeparatorToAdd;
                Where = Toolkit.AddToken(Where, "Persons.DepartmentGUID = " + Toolkit.QuotedStr(DepartmentGUID.ToString()), " AND ");
            }

            if (!PositionGUID.Equals(Guid.Empty))
            {
                options += optionsAdded + "Position " + PositionName.ToString().Trim();
                optionsAdded = optionsSeparatorToAdd;
                Where = Toolkit.AddToken(Where, "Persons.PositionGUID = " + Toolkit.QuotedStr(PositionGUID.ToString()), " AND ");
            }


            string activeWhere = "";
            // Example: IncludeActive true and IncludeInactive false give Persons.IsActive <> 0 and
            // the summary entry "Only Active".
            if (IncludeActive ^ IncludeInactive)
            {
                if (IncludeActive == true)
                {
                    options += optionsAdded + "Only Active";
                    optionsAdded = optionsSeparatorToAdd;
                    activeWhere = Toolkit.AddToken(activeWhere, "Persons.IsActive <> 0", " OR ");
                }
                else if (IncludeInactive == true)
                {
                    options += optionsAdded + "Only Inactive";
                    optionsAdded = optionsSeparatorToAdd;
                    activeWhere = Toolkit.AddToken(activeWhere, "Persons.IsActive = 0", " OR ");
                }
            }

            if (!string.IsNullOrEmpty(activeWhere))
            {
                Where = Toolkit.AddToken(Where, "(" + activeWhere + ")", " AND ");
            }


            string cidWhere = "";
            // OnlyOnHold takes precedence, and IncludeCID and IncludeLocalEnrolment are then
            // ignored.
            if (OnlyOnHold)
            {
                options += optionsAdded + "Only CIDs On Hold";
                optionsAdded = optionsSeparatorToAdd;
                cidWhere = Toolkit.AddToken(cidWhere, "Persons.IsCIDOnHold = 1", " OR ");
            }
            else if (IncludeCID ^ IncludeLocalEnrolment)
            {
                if (IncludeCID == true)
                {
                    options += optionsAdded + "Only CID";
                    optionsAdded = optionsSeparatorToAdd;
                    cidWhere = Toolkit.AddToken(cidWhere, "Persons.IsCID <> 0", " OR ");
                }
                else if (IncludeLocalEnrolment == true)
                {
                    options += optionsAdded + "Only Local";
                    optionsAdded = optionsSeparatorToAdd;
                    cidWhere = Toolkit.AddToken(cidWhere, "Persons.IsCID = 0", " OR ");
                }
            }

            if (!string.IsNullOrEmpty(cidWhere))
            {
                Where = Toolkit.AddToken(Where, "(" + cidWhere + ")", " AND ");
            }

            if (OnlyBanned)
            {
                options += optionsAdded + "Only Banned";
                optionsAdded = optionsSeparatorToAdd;
                // Banned here means BanStatus equals the Unknown name, a permanent ban, or a
                // temporary ban whose date plus one day is still after the database's current
                // time.
                Where = Toolkit.AddToken(Where, "( BanStatus = '" + BanStatus.Unknown.ToString() + "' OR ISNULL(Persons.IsPermanentlyBanned, 0) <> 0 OR (ISNULL(Persons.IsTempBanned, 0) <> 0 AND Persons.TempBannedDate+1 > GetDate())) ", " AND ");
            }

            if (StartBannedDate > DateTime.MinValue && EndBannedDateBuffered > DateTime.MinValue)
            {
                string myDateField = "Persons.TempBannedDate";
                // The start date is inclusive and the end date exclusive, and only persons with
                // the temporary-ban flag set are counted.
                Where = Toolkit.AddToken(Where, "(" + myDateField + " >= " + SQLUtils.ToQuotedString(StartBannedDate) + " AND " + myDateField + " < " + SQLUtils.ToQuotedString(EndBannedDateBuffered) + ") AND (ISNULL(Persons.IsTempBanned, 0) <> 0)", " AND ");
            }

            string permissionWhere = "";
            if (hasPatronsLocalSearchPermission == false)
            {
                permissionWhere = Toolkit.AddToken(permissionWhere, "Persons.IsCID <> 0", " AND\r\n");
            }

            if (hasPatronsCIDSearchPermission == false)
            {
                permissionWhere = Toolkit.AddToken(permissionWhere, "Persons.IsCID = 0", " AND\r\n");
            }


            // When Keyword or PersonID is set, exact matches on PersonId, account number or
            // employee number are ORed against everything built so far, so such a person can be
            // found even if other filters would exclude them. The type filter is then ANDed back
            // on.
            if (!string.IsNullOrEmpty(Keyword) || !string.IsNullOrEmpty(PersonID))
            {
                string statusAndPersonIDWhere = "";

                int personIDAsInt;
                // A numeric Keyword is also tried as an exact PersonId.
                if (int.TryParse(Keyword, out personIDAsInt))
                {
                    statusAndPersonIDWhere = Toolkit.AddToken(statusAndPersonIDWhere,
                        "Persons.PersonId = " + personIDAsInt.ToString(),
                        " OR\r\n");
                }

                if (int.TryParse(PersonID, out personIDAsInt))
                {
                    statusAndPersonIDWhere = Toolkit.AddToken(statusAndPersonIDWhere,
                        "Persons.PersonId = " + PersonID.ToString(),
                        " OR\r\n");
                }

                if (!string.IsNullOrEmpty(PersonID))
                {
                    statusAndPersonIDWhere = Toolkit.AddToken(statusAndPersonIDWhere,
                        "Persons.AccountNumber = " + Toolkit.QuotedStr(PersonID),
                        " OR\r\n");
                }

                if (!string.IsNullOrEmpty(PersonID))
                {
                    statusAndPersonIDWhere = Toolkit.AddToken(statusAndPersonIDWhere,
                        "Persons.EmployeeNumber = " + Toolkit.QuotedStr(PersonID),
                        " OR\r\n");
                }

                //add person id's only if also searching for other things
                Where = Toolkit.AddToken("(" + Where + ")",
                    statusAndPersonIDWhere,
                    " OR\r\n");

                if (personWhere != "")
                {
                    Where = Toolkit.AddToken("(" + Where + ")",
                        personWhere,
                        " AND\r\n");
                }
            }

            // Permission limits are ANDed around the whole clause, so they also restrict persons
            // found through the ID matches above.
            if (permissionWhere != "")
            {
                if (string.IsNullOrEmpty(Where))
                {
                    Where = permissionWhere;
                }
                else
                {
                    Where = Toolkit.AddToken("(" + Where + ")",
                        permissionWhere,
                        " AND\r\n");
                }
            }

            // Clearance-group conditions for the Persons table are ANDed last, with the
            // parentheses left out when nothing else was built.
            string groupClearanceWhere = ClearanceGroup.GetClearanceWhere("Person", "Persons", false);
            if (groupClearanceWhere != "")
            {
                Where = Toolkit.AddToken(string.IsNullOrEmpty(Where) ? "" : "(" + Where + ")",
                    groupClearanceWhere,
                    " AND\r\n");
            }

            if (!string.IsNullOrEmpty(Where))
            {
                // WHERE is prefixed only when some condition exists, so with no filters an empty
                // string is returned.
                Where = "WHERE " + Where;
            }

            return (Where);
        }

        /// <summary>
        /// Only each group's name is kept, and duplicates are not removed.
        /// </summary>
        public void AddGroups(List<PersonGroup> list)
        {
            foreach (PersonGroup group in list)
            {
                Groups.Add(group.GroupName);
            }
        }

        /// <summary>
        /// Creates a default suspect finder
        /// </summary>
        /// <returns>The suspect finder</returns>
        internal SuspectFinder GetSuspectFinder()
        {
            // Only Keyword is passed on; the other criteria do not affect the finder.
            var finder = new SuspectFinder();
            finder.searchText = Keyword;
            return finder;
        }
    }
}
