/*
 * Holds the results of a face search and turns them, one page at a time, into Person objects.
 * Results live either in a ResultList of scored entries, where a null source marks a local entry
 * keyed by a packed 64-bit id and a non-null source holds "sourceName~id" for a remote one, or in
 * a plain list of FaceSearchPersonKey. When both are set, the ResultList takes precedence in
 * ResultCount, RemovePerson and FetchPersonList. Merge and MergeResultListMap combine results from
 * several searches or sources before paging. FetchPersonList picks the page window, loads local
 * persons from SearchPersons with SQL and remote persons through a SuspectFinder per source
 * connection, then sorts them.
 */
namespace Alravik.VisualCasino.BL {
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using static Renronia.Toolkit;
    using Alravik.VisualCasino.SinClient7;
    using Alravik.VisualCasino.SinClient7.BL;
    using Alravik.VisualCasino.SinClient7.BL.Finders;
    using Alravik.VisualCasino.SourceFoundationSDK8_4;
    using GalnoBex.Logging;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Page is 1-based and must be set together with PageSize before FetchPersonList, which returns
    /// null for page 0 or for a page beyond PageCount.
    /// </summary>
    public class FaceSearchData : IDisposable {
        //fields
        private IsolatedFace faceData;
        private DemographicSearchData demographicSearchData;
        private uint page;
        private uint pageSize;
        private List<FaceSearchPersonKey> faceSearchPersonKeyList;
        private ResultList resultListManaged;
        /// <summary>
        /// Remote results grouped by source name; they play no part in paging until
        /// MergeResultListMap folds them into ResultListManaged.
        /// </summary>
        public Dictionary<string, List<ScoreMap>> ResultListMap { get; set; }

        //properties
        public IsolatedFace FaceData {
            get { return faceData; }
            set { faceData = value; }
        }
        public DemographicSearchData DemographicSearchData {
            get { return demographicSearchData; }
            set { demographicSearchData = value; }
        }
        public uint Page {
            get { return page; }
            set { page = value; }
        }
        public uint PageSize {
            get { return pageSize; }
            set { pageSize = value; }
        }
        public uint PageCount {
            // Rounds up so that a partial last page counts: 45 results with a page size of 20 give
            // ceil(2.25) = 3 pages.
            get { return (uint)Math.Ceiling((double)ResultCount / (double)pageSize); }
        }
        public uint ResultCount {
            get {
                uint count = 0;

                // The result list is checked first, so a key list set at the same time is ignored
                // when counting.
                if (resultListManaged != null) {
                    count = (uint)resultListManaged.Count;
                }
                else if (faceSearchPersonKeyList != null) {
                    count = (uint)faceSearchPersonKeyList.Count;
                }
                else {
                    count = 0;
                }
                return count;
            }
        }
        private uint ResultCountFromSource {
            get {
                uint resultCount = 0;

                // Adds up the entry count of every source in the map; sources holding 3 and 4
                // entries give 7.
                if (ResultListMap != null) {
                    foreach (string source in this.ResultListMap.Keys) {
                        resultCount = resultCount + (uint)this.ResultListMap[source].Count;
                    }
                }

                return resultCount;
            }
        }
        public List<FaceSearchPersonKey> FaceSearchPersonKeyList {
            get { return faceSearchPersonKeyList; }
            set { faceSearchPersonKeyList = value; }
        }
        public ResultList ResultListManaged {
            get { return resultListManaged; }
            set { resultListManaged = value; }
        }

        //finalizer
        ~FaceSearchData() { Dispose(false); }

