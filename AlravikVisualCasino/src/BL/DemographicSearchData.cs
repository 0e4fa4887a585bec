/*
 * Holds the criteria of a person search entered on a form and turns them into query pieces: a SQL
 * WHERE body over a SearchPersons row source, an ORDER BY clause, or a SuspectFinder object.
 * Scalar settings are properties, while the filter lists are fixed list instances that callers
 * fill in place. BuildCriteriaWhereClause ANDs one condition per filled criterion, adds
 * clearance-group and CID/local permission limits, then appends the correlated EXISTS tests from
 * BuildCriteriaWhereExistsClauses. IsEmpty lets callers skip a search, and ToSuspectFinder returns
 * null in that case. Static helpers fill WinForms combo boxes with display names of the
 * search-type enums.
 */
using System;
using System.Collections.Generic;
using Alravik.VisualCasino.SinClient7.BL;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.SinClient7.BL.Finders;
using System.Windows.Forms;
using Renronia;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    public class DemographicSearchData
    {
        /// <summary>
        /// new SortBySearchType() is the enum's zero value; BuildOrderClause treats anything other
        /// than Newest and Oldest as a name sort.
        /// </summary>
        private SortBySearchType sortBySearchType = new SortBySearchType();
        /// <summary>
        /// These text criteria start empty and are read through Length in IsEmpty and the clause
        /// builders, so a null assigned through a property would throw there.
        /// </summary>
        private string name = "";
        private string recordNo = "";
        private string searchNotes = "";
        /// <summary>
        /// When true, name tokens are joined with OR instead of AND in BuildCriteriaWhereClause;
        /// ToSuspectFinder does not read it.
        /// </summary>
        private bool orName = false;
        private bool filterByPersonType = false;
        private PersonType personType = PersonType.Patron;
        private DateOfBirthSearchType dateOfBirthSearchType = DateOfBirthSearchType.None;
        /// <summary>
        /// Both DOB bounds start at construction time; the Open DOB search takes the start bound
        /// unless it equals DateTime.MinValue, so a caller wanting only an upper bound must set the
        /// start to MinValue.
        /// </summary>
        private DateTime dateOfBirthStart = DateTime.Now;
        private DateTime dateOfBirthEnd = DateTime.Now;
        private ModifiedDateSearchType modifiedDateSearchType = ModifiedDateSearchType.None;
        private DateTime modifiedDate = DateTime.Now;
        private bool includeEmployees = true;
        private bool includePatrons = true;
        private bool includeSuspects = true;
        private bool onlyBanned = false;
        /// <summary>
        /// False by default, so inactive rows are filtered out and a freshly built instance does
        /// not count as empty.
        /// </summary>
        private bool includeInactive = false;
        /// <summary>
        /// Read only by BuildCriteriaWhereClause: the two include flags pick CID-only or local-only
        /// results, and the two permission flags, false by default, force the matching IsCID
        /// restriction when not granted.
        /// </summary>
        public bool includeCIDs = true;
        public bool includeLocal = true;
        public bool hasPatronsCIDSearchPermission = false;
        public bool hasPatronsLocalSearchPermission = false;
        /// <summary>
        /// These lists have no setters; callers add to these instances in place, and an empty list
        /// adds no condition.
        /// </summary>
        List<string> genderList = new List<string>();
        List<string> raceList = new List<string>();
        List<string> eyeColorList = new List<string>();
        List<string> hairColorList = new List<string>();
        /// <summary>
        /// Entries of this list and the local enrollment list are both matched against Category,
        /// and which of the two is filled also decides the IsCID test.
        /// </summary>
        List<string> cidList = new List<string>();
        List<string> keywordList = new List<string>();
        List<string> localEnrollmentList = new List<string>();
        List<string> groupList = new List<string>();
        /// <summary>
        /// Compared after Trim, so whitespace only counts as unset; when set it adds an exact
        /// Category equality alongside any CID/local list test.
        /// </summary>
        public String category = "";

        public int TabIndex { get; set; }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool OrName
        {
            get { return orName; }
            set { orName = value; }
        }

        public string RecordNo
        {
            get { return recordNo; }
            set { recordNo = value; }
        }

        public string SearchNotes
        {
            get { return searchNotes; }
            set { searchNotes = value; }
        }

        public bool FilterByPersonType
        {
            get { return filterByPersonType; }
            set { filterByPersonType = value; }
        }

        public PersonType PersonType
        {
            get { return personType; }
            set { personType = value; }
        }

        public DateOfBirthSearchType DateOfBirthSearchType
        {
            get { return dateOfBirthSearchType; }
            set { dateOfBirthSearchType = value; }
        }

        public DateTime DateOfBirthStart
        {
            get { return dateOfBirthStart; }
            set { dateOfBirthStart = value; }
        }

        public DateTime DateOfBirthEnd
        {
            get { return dateOfBirthEnd; }
            set { dateOfBirthEnd = value; }
        }

        public ModifiedDateSearchType ModifiedDateSearchType
        {
            get { return modifiedDateSearchType; }
            set { modifiedDateSearchType = value; }
        }

        public DateTime ModifiedDate
        {
            get { return modifiedDate; }
            set { modifiedDate = value; }
        }

        public SortBySearchType SortBySearchType
        {
            get { return sortBySearchType; }
            set { sortBySearchType = value; }
        }

        public bool IncludeEmployees
        {
            get { return includeEmployees; }
            set { includeEmployees = value; }
        }

        public bool IncludePatrons
        {
            get { return includePatrons; }
            set { includePatrons = value; }
        }

        public bool IncludeSuspects
        {
            get { return includeSuspects; }
            set { includeSuspects = value; }
        }

        public bool ExcludeRemoteDatabases { get; set; }

        public bool OnlyBanned
        {
            get { return onlyBanned; }
            set { onlyBanned = value; }
        }

        public bool IncludeInactive
        {
            get { return includeInactive; }
            set { includeInactive = value; }
        }

        public List<String> GenderList
        {
            get { return genderList; }
        }

        public List<String> RaceList
        {
            get { return raceList; }
        }

        public List<String> EyeColorList
        {
            get { return eyeColorList; }
        }

        public List<String> HairColorList
        {
            get { return hairColorList; }
        }

        public List<String> CIDList
        {
            get { return cidList; }
        }

        public List<String> KeywordList
        {
            get { return keywordList; }
        }

        public List<String> LocalEnrollmentList
        {
            get { return localEnrollmentList; }
        }

        public List<string> GroupList
        {
            get { return groupList; }
        }

        /// <summary>
        /// Looser than IsEmpty: it looks only at text, date, trait, category, keyword and group
        /// criteria and ignores the person-type filter, the CID and local lists, the include flags,
        /// OnlyBanned and IncludeInactive.
        /// </summary>
        public bool IsEmptyForSSIN
        {
            get
            {
                return (name.Length == 0
                    && recordNo.Length == 0 
                    && searchNotes.Length == 0
                    && dateOfBirthSearchType == DateOfBirthSearchType.None
                    && modifiedDateSearchType == ModifiedDateSearchType.None
                    && genderList.Count == 0
                    && raceList.Count == 0
                    && eyeColorList.Count == 0
                    && hairColorList.Count == 0
                    && category.Trim() == ""
                    && keywordList.Count == 0
                    && groupList.Count == 0);
            }
        }

        /// <summary>
        /// True only when nothing narrows the search: IncludeInactive must be set and either all
        /// three person types or none must be included, since BuildCriteriaWhereClause adds no type
        /// filter in both cases. Permission and CID/local include flags are not checked.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return (!filterByPersonType
                    && name.Length == 0
                    && recordNo.Length == 0
                    && searchNotes.Length == 0
                    && dateOfBirthSearchType == DateOfBirthSearchType.None
                    && modifiedDateSearchType == ModifiedDateSearchType.None
                    && genderList.Count == 0
                    && raceList.Count == 0
                    && eyeColorList.Count == 0
                    && hairColorList.Count == 0
                    && cidList.Count == 0
                    && category.Trim() == ""
                    && keywordList.Count == 0
                    && localEnrollmentList.Count == 0
                    && !onlyBanned
                    && includeInactive
                    && groupList.Count == 0
                    && ((includePatrons && includeSuspects && includeEmployees) || (!includePatrons && !includeSuspects && !includeEmployees)));
            }
        }

        /// <summary>
        /// Returns null when IsEmpty holds; otherwise maps only the sort order, the name and notes
        /// text, the modified-date window and the four trait lists onto the new finder, leaving
        /// record number, DOB, keywords, groups, category and the CID/local lists out.
        /// </summary>
        public SuspectFinder ToSuspectFinder()
        {
            SuspectFinder suspectFinder = new SuspectFinder();
            suspectFinder.delayedResults = true;

            if (IsEmpty)
            {
                return null;
            }
            // Newest and Oldest share the latest sort type and differ only in direction; any other
            // value leaves the finder's own sort settings.
            switch (this.SortBySearchType)
            {
                case Alravik.VisualCasino.BL.SortBySearchType.Alphabetical:
                    suspectFinder.descending = false;
                    suspectFinder.sortType = "list.sort.type.alphabetical";
                    break;
                case Alravik.VisualCasino.BL.SortBySearchType.Newest:
                    suspectFinder.descending = true;
                    suspectFinder.sortType = "list.sort.type.latest";
                    break;
                case Alravik.VisualCasino.BL.SortBySearchType.Oldest:
                    suspectFinder.descending = false;
                    suspectFinder.sortType = "list.sort.type.latest";
                    break;
            }

            //Text
            List<string> textList = new List<string>();
            // Name and notes go in together as values of one text term, appended only when at
            // least one of them is non-empty.
            if (!String.IsNullOrEmpty(name))
            {
                textList.Add(name);
            }
            if (!String.IsNullOrEmpty(searchNotes))
            {
                textList.Add(searchNotes);
            }
            if (textList.Count > 0)
            {
                suspectFinder.appendSearchText("text", textList);
            }

            // The end bound is the day after ModifiedDate, so ModifiedOn with day D gives a window
            // from D to D+1; None sets neither bound.
            switch (modifiedDateSearchType)
            {
                case ModifiedDateSearchType.ModifiedOn:
                    suspectFinder.startDate = ModifiedDate;
                    suspectFinder.endDate = ModifiedDate.AddDays(1);
                    break;
                case ModifiedDateSearchType.ModifiedOnOrAfter:
                    suspectFinder.startDate = ModifiedDate;
                    break;
                case ModifiedDateSearchType.ModifiedOnOrBefore:
                    suspectFinder.endDate = ModifiedDate.AddDays(1);
                    break;
            }

            // Unlike the text term, these four are appended even when their lists are empty.
            suspectFinder.appendSearchText("gender", genderList);
            suspectFinder.appendSearchText("race", raceList);
            suspectFinder.appendSearchText("eyes", eyeColorList);
            suspectFinder.appendSearchText("hair", hairColorList);
            return suspectFinder;
        }

        /// <summary>
        /// Builds correlated EXISTS tests against SearchPersons for date of birth, keywords and
        /// groups, joined with AND through prefixAnd, which stays empty until a first test is
        /// written so the result never starts with AND. Returns an empty string when none apply.
        /// </summary>
        private string BuildCriteriaWhereExistsClauses()
        {
            string result = "";
            // Reused below as scratch text for the keyword and group IN lists.
            string dobWhereClause = "";
            string prefixAnd = "";

            //Date of birth
            switch (dateOfBirthSearchType)
            {
                // Upper bounds are exclusive and one day past the last wanted date: Specific day D
                // gives D <= DOB < D+1, Range start S and end E gives S <= DOB < E+1.
                // ToShortDateString writes the literal in the current culture's short date format.
                case DateOfBirthSearchType.Specific:
                    dobWhereClause = "WHERE AllDobs.DOB >= " + Toolkit.QuotedStr(dateOfBirthStart.ToShortDateString())
                        + " AND AllDobs.DOB < " + Toolkit.QuotedStr(dateOfBirthStart.AddDays(1).ToShortDateString());
                    break;
                case DateOfBirthSearchType.Range:
                    dobWhereClause = "WHERE AllDobs.DOB >= " + Toolkit.QuotedStr(dateOfBirthStart.ToShortDateString())
                        + " AND AllDobs.DOB < " + Toolkit.QuotedStr(dateOfBirthEnd.AddDays(1).ToShortDateString());
                    break;
                // Open uses one bound only: the start if it isn't DateTime.MinValue, else the end;
                // with both at MinValue no DOB test is added.
                case DateOfBirthSearchType.Open:
                    if (dateOfBirthStart != DateTime.MinValue)
                    {
                        dobWhereClause = "WHERE AllDobs.DOB >= " + Toolkit.QuotedStr(dateOfBirthStart.ToShortDateString());
                    }
                    else if (dateOfBirthEnd != DateTime.MinValue)
                    {
                        dobWhereClause = "WHERE AllDobs.DOB < " + Toolkit.QuotedStr(dateOfBirthEnd.AddDays(1).ToShortDateString());
                    }                
                    break;
            }
            //If we have a daqte clause add that now.
            if (dobWhereClause.Length > 0)
            {
                // A person matches if any date of birth on its Persons row, in DatesOfBirth or on
                // an alias falls in the window; the UNION gathers all three before the filter
                // applies.
                result = result
                    + prefixAnd +
                    " EXISTS (SELECT Top 1 DOB FROM\r\n" +
                    "(SELECT Persons.DOB FROM PErsons\r\n" +
                    "WHERE SearchPersons.PersonGUID = Persons.PersonGUID \r\n" +
                    "UNION \r\n" +
                    "SELECT DatesOfBirth.BirthDate FROM DatesOfBirth\r\n" +
                    "WHERE SearchPersons.PersonGUID = DatesOfBirth.PersonGUID \r\n" +
                    "UNION \r\n" +
                    "SELECT Aliases.DOB FROM Aliases\r\n" +
                    "WHERE SearchPersons.PersonGUID = Aliases.PersonGUID \r\n" +
                    ") as AllDobs\r\n" + dobWhereClause + ") ";
                prefixAnd = "AND";
            }

            //Person Keywords
            if (keywordList.Count > 0)
            {
                dobWhereClause = "";
                foreach (String keywordText in keywordList)
                {
                    // Each quoted keyword is added to a comma-separated list; through IN, one
                    // matching keyword on the person is enough.
                    dobWhereClause = Toolkit.AddToken(dobWhereClause, Toolkit.QuotedStr(keywordText), ",");
                }
                dobWhereClause = "PersonKeywords.Keyword IN (" + dobWhereClause + ") ";
                result = result
                    + prefixAnd + " EXISTS (SELECT 1 FROM PersonKeywords WHERE SearchPersons.PersonGUID = PersonKeywords.PersonGUID AND " + dobWhereClause + ") ";
                prefixAnd = "AND";
            }

            dobWhereClause = "";
            //Person Groups
            if (groupList.Count > 0)
            {
                dobWhereClause = "";
                foreach (String groupName in groupList)
                {
                    // Groups follow the same pattern: the person needs membership in any one
                    // listed group.
                    dobWhereClause = Toolkit.AddToken(dobWhereClause, Toolkit.QuotedStr(groupName), ",");
                }
                dobWhereClause = "PersonGroups.GroupName IN (" + dobWhereClause + ") ";
                result = result
                    + prefixAnd + " EXISTS (SELECT 1 FROM PersonGroups WHERE SearchPersons.PersonGUID = PersonGroups.PersonGUID AND " + dobWhereClause + ") ";
                prefixAnd = "AND";
            }


            return result;
        }

        /// <summary>
        /// Returns the WHERE body without the keyword, using SearchPersons as the row alias; each
        /// applied criterion adds one condition joined with AND, and parts containing OR are
        /// parenthesized so the ANDs bind around them.
        /// </summary>
        public string BuildCriteriaWhereClause()
        {
            string result = "";
            string clause;

            //If Criteria entered, create the where clause for the search
            if (name.Length != 0)
            {
                string connectorProgressive = " AND ";
                if (orName)
                {
                    connectorProgressive = " OR ";
                }
                clause = "";
                // Splitting on space, comma, newline and tab yields empty tokens for repeated
                // separators, which are skipped; each token must appear in first, middle or last
                // name. E.g. "Ann Lee" with OrName false needs both tokens to match, with OrName
                // true either one.
                foreach (string searchToken in name.Split(new char[] { ' ', ',', '\n', '\t' }))
                {
                    if (searchToken.Length != 0)
                    {
                        //Criteria exists for the search, append the WHERE clause to the SQL
                        string name = Toolkit.QuotedStr("%" + searchToken + "%");
                        // ~tablename~ is a placeholder replaced below so the same test runs
                        // against SearchPersons and Aliases.
                        string progressive = "(~tablename~.FirstName LIKE " + name
                            + " OR ~tablename~.MiddleName LIKE " + name
                            + " OR ~tablename~.LastName LIKE " + name + ")";
                        clause = Toolkit.AddToken(clause, progressive, connectorProgressive);
                    }
                }

                // If every token was empty, e.g. a name of only spaces and commas, 1 = 0 makes the
                // name test match nothing rather than everything.
                clause = clause.Length > 0 ? " (" + clause + ") " : " (1 = 0) ";
                string searchAliasesClause = clause.Replace("~tablename~", "SearchPersons");
                // The person matches through its own names or through any alias row whose names
                // pass the same token test.
                searchAliasesClause = searchAliasesClause + " OR EXISTS (\r\n"
                    + "    SELECT FirstName \r\n"
                    + "    FROM Aliases\r\n"
                    + "    WHERE Aliases.PersonGuid = SearchPersons.PersonGuid\r\n"
                    + "    AND " + clause.Replace("~tablename~", "Aliases")
                    + "\r\n)";
                result = Toolkit.AddToken(result, "(" + searchAliasesClause + ")", "AND ");
            }
            if (recordNo.Length != 0)
            {
                // PersonID must equal the input exactly, while AccountNumber and EmployeeNumber
                // use LIKE without added %, so they match partially only if the user types
                // wildcards; the casts let text be compared whatever the column type.
                clause = "(CAST(SearchPersons.PersonID AS varchar(50)) = " + SQLUtils.ToQuotedString(recordNo)
                    + "\r\nOR CAST(SearchPersons.AccountNumber AS varchar(50)) LIKE " + SQLUtils.ToQuotedString(recordNo)
                    + "\r\nOR CAST(SearchPersons.EmployeeNumber AS varchar(50)) LIKE " + SQLUtils.ToQuotedString(recordNo)
                    + "\r\n)";
                result = Toolkit.AddToken(result, clause, "AND ");
            }
            if (searchNotes.Length != 0)
            {
                // Notes text is searched anywhere in comment, address, phone, email, license and
                // SSN columns; the outer parentheses added below keep these ORs apart from the
                // surrounding ANDs.
                clause = "(SearchPersons.PhysicalComments LIKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")";
                clause = clause
                    + "OR (SearchPersons.PhysicalCommentsOld LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.AddressStreet LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.AddressCity LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.AddressStateProvince LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.AddressZipcode LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.AddressCountry LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.PhoneNumber LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.Email LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.Licensenumber LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.LicenseStateProvince LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.LicenseCountry LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")"
                    + "OR (SearchPersons.SSN LiKE " + Toolkit.QuotedStr("%" + searchNotes + "%") + ")";
                result = Toolkit.AddToken(result, "(" + clause + ")", "AND ");
            }
            if (filterByPersonType)
            {
                clause = "SearchPersons.PersonType = " + SQLUtils.ToQuotedString(personType.ToString());
                // Choosing Patron or Suspect also admits Suspect rows, so Patron matches both
                // Patron and Suspect; any other type matches only itself.
                if (personType == PersonType.Patron || personType == PersonType.Suspect)
                    clause = "(" + clause + " OR SearchPersons.PersonType = 'Suspect')";
                result = Toolkit.AddToken(result, clause, "AND ");
            }

            // Same half-open day windows as the DOB test: ModifiedOn day D keeps D <=
            // LastModifiedDate < D+1, and OnOrBefore uses < D+1 so edits during day D still count.
            // The default case empties clause so nothing is added.
            switch (modifiedDateSearchType)
            {
                case ModifiedDateSearchType.ModifiedOn:
                    clause = "SearchPersons.LastModifiedDate >= " + Toolkit.QuotedStr(modifiedDate.ToShortDateString())
                        + " AND SearchPersons.LastModifiedDate < " + Toolkit.QuotedStr(modifiedDate.AddDays(1).ToShortDateString());
                    break;
                case ModifiedDateSearchType.ModifiedOnOrAfter:
                    clause = "SearchPersons.LastModifiedDate >= " + Toolkit.QuotedStr(modifiedDate.ToShortDateString());
                    break;
                case ModifiedDateSearchType.ModifiedOnOrBefore:
                    clause = "SearchPersons.LastModifiedDate < " + Toolkit.QuotedStr(modifiedDate.AddDays(1).ToShortDateString());
                    break;
                default:
                    clause = "";
                    break;
            }

            if (clause.Length > 0)
            {
                result = Toolkit.AddToken(result, clause, "AND ");
            }

            clause = "";
            // Each trait list becomes an IN test on its own column; clause is reset before each
            // list, and an empty list adds nothing.
            foreach (string gender in genderList)
            {
                clause = Toolkit.AddToken(clause, Toolkit.QuotedStr(gender), ",");
            }
            if (clause.Length != 0)
            {
                clause = "SearchPersons.Gender IN (" + clause + ") ";
                result = Toolkit.AddToken(result, clause, "AND ");
            }

            clause = "";
            foreach (string race in raceList)
            {
                clause = Toolkit.AddToken(clause, Toolkit.QuotedStr(race), ",");
            }
            if (clause.Length != 0)
            {
                clause = "SearchPersons.Race IN (" + clause + ") ";
                result = Toolkit.AddToken(result, clause, "AND ");
            }

            clause = "";
            foreach (string eyeColor in eyeColorList)
            {
                clause = Toolkit.AddToken(clause, Toolkit.QuotedStr(eyeColor), ",");
            }
            if (clause.Length != 0)
            {
                clause = "SearchPersons.EyeColor IN (" + clause + ") ";
                result = Toolkit.AddToken(result, clause, "AND ");
            }

            clause = "";
            foreach (string hairColor in hairColorList)
            {
                clause = Toolkit.AddToken(clause, Toolkit.QuotedStr(hairColor), ",");
            }
            if (clause.Length != 0)
            {
                clause = "SearchPersons.HairColor IN (" + clause + ") ";
                result = Toolkit.AddToken(result, clause, "AND ");
            }

            clause = "";
            // CID and local enrollment entries share one Category IN list, so a row in any listed
            // category of either kind matches.
            foreach (string id in cidList)
            {
                clause = Toolkit.AddToken(clause, Toolkit.QuotedStr(id), ",");
            }

            foreach (string id in localEnrollmentList)
            {
                clause = Toolkit.AddToken(clause, Toolkit.QuotedStr(id), ",");
            }

            if (clause.Length != 0)
            {
                clause = "SearchPersons.Category IN (" + clause + ") ";
                result = Toolkit.AddToken(result, clause, "AND ");
            }

            // With only local entries CID rows are excluded, with only CID entries non-CID rows
            // are excluded; with both or neither, IsCID is not restricted here.
            if (localEnrollmentList.Count > 0 && cidList.Count == 0)
            {
                result = Toolkit.AddToken(result, "SearchPersons.IsCID = 0", "AND ");
            }
            else if (localEnrollmentList.Count == 0 && cidList.Count > 0)
            {
                result = Toolkit.AddToken(result, "SearchPersons.IsCID = 1", "AND ");
            }

            // This exact Category test is ANDed with the IN list above, so a row must pass both
            // when both are given.
            if (category.Trim() != "")
            {
                clause = "SearchPersons.Category = " + SQLUtils.ToQuotedString(category);
                result = Toolkit.AddToken(result, clause, "AND ");
            }

            //Types
            if (includeEmployees || includePatrons || includeSuspects)
            {
                // Each unchecked person type is excluded; with all three unchecked the enclosing
                // test fails and no type filter is added, the same as all checked.
                if (!includeEmployees)
                {
                    result = Toolkit.AddToken(result,
                        "SearchPersons.PersonType <> " + SQLUtils.ToQuotedString(PersonType.Employee.ToString()), "AND ");
                }
                if (!includePatrons)
                {
                    result = Toolkit.AddToken(result,
                        "SearchPersons.PersonType <> " + SQLUtils.ToQuotedString(PersonType.Patron.ToString()), "AND ");
                }
                if (!includeSuspects)
                {
                    result = Toolkit.AddToken(result,
                        "SearchPersons.PersonType <> " + SQLUtils.ToQuotedString(PersonType.Suspect.ToString()), "AND ");
                }
            }

            //Banned
            if (onlyBanned)
            {
                // Banned means permanently banned, or temp banned while TempBannedDate+1 is still
                // later than GetDate(); ISNULL treats missing flags as not banned.
                result = Toolkit.AddToken(result,
                    "(ISNULL(SearchPersons.IsPermanentlyBanned, 0) <> 0 OR (ISNULL(SearchPersons.IsTempBanned, 0) <> 0 AND SearchPersons.TempBannedDate+1 > GetDate()))", "AND ");
            }

            //Not Inactive
            if (!includeInactive)
            {
                // Inactive rows are dropped unless IncludeInactive is set.
                result = Toolkit.AddToken(result,
                    "SearchPersons.IsActive <> 0", " AND ");
            }

            //Clearance groups
            string groupClause = ClearanceGroup.GetClearanceWhere("Person", "SearchPersons", false);
            // The earlier conditions are parenthesized before the clearance clause is ANDed on, so
            // it applies to all of them together.
            if (groupClause != "")
            {
                if (result != "")
                {
                    result = Toolkit.AddToken("(" + result + ")", groupClause, " AND\r\n");
                }
                else
                {
                    result = Toolkit.AddToken("", groupClause, " AND\r\n");
                }
            }

            //Check Local/CID perms
            if (!hasPatronsLocalSearchPermission || (!includeLocal && includeCIDs))
            {
                // Missing local permission or a CID-only choice limits results to CID rows, and
                // the check below does the opposite; both can fire, e.g. with neither permission
                // granted, as by default, which adds IsCID = 1 and IsCID = 0 and lets no row
                // match.
                result = Toolkit.AddToken(result, "SearchPersons.IsCID = 1", " AND\r\n");
            }
            if (!hasPatronsCIDSearchPermission || (includeLocal && !includeCIDs))
            {
                result = Toolkit.AddToken(result, "SearchPersons.IsCID = 0", " AND\r\n");
            }

            //Where exists
            string criteriaWhereExistsClauses = BuildCriteriaWhereExistsClauses();
            // The EXISTS tests are wrapped in parentheses and ANDed on last.
            if (criteriaWhereExistsClauses != "")
            {
                result = Toolkit.AddToken(result, "(" + criteriaWhereExistsClauses + ")", "AND ");
            }


            return result;
        }

        /// <summary>
        /// Will build an order clause for the vertical searches.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="descending"></param>
        /// <returns></returns>
        public string BuildOrderClause(String table, bool descending)
        {
            // Uses this instance's sort setting.
            return BuildOrderClause(sortBySearchType, table, descending);
        }

        //Will build an order clause for any table and column.
        public static string BuildOrderClause(SortBySearchType sortBySearchType, String table, bool descending)
        {
            // For Newest the descending flag is inverted: Newest on table SP with descending false
            // yields ORDER BY SP.LastModifiedDate DESC, while Oldest uses the flag directly. Other
            // values sort by LastName then FirstName, both flipped by the flag; an empty table
            // leaves columns unqualified.
            string result = "ORDER BY ";
            switch (sortBySearchType)
            {
                case SortBySearchType.Newest:
                    if (table.Length != 0)
                    {
                        result += table + ".";
                    }
                    result += "LastModifiedDate ";
                    if (!descending)
                    {
                        result += "DESC ";
                    }
                    break;
                case SortBySearchType.Oldest:
                    if (table.Length != 0)
                    {
                        result += table + ".";
                    }
                    result += "LastModifiedDate ";
                    if (descending)
                    {
                        result += "DESC ";
                    }
                    break;
                default:
                    if (table.Length != 0)
                    {
                        result += table + ".";
                    }
                    result += "LastName ";
                    if (descending)
                    {
                        result += "DESC ";
                    }
                    result += ", ";
                    if (table.Length != 0)
                    {
                        result += table + ".";
                    }
                    result += "FirstName ";
                    if (descending)
                    {
                        result += "DESC ";
                    }
                    break;
            }

            return result;
        }

        public static string DateOfBirthSearchTypeToName(DateOfBirthSearchType dateOfBirthSearchType)
        {
            // Values with no case here, None included, show as "None".
            switch (dateOfBirthSearchType)
            {
                case DateOfBirthSearchType.Range:
                    return "Date Range";
                case DateOfBirthSearchType.Specific:
                    return "Specific Date";
                case DateOfBirthSearchType.Open:
                    return "Open";
            }
            return "None";
        }

        public static void InitDateOfBirthSearchTypeComboBox(ComboBox comboBox, bool excludeOpen)
        {
            // Items are cleared first, then one item per enum value is added in Enum.GetValues
            // order, which follows the underlying values; excludeOpen drops only Open.
            comboBox.Items.Clear();
            foreach (DateOfBirthSearchType value in Enum.GetValues(typeof(DateOfBirthSearchType)))
            {
                if (value == DateOfBirthSearchType.Open && excludeOpen)
                {
                    continue;
                }
                comboBox.Items.Add(new ComboBoxItem(DateOfBirthSearchTypeToName(value), value));
            }
        }

        public static string ModifiedDateSearchTypeToName(ModifiedDateSearchType modifiedDateSearchType)
        {
            switch (modifiedDateSearchType)
            {
                case ModifiedDateSearchType.ModifiedOn:
                    return "Modified On";
                case ModifiedDateSearchType.ModifiedOnOrAfter:
                    return "Modified On or After";
                case ModifiedDateSearchType.ModifiedOnOrBefore:
                    return "Modified On or Before";
            }
            return "None";
        }

        public static void InitModifiedDateSearchTypeComboBox(ComboBox comboBox)
        {
            // Same refill as the DOB box with no value skipped, so None is offered too.
            comboBox.Items.Clear();
            foreach (ModifiedDateSearchType value in Enum.GetValues(typeof(ModifiedDateSearchType)))
            {
                comboBox.Items.Add(new ComboBoxItem(ModifiedDateSearchTypeToName(value), value));
            }
        }

        public static string SortBySearchTypeToName(SortBySearchType sortBySearchType)
        {
            // The enum member name is shown as it is.
            return sortBySearchType.ToString();
        }

        public static void InitSortBySearchTypeComboBox(ComboBox comboBox)
        {
            comboBox.Items.Clear();
            foreach (SortBySearchType value in Enum.GetValues(typeof(SortBySearchType)))
            {
                comboBox.Items.Add(new ComboBoxItem(SortBySearchTypeToName(value), value));
            }
        }
    }
}