        //methods
        protected virtual void Dispose(bool disposing) {
            // References are only dropped here. Called with false from the finalizer, so on that
            // path only the key list reference is cleared.
            if (disposing && resultListManaged != null) {
                resultListManaged = null;
            }
            faceSearchPersonKeyList = null;
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// With a result list, removal is by personId cast to uint and personGuid is ignored;
        /// otherwise only the first key with a matching PersonGuid is removed and personId is
        /// ignored.
        /// </summary>
        public void RemovePerson(Guid personGuid, int personId) {
            if (resultListManaged != null) {
                resultListManaged.RemoveScore((uint)personId);
            }
            else {
                FaceSearchPersonKey faceSearchPersonKey = null;
                foreach (FaceSearchPersonKey faceSearchPersonKeyCollection in faceSearchPersonKeyList) {
                    if (faceSearchPersonKeyCollection.PersonGuid.Equals(personGuid)) {
                        faceSearchPersonKey = faceSearchPersonKeyCollection;
                        break;
                    }
                }
                if (faceSearchPersonKey != null) {
                    faceSearchPersonKeyList.Remove(faceSearchPersonKey);
                }
            }
        }

        public List<Person> FetchPersonList(List<SinConnection2> sinConnections, DbConnection connection, bool fetchImage, bool hasFaceScores) {
            // page and PageCount are unsigned, so page 0 fails this test before (page - 1) *
            // pageSize is ever computed.
            if (page > 0 && page <= PageCount) {
                List<Person> personList = null;
                if (resultListManaged != null) {
                    bool frDatabaseUptodate = false;

                    if (hasFaceScores) {
                        // Check FacialRecognitionEx.frDatabaseUpToDate to determine if the FR Logger is running. 
                        try {
                            // Type.GetType returns null when the type cannot be found; a missing
                            // field, a value that is not a bool, or any exception all leave the
                            // flag false.
                            var type = Type.GetType("Alravik.VisualCasino.BL.FacialRecognitionEx, PelriTroUI");
                            if (type != null) {
                                // Target the private static field
                                var field = type.GetField("frDatabaseUptodate",
                                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

                                if (field != null) {
                                    object value = field.GetValue(null); // null because it's static
                                    if (value is bool b) {
                                        frDatabaseUptodate = b;
                                    }
                                }
                            }
                        }
                        catch {
                            frDatabaseUptodate = false;
                        }
                    }
                    // Each kept entry is copied into a fresh ResultList so the static overload
                    // sees only this page; AddScore for local entries and AppendScore for remote
                    // ones mirror how they were stored.
                    ResultList resultListManagedPerPage = new ResultList();
                    try {
                        int perPassResultCount = 0;

                        // The page covers indexes (page - 1) * pageSize up to page * pageSize, so
                        // skipped entries leave the page shorter. For example, page 2 with size 20
                        // reads indexes 20 to 39.
                        for (uint i = (page - 1) * pageSize; perPassResultCount < pageSize && i < page * pageSize && i < resultListManaged.Count; i++) {
                            UInt64 personId, transactionId;
                            String source;
                            float score = 0;
                            int originalSortScore = 0;
                            resultListManaged.GetScore((int)i, out personId, out transactionId, out source, out score, out originalSortScore);

                            // With face scores, remote entries are always kept while local ones
                            // are kept only when frDatabaseUptodate is true; without face scores
                            // every entry in the window is kept.
                            if (!hasFaceScores ||  (source != null || frDatabaseUptodate)) {
                                if (source == null) {
                                    resultListManagedPerPage.AddScore(personId, transactionId, score, originalSortScore);
                                }
                                else {
                                    resultListManagedPerPage.AppendScore(source, score, originalSortScore);
                                }

                                perPassResultCount++;
                            }
                        }

                        personList = FetchPersonList(sinConnections, connection, resultListManagedPerPage, hasFaceScores);
                    }
                    finally {
                        resultListManagedPerPage = null;
                    }
                }
                else if (this.faceSearchPersonKeyList != null) {
                    // Same window arithmetic as the result-list branch: with 45 keys, size 20 and
                    // page 3, startIndex is 40 and count is min(20, 5) = 5.
                    int startIndex = ((int)page - 1) * (int)pageSize;
                    int count = (int)Math.Min(pageSize, faceSearchPersonKeyList.Count - startIndex);

                    if (count > 0) {
                        List<FaceSearchPersonKey> faceSearchPersonKeyListPerPage = faceSearchPersonKeyList.GetRange(startIndex, count);

                        // This branch reads its sort type from DemographicSearchData, so that
                        // property must be set whenever only the key list holds results.
                        personList = FetchPersonList(connection, faceSearchPersonKeyListPerPage, this.DemographicSearchData.SortBySearchType);
                    }
                }

                // Images are loaded with one query per person after the page's list is built.
                if (fetchImage) {
                    foreach (Person person in personList) {
                        person.TemplateImage = TemplateImage.FetchTemplateImageByPersonGuid(connection, person.RecordID, 500);
                    }
                }
                return personList;
            }
            return null;
        }

        /// <summary>
        /// Loads the persons for the given keys in one query; row order comes from BuildOrderClause
        /// for sortBySearchType, not from the order of the keys, and an empty key list returns an
        /// empty list without querying.
        /// </summary>
        public static List<Person> FetchPersonList(DbConnection connection, List<FaceSearchPersonKey> faceSearchPersonKeyList, SortBySearchType sortBySearchType) {
            //get results ClaimantId
            List<Person> personList = new List<Person>();
            if (faceSearchPersonKeyList.Count > 0) {
                string strClaimantId = string.Empty;
                foreach (FaceSearchPersonKey faceSearchPersonKey in faceSearchPersonKeyList) {
                    // Each key's GUID is quoted and joined with commas to form the IN list.
                    strClaimantId = AddToken(strClaimantId, GuidToQuotedStr(faceSearchPersonKey.PersonGuid), ",");
                }

                string cmdTxt = "SELECT "
                    + "SearchPersons.*,  \r\n"
                    + "'' as KeywordSummary, \r\n"
                    + "'' as GroupSummary \r\n"
                    + "FROM SearchPersons \r\n"
                    + "WHERE SearchPersons.PersonGUID IN (" + strClaimantId + ") " + DemographicSearchData.BuildOrderClause(sortBySearchType, "SearchPersons", false);
                DbCommand cmd = connection.CreateCommand();
                cmd.CommandText = cmdTxt;

                try {
                    // The nested finally blocks dispose the reader before the command, even when
                    // reading a row throws.
                    DbDataReader reader = cmd.ExecuteReader();
                    try {
                        while (reader.Read()) {
                            Person person = new Person();
                            person.SetPropertiesWithReader(reader);
                            personList.Add(person);
                        }
                    }
                    finally {
                        reader.Dispose();
                    }
                }
                finally {
                    cmd.Dispose();
                }
            }
            return personList;
        }
        
        /// <summary>
        /// Resolves a ResultList into persons: local entries are fetched from SearchPersons in one
        /// query, remote entries are fetched per source through a SuspectFinder on the matching
        /// connection, and the combined list is sorted with PersonScoreComparer at the end.
        /// </summary>
        public static List<Person> FetchPersonList(List<SinConnection2> sinConnections, DbConnection connection, ResultList resultManagedList, bool hasFaceData) {
            //get results ClaimantId
            List<Person> personList = new List<Person>();

            Dictionary<string, SuspectFinder> sourceSearchPersonsFinderMap = new Dictionary<string, SuspectFinder>();

            // Score and sort-score lookups, keyed by DatabaseId and PersonId concatenated as text
            // for local entries and by the remote id for remote ones; for a key seen twice, the
            // first entry's values are kept.
            Dictionary<string, float> personIdScoreMapping = new Dictionary<string, float>();
            Dictionary<string, int> sortScoreMapping = new Dictionary<string, int>();


            bool fetchFromLocal = false;
            bool fetchFromRemote = false;

            if (resultManagedList.Count > 0) {
                string strPersonId = string.Empty;
                string strDatabaseId = string.Empty;
                for (int i = 0; i < resultManagedList.Count; i++) {
                    UInt64 personIdTransactionId, transactionId;
                    String source;
                    float score;
                    int originalSortScore;
                    resultManagedList.GetScore(i, out personIdTransactionId, out transactionId, out source, out score, out originalSortScore);

                    if (source == null) {
                        fetchFromLocal = true;

                        UInt32 PersonId, DatabaseId;
                        // SplitUInt64 unpacks the stored 64-bit value into the database id and the
                        // person id that the local query filters on.
                        FRUtilMethods.SplitUInt64(personIdTransactionId, out DatabaseId, out PersonId);
                        if (!personIdScoreMapping.ContainsKey(DatabaseId.ToString() + PersonId.ToString())) {
                            personIdScoreMapping.Add(DatabaseId.ToString() + PersonId.ToString(), score);
                        }


                        if (!sortScoreMapping.ContainsKey(DatabaseId.ToString() + PersonId.ToString())) {
                            sortScoreMapping.Add(DatabaseId.ToString() + PersonId.ToString(), originalSortScore);
                        }

                        strPersonId = AddToken(strPersonId, PersonId.ToString(), ",");
                        strDatabaseId = AddToken(strDatabaseId, DatabaseId.ToString(), ",");
                    }
                    else {
                        fetchFromRemote = true;

                        string source_ = "";
                        string person7Id = "";
                        // A remote entry's source has the form "sourceName~id", the same form
                        // MergeResultListMap writes; splitting "A~17" gives source "A" and id
                        // "17".
                        string[] tokens = source.Split(new string[] { "~" }, StringSplitOptions.None);
                        source_ = tokens[0];
                        person7Id = tokens[1];


                        if (!personIdScoreMapping.ContainsKey(person7Id)) {
                            personIdScoreMapping.Add(person7Id, score);
                        }

                        if (!sortScoreMapping.ContainsKey(person7Id)) {
                            sortScoreMapping.Add(person7Id, originalSortScore);
                        }

                        // One SuspectFinder collects every id for a source, so each source is
                        // searched once however many of its entries appear.
                        if (!sourceSearchPersonsFinderMap.ContainsKey(source_)) {
                            SuspectFinder sourceSearchPersonsFinder = new SuspectFinder();
                            sourceSearchPersonsFinderMap.Add(source_, sourceSearchPersonsFinder);
                        }

                        if (sourceSearchPersonsFinderMap[source_].idList == null) {
                            sourceSearchPersonsFinderMap[source_].idList = new List<string>();
                        }

                        sourceSearchPersonsFinderMap[source_].AddIdListMerged(person7Id);
                        
                    }
                }

                if (fetchFromLocal) {
                    string cmdTxt = "SELECT SearchPersons.*, \r\n"
                    + "'' as KeywordSummary, \r\n"
                    + "'' as GroupSummary \r\n"
                    + "FROM SearchPersons \r\n"
                    + "    --INNER JOIN IDRecords \r\n" //int JOIN is really inefficient in this case
                    + "    --ON SearchPersons.PersonGUID = IDRecords.PersonGUID \r\n" //int JOIN is really inefficient in this case
                    + "    WHERE SearchPersons.PersonID IN (" + strPersonId + ") \r\n"
                    + "    AND SearchPersons.CreatedByCustomerId IN (" + strDatabaseId + ") ";

                    DbCommand cmd = connection.CreateCommand();
                    cmd.CommandText = cmdTxt;

                    try {
                        DbDataReader reader = cmd.ExecuteReader();
                        try {
                            while (reader.Read()) {
                                Person person = new Person();
                                person.SetPropertiesWithReader(reader);

                                // Matches on PersonId and DatabaseId. The first matching entry
                                // wins. A row with no match is a pairing that was not asked for,
                                // and is left out.
                                bool matched = false;
                                // Scans the whole result list for every returned row, so the cost
                                // grows with rows times entries.
                                for (int i = 0; i < resultManagedList.Count; i++) {
                                    UInt64 personIdTransactionId, transactionId;
                                    String source;
                                    float score;
                                    int originalSortScore;
                                    resultManagedList.GetScore(i, out personIdTransactionId, out transactionId, out source, out score, out originalSortScore);

                                    UInt32 PersonId, DatabaseId;
                                    FRUtilMethods.SplitUInt64(personIdTransactionId, out DatabaseId, out PersonId);

                                    if ((int)PersonId == person.PersonId && (int)DatabaseId == person.CreatedByCustomerId) {

                                        // Local persons get the fixed prefix "Local", while remote
                                        // ones get Source.GetDisplay of their source name.
                                        person.ScorePrefix = "Local";
                                        person.Score = score;
                                        person.SortScore = originalSortScore;
                                        matched = true;
                                        break;
                                    }
                                }

                                if (matched) {
                                    personList.Add(person);
                                }
                            }
                        }
                        finally {
                            reader.Dispose();
                        }
                    }
                    finally {
                        cmd.Dispose();
                    }
                }

                if (fetchFromRemote) {
                    Dictionary<string, Dictionary<string, Person>> sourcePersonIdPersonMap = new Dictionary<string, Dictionary<string, Person>>();
                    foreach (string source in sourceSearchPersonsFinderMap.Keys) {
                        foreach (SinConnection2 sinConnection in sinConnections) {
                            // Source names match connection names without regard to case; a source
                            // with no matching connection yields no persons, and if two
                            // connections match, the later one's results replace the earlier ones.
                            if (sinConnection.SourceName.Equals(source, StringComparison.OrdinalIgnoreCase)) {
                                List<Suspect> suspectsFoundSourceList = sourceSearchPersonsFinderMap[source].search(sinConnection);
                                Dictionary<string, Person> person7IdPersonMap = new Dictionary<string, Person>();

                                foreach (Suspect suspect in suspectsFoundSourceList) {
                                    Person person = Person.ImportFromVC7(suspect, source);

                                    person.ScorePrefix = Source.GetDisplay(source);

                                    if (personIdScoreMapping != null && sortScoreMapping != null) {
                                        try {
                                            // A suspect whose id has no score entry throws
                                            // KeyNotFoundException here; it is logged at Debug
                                            // level and left out of the page.
                                            person.Score = personIdScoreMapping[person.Suspect7Id];
                                            person.SortScore = sortScoreMapping[person.Suspect7Id];

                                            person7IdPersonMap[person.Suspect7Id] = person;
                                        } catch (Exception ex) {
                                            ApplicationLogs.AddLog("FaceSearchData", ex.Message + ":" + ex.StackTrace, LogLevel.Debug);
                                        }

                                    }
                                }

                                sourcePersonIdPersonMap[source] = person7IdPersonMap;
                            }
                        }
                    }

                    // Remote persons are added in result-list order, not in the order the searches
                    // returned them; removing each one after use means an id listed twice is added
                    // only once.
                    for (int i = 0; i < resultManagedList.Count; i++) {
                        UInt64 personIdTransactionId, transactionId;
                        String source;
                        float score;
                        int originalSortScore;

                        resultManagedList.GetScore(i, out personIdTransactionId, out transactionId, out source, out score, out originalSortScore);

                        if (source != null) {
                            string source_ = "";
                            string person7Id = "";
                            string[] tokens = source.Split(new string[] { "~" }, StringSplitOptions.None);
                            source_ = tokens[0];
                            person7Id = tokens[1];

                            if (sourcePersonIdPersonMap.ContainsKey(source_)) {
                                if (sourcePersonIdPersonMap[source_].ContainsKey(person7Id)) {
                                    Person person = sourcePersonIdPersonMap[source_][person7Id];
                                    personList.Add(person); 
                                    sourcePersonIdPersonMap[source_].Remove(person7Id);

                                   
                                }
                            }
                        }

                    }


                }
            }

            // The sort runs over local and remote persons together, so the insertion order built
            // above does not survive; the comparer receives the negation of hasFaceData.
            personList.Sort(new PersonScoreComparer(!hasFaceData));
            return personList;
        }

        /// <summary>
        /// When this object has no key list it takes the other object's list by reference, so later
        /// changes to either are shared. Otherwise keys whose PersonGuid is already present are
        /// skipped; because incoming keys are checked only against the existing list, a GUID
        /// repeated within the incoming list is added each time.
        /// </summary>
        private void MergePersons(FaceSearchData newFaceSearchData) {
            if (faceSearchPersonKeyList == null) {
                faceSearchPersonKeyList = newFaceSearchData.faceSearchPersonKeyList;
            }
            else {
                if (newFaceSearchData.faceSearchPersonKeyList != null) {
                    List<FaceSearchPersonKey> faceSearchPersonKeys = new List<FaceSearchPersonKey>();
                    foreach (FaceSearchPersonKey faceSearchPersonKey1 in newFaceSearchData.faceSearchPersonKeyList) {
                        bool containKey = false;
                        foreach (FaceSearchPersonKey faceSearchPersonKey2 in faceSearchPersonKeyList) {
                            if (faceSearchPersonKey1.PersonGuid.Equals(faceSearchPersonKey2.PersonGuid)) {
                                containKey = true;
                                break;
                            }
                        }
                        if (!containKey) {
                            faceSearchPersonKeys.Add(faceSearchPersonKey1);
                        }
                    }
                    faceSearchPersonKeyList.AddRange(faceSearchPersonKeys);
                }
            }
        }

        /// <summary>
        /// Key lists are merged first, then result lists: a missing result list takes the other's
        /// by reference, otherwise each incoming entry goes through the local or remote MergeScore
        /// overload according to whether its source is null.
        /// </summary>
        internal void Merge(FaceSearchData newFaceSearchData, float minScore) {
            MergePersons(newFaceSearchData);

            //merge resultList
            if (resultListManaged == null) {
                resultListManaged = newFaceSearchData.resultListManaged;
            }
            else {
                for (int i = 0; i < newFaceSearchData.resultListManaged.Count; i++) {
                    UInt64 personId;
                    UInt64 transactionId;
                    string source;
                    float score;
                    int originalSortScore;

                    newFaceSearchData.resultListManaged.GetScore(i, out personId, out transactionId, out source, out score, out originalSortScore);

                    if (source == null) {
                        resultListManaged.MergeScore(personId, transactionId, score, originalSortScore);
                    }
                    else {
                        resultListManaged.MergeScore(source, score, originalSortScore);
                    }
                }
            }

            if (resultListManaged != null && resultListManaged.Count > 0) {
                IsolatedFace notUsed = FaceData;
            }
        }

        /// <summary>
        /// Rebuilds the result list by interleaving entries round-robin: each round takes the next
        /// local entry, then the next entry of each remote source in sorted name order, until all
        /// are used. Remote entries already in the result list are dropped and replaced by those
        /// from ResultListMap, which must be non-null.
        /// </summary>
        internal void MergeResultListMap() {
            if (resultListManaged == null) {
                resultListManaged = new ResultList();
            }

            // Prepare Local results
            var local = new List<LocalResult>();
            for (int i = 0; i < resultListManaged.Count; i++) {
                UInt64 personId, transactionId;
                string source; float score; int originalSortScore;
                resultListManaged.GetScore(i, out personId, out transactionId, out source, out score, out originalSortScore);
                if (source == null) {
                    local.Add(new LocalResult { PersonId = personId, TransactionId = transactionId, Score = score, OriginalSortScore = originalSortScore });
                }
                
            }


            // Sorting the source names makes the interleaving order independent of the
            // dictionary's enumeration order.
            var keys = new List<string>(ResultListMap.Keys);
            keys.Sort();
            var remote = new List<List<RemoteResult>>();
            foreach (string source in keys) {
                var list = ResultListMap[source];
                var mapped = new List<RemoteResult>();
                foreach (var sm in list) {
                    mapped.Add(new RemoteResult {
                        Source = source,
                        Id = sm.id,
                        Score = (float)sm.score,
                        OriginalSortScore = sm.sortScore
                    });
                }
                remote.Add(mapped);
            }
            // Output result
            ResultList newResultListManaged = new ResultList();

            // index is a running counter stored as each entry's sort score in place of its
            // original one: with local L1 and L2, source A holding a1 and source B holding b1, b2
            // and b3, the new order is L1, a1, b1, L2, b2, b3 with scores 0 to 5.
            int index = 0;

            // Slot 0 tracks the position in the local list, and slot i + 1 the position in remote
            // source i.
            int[] indices = new int[1 + remote.Count];
            bool moreItems = true;
            while (moreItems) {
                moreItems = false;

                if (indices[0] < local.Count) {
                    var lr = local[indices[0]];

                    newResultListManaged.AddScore(lr.PersonId, lr.TransactionId, lr.Score, index);

                    indices[0]++;
                    index++;
                    moreItems = true;
                }

                for (int i = 0; i < remote.Count; i++) {
                    int ii = i + 1; // +1 because local is index 0
                    if (indices[ii] < remote[i].Count) {
                        RemoteResult rs = remote[i][indices[ii]];
                        // Uses the "source~id" form that FetchPersonList splits apart again.
                        string key = rs.Source + "~" + rs.Id;

                        newResultListManaged.AppendScore(key, rs.Score, index);

                        indices[ii]++;
                        index++;
                        moreItems = true;
                    }
                }
            }
            resultListManaged = newResultListManaged;

            if (resultListManaged != null && resultListManaged.Count > 0) {
                IsolatedFace notUsed = FaceData;
            }
        }

        /// <summary>
        /// Holds one entry while the list is rebuilt; OriginalSortScore is carried along, but the
        /// rebuilt list uses the running index instead.
        /// </summary>
        class LocalResult {
            public UInt64 PersonId { get; set; }
            public UInt64 TransactionId { get; set; }
            public float Score { get; set; }
            public int OriginalSortScore { get; set; }
        }

        class RemoteResult {
            public string Source { get; set; }
            public string Id { get; set; }
            public float Score { get; set; }
            public int OriginalSortScore { get; set; }
        }
    }

    /// <summary>
    /// Identifies a person in the key-list form of results; RemovePerson and MergePersons match
    /// keys only by PersonGuid.
    /// </summary>
    public class FaceSearchPersonKey {
        private Guid personGuid;
        private int databaseId;
        private int personId;

        public Guid PersonGuid {
            get { return personGuid; }
            set { personGuid = value; }
        }
        public int DatabaseId {
            get { return databaseId; }
            set { databaseId = value; }
        }
        public int PersonId {
            get { return personId; }
            set { personId = value; }
        }
        /// <summary>
        /// Compares the argument's fields against this instance's, so ordering by it is descending
        /// by PersonId and then by PersonGuid; obj must be a FaceSearchPersonKey or the cast
        /// throws.
        /// </summary>
        public int CompareTo(Object obj) {
            FaceSearchPersonKey faceSearchPersonKey = (FaceSearchPersonKey)obj;
            int comp = faceSearchPersonKey.personId.CompareTo(personId);
            if (comp == 0) {
                comp = faceSearchPersonKey.personGuid.CompareTo(personGuid);
            }
            return comp;
        }
    }

    public class FaceSearchPersonKeyComparer : IComparer<FaceSearchPersonKey> {
        /// <summary>
        /// Ascending by PersonId with PersonGuid breaking ties, the reverse of CompareTo above.
        /// </summary>
        public int Compare(FaceSearchPersonKey faceSearchPersonKey1, FaceSearchPersonKey faceSearchPersonKey2) {
            int comp = faceSearchPersonKey1.PersonId.CompareTo(faceSearchPersonKey2.PersonId);
            if (comp == 0) {
                comp = faceSearchPersonKey1.PersonGuid.CompareTo(faceSearchPersonKey2.PersonGuid);
            }
            return comp;
        }
    }

}
