using System.Collections.Generic;

using System;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    /// <summary>
    /// The Results from a search.  This will include a list of results in order of the best matched scores.
    /// </summary>
    public class ResultList
    {
        /// <summary>
        /// Seven parallel lists, all the same length and aligned by index; every add, insert,
        /// remove or reorder must touch all seven in step, or GetScore and the GetFirst methods
        /// pair values from different results.
        /// </summary>
        private List<uint> lowIds = new List<uint>();
        private List<uint> highIds = new List<uint>();
        private List<ulong> ids = new List<ulong>();
        private List<ulong> transactionIds = new List<ulong>();
        private List<string> otherIds = new List<string>();
        private List<float> scores = new List<float>();
        private List<int> sortScores = new List<int>();
        private int lastOtherIdIndex;
        /// <summary>
        /// Set once AdjustSortScores has run, so a second call cannot shift the sort scores again;
        /// nothing in this class clears it.
        /// </summary>
        private bool sortScoresAdjusted;

        /// <summary>
        /// Remove a result from the Result List.
        /// </summary>
        /// <param name="id">The library person id</param>
        /// <param name="transactionId">The transaction id person id</param>
        public void RemoveScore(ulong id, ulong transactionId)
        {
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] == id && transactionIds[i] == transactionId)
                {
                    // Removes this entry from every parallel list at the same index to keep them
                    // aligned.
                    ids.RemoveAt(i);
                    transactionIds.RemoveAt(i);
                    lowIds.RemoveAt(i);
                    highIds.RemoveAt(i);
                    scores.RemoveAt(i);
                    sortScores.RemoveAt(i);
                    otherIds.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Remove result from the result list.
        /// </summary>
        /// <param name="otherId"></param>
        public void RemoveScore(string otherId)
        {
            // IndexOf finds only the first entry with this id, so the recursive call below repeats
            // until none is left; a missing id returns without change.
            int index = otherIds.IndexOf(otherId);
            if (index < 0)
            {
                return;
            }
            ids.RemoveAt(index);
            transactionIds.RemoveAt(index);
            lowIds.RemoveAt(index);
            highIds.RemoveAt(index);
            scores.RemoveAt(index);
            sortScores.RemoveAt(index);
            otherIds.RemoveAt(index);
            // Recursion ends once IndexOf returns -1.
            RemoveScore(otherId);
        }

        /// <summary>
        /// Remove all the library enrollments of this person
        /// </summary>
        /// <param name="personId">The person id of the library enrollments to be removed</param>
        public void RemoveAllPerson(ulong personId)
        {
            // After each removal the method calls itself and returns, so the scan restarts from
            // index 0 on the shortened lists until no entry with this id remains.
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i] == personId)
                {
                    ids.RemoveAt(i);
                    transactionIds.RemoveAt(i);
                    lowIds.RemoveAt(i);
                    highIds.RemoveAt(i);
                    scores.RemoveAt(i);
                    sortScores.RemoveAt(i);
                    otherIds.RemoveAt(i);
                    RemoveAllPerson(personId);
                    return;
                }
            }
        }

        /// <summary>
        /// Remove a person from the result list.
        /// </summary>
        /// <param name="personId">The low 32 bit Id of the person to be removed.</param>
        public void RemoveScore(uint personId)
        {
            // Matches on the low 32 bits only and removes just the first matching entry.
            for (int i = 0; i < lowIds.Count; i++)
            {
                if (lowIds[i] == personId)
                {
                    ids.RemoveAt(i);
                    transactionIds.RemoveAt(i);
                    lowIds.RemoveAt(i);
                    highIds.RemoveAt(i);
                    scores.RemoveAt(i);
                    sortScores.RemoveAt(i);
                    otherIds.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Add a score
        /// </summary>
        /// <param name="id">The library person id</param>
        /// <param name="transactionId">The transaction id</param>
        /// <param name="score">The score</param>
        /// <param name="sortScore">The quantitative score.</param>
        public void AddScore(ulong id, ulong transactionId, float score, Int32 sortScore)
        {
            ids.Add(id);
            transactionIds.Add(transactionId);
            scores.Add(score);
            sortScores.Add(sortScore);
            // Entries keyed by library id carry a null other id, which keeps otherIds aligned with
            // the numeric lists.
            otherIds.Add(null);
            UInt32 high;
            UInt32 low;
            // Argument order is high then low; swapping the out parameters would store the halves
            // in the wrong lists.
            FRUtilMethods.SplitUInt64(id, out high, out low);
            lowIds.Add(low);
            highIds.Add(high);

        }

        /// <summary>
        /// Add a score
        /// </summary>
        /// <param name="otherId">The other person id</param>
        /// <param name="score">The score</param>
        /// <param name="sortScore">The quantitatitve score</param>
        public void AddScoreMix(string otherId, float score, Int32 sortScore)
        {
            if (score <= 3)
            {
                AppendScore(otherId, score, sortScore);
            }
            if (score > 3)
            {
                AppendScore(otherId, score, sortScore);
            }
        }

        /// <summary>
        /// Insert a Score
        /// </summary>
        /// <param name="index">Insertion Index</param>
        /// <param name="otherId">The Other Id</param>
        /// <param name="score">The Comparison Score</param>
        /// <param name="sortScore">The quantitative Score</param>
        private void InsertScore(int index, string otherId, float score, Int32 sortScore)
        {
            // Entries keyed by other id hold MaxValue in the numeric id lists, so
            // HasId(ulong.MaxValue) and lookups by uint.MaxValue match these entries.
            ids.Insert(index, ulong.MaxValue);
            transactionIds.Insert(index, ulong.MaxValue);
            scores.Insert(index, score);
            sortScores.Insert(index, sortScore);
            otherIds.Insert(index, otherId);
            lowIds.Insert(index, uint.MaxValue);
            highIds.Insert(index, uint.MaxValue);
        }

        /// <summary>
        /// Add or merge a score into the results.
        /// </summary>
        /// <param name="otherId">Person Id</param>
        /// <param name="score">The comparison score</param>
        /// <param name="sortScore">The quantitative score</param>
        public void AppendScore(string otherId, float score, Int32 sortScore)
        {
            ids.Add(ulong.MaxValue);
            transactionIds.Add(ulong.MaxValue);
            scores.Add(score);
            sortScores.Add(sortScore);
            otherIds.Add(otherId);
            lowIds.Add(uint.MaxValue);
            highIds.Add(uint.MaxValue);
        }

        /// <summary>
        /// Add or merge a score into the results.
        /// </summary>
        /// <param name="id">Library id</param>
        /// <param name="transactionId">transaction id</param>
        /// <param name="score">The comparison score</param>
        /// <param name="sortScore">The quantitative score</param>
        public void MergeScore(ulong id, ulong transactionId, float score, Int32 sortScore)
        {
            // Keyed on the library id alone; transactionId is stored only when a new entry is
            // added, never on a merge.
            int index = ids.IndexOf(id);
            if (index < 0)
            {
                AddScore(id, transactionId, score, sortScore);
            }
            else
            {
                // A merge keeps the higher comparison score and the lower sort score, each
                // compared separately, so the two kept values can come from different calls.
                if (scores[index] < score)
                {
                    scores[index] = score;
                }
                if (sortScores[index] > sortScore)
                {
                    sortScores[index] = sortScore;
                }
            }
        }

        /// <summary>
        /// Add or merge a score into the results.
        /// </summary>
        /// <param name="otherId">Other person Id</param>
        /// <param name="score">The comparison score</param>
        /// <param name="sortScore">The quantitative score</param>
        public void MergeScore(string otherId, float score, Int32 sortScore)
        {
            // An unknown other id is added, a known one is merged with the same keep-the-best rule
            // as the library-id overload.
            int index = otherIds.IndexOf(otherId);
            if (index < 0)
            {
                AddScoreMix(otherId, score, sortScore);
            }
            else
            {
                if (scores[index] < score)
                {
                    scores[index] = score;
                }
                if (sortScores[index] > sortScore)
                {
                    sortScores[index] = sortScore;
                }
            }
        }

        /// <summary>
        /// Compares on the sort score only; the stored index lets each sorted entry pull its values
        /// from the old parallel lists.
        /// </summary>
        private class IndexStore : IComparer<IndexStore>
        {
            public int index;
            public int score;

            public IndexStore(int index, int score)
            {
                this.index = index;
                this.score = score;
            }
            public IndexStore()
            {
                index = 0;
                score = 0;
            }

            public int Compare(IndexStore x, IndexStore y)
            {
                return x.score - y.score;
            }   
        }

        /// <summary>
        /// Sort the results by their sort scores.
        /// </summary>
        /// <param name="minScore">The minimum comparison score to be considered a good match</param>
        public void SortByOrignalOrders(float minScore)
        {
            // Builds new lists and swaps them in, so entries scoring below minScore are dropped
            // for good.
            List<float> scoresList = new List<float>();
            List<string> otherIdsList = new List<string>();
            List<UInt64> idsList = new List<UInt64>();
            List<UInt64> transactionIdsList = new List<UInt64>();
            List<UInt32> lowIdsList = new List<UInt32>();
            List<UInt32> highIdsList = new List<UInt32>();
            List<int> sortScoresList = new List<int>();
            List<IndexStore> sorting = new List<IndexStore>();
            for (int i = 0; i < scores.Count; i++)
            {
                // Entries with a comparison score exactly equal to minScore are kept.
                if (scores[i] >= minScore)
                {
                    IndexStore store = new IndexStore(i, sortScores[i]);
                    sorting.Add(store);
                }
            }
            // Ascending by sort score, lowest first; List.Sort is not stable, so entries with
            // equal sort scores may come out in any order.
            sorting.Sort(new IndexStore());
            for (int i = 0; i < sorting.Count; i++)
            {
                IndexStore pair = sorting[i];
                scoresList.Add(scores[pair.index]);
                idsList.Add(ids[pair.index]);
                transactionIdsList.Add(transactionIds[pair.index]);
                lowIdsList.Add(lowIds[pair.index]);
                highIdsList.Add(highIds[pair.index]);
                otherIdsList.Add(otherIds[pair.index]);
                sortScoresList.Add(sortScores[pair.index]);
            }
            // Reassigns all seven lists together so they stay aligned.
            scores = scoresList;
            otherIds = otherIdsList;
            ids = idsList;
            transactionIds = transactionIdsList;
            lowIds = lowIdsList;
            highIds = highIdsList;
            sortScores = sortScoresList;
        }

        /// <summary>
        /// Sort the results
        /// </summary>
        /// <param name="minScore">The minimum comparison score to be considered a good match</param>
        public void Sort(float minScore)
        {
            // Unlike SortByOrignalOrders, this orders by comparison score rather than sort score,
            // and also drops entries below minScore.
            List<float> scoresList = new List<float>();
            List<string> otherIdsList = new List<string>();
            List<UInt64> idsList = new List<UInt64>();
            List<UInt64> transactionIdsList = new List<UInt64>();
            List<UInt32> lowIdsList = new List<UInt32>();
            List<UInt32> highIdsList = new List<UInt32>();
            List<int> sortScoresList = new List<int>();
            for (int i = 0; i < scores.Count; i++)
            {
                if (scores[i] >= minScore)
                {
                    // Each kept entry is placed at the index FindIndex returns in the partly built
                    // list, and all seven new lists take the same index.
                    int index = FindIndex(scoresList, scores[i]);
                    scoresList.Insert(index, scores[i]);
                    idsList.Insert(index, ids[i]);
                    transactionIdsList.Insert(index, transactionIds[i]);
                    lowIdsList.Insert(index, lowIds[i]);
                    highIdsList.Insert(index, highIds[i]);
                    otherIdsList.Insert(index, otherIds[i]);
                    sortScoresList.Insert(index, sortScores[i]);
                }
            }
            scores = scoresList;
            otherIds = otherIdsList;
            ids = idsList;
            transactionIds = transactionIdsList;
            lowIds = lowIdsList;
            highIds = highIdsList;
            sortScores = sortScoresList;
        }

        /// <summary>
        /// Find the insertion point using a binary search on a list that is already sorted.
        /// </summary>
        /// <param name="scores">list to search</param>
        /// <param name="insertScore">score to insert</param>
        /// <returns>index of the insertion index</returns>
        public int FindIndex(List<float> scores, float insertScore)
        {
            // Starts the search from the middle element across the full index range.
            return FindIndex(scores, scores.Count / 2, 0, scores.Count - 1, insertScore);
        }

        /// <summary>
        /// Recursive function to find the insertion point using a binary search on a list that is already sorted.
        /// </summary>
        /// <param name="scores">list to search</param>
        /// <param name="currentIndex">current list index</param>
        /// <param name="minIndex">minimum insertion index</param>
        /// <param name="maxIndex">mazimum insertion index</param>
        /// <param name="insertScore">score to insert</param>
        /// <returns>index of the insertion index</returns>
        private int FindIndex(List<float> scores, int currentIndex, int minIndex, int maxIndex, float insertScore)
        {
            // An empty list takes the first insertion at index 0, which also keeps the indexer
            // below from being reached.
            if (scores.Count <= 0)
            {
                return 0;
            }

            float score = scores[currentIndex];
            // An equal score is inserted at the match position, ahead of the existing entry.
            if (score == insertScore)
            {
                return currentIndex;
            }

            // The search moves forward when the probed score is higher than the one being
            // inserted, so higher scores sit nearer the front.
            if (score > insertScore)//Look Forward
            {
                currentIndex = currentIndex + 1;
                // Past the last element the result is Count, which appends at the end.
                if (currentIndex >= scores.Count)
                {
                    return currentIndex;
                }
                float score2 = scores[currentIndex];
                if (insertScore > score2)
                {
                    return currentIndex;
                }

                int newMinIndex = currentIndex;
                int newMaxIndex = scores.Count - 1;
                if (newMaxIndex > maxIndex)
                {
                    newMaxIndex = maxIndex;
                }
                currentIndex = (newMinIndex + newMaxIndex) / 2;
                return FindIndex(scores, currentIndex + (scores.Count - currentIndex) / 2, newMinIndex, newMaxIndex, insertScore);
            }
            else //Look Backwards
            {
                // Stepping back before index 0 means the insertion goes at the front.
                currentIndex = currentIndex - 1;
                if (currentIndex < 0)
                {
                    return 0;
                }

                float score2 = scores[currentIndex];
                if (insertScore < score2)
                {
                    return currentIndex + 1;
                }
                int newMinIndex = 0;
                int newMaxIndex = currentIndex;
                if (newMinIndex < minIndex)
                {
                    newMinIndex = minIndex;
                }
                currentIndex = (newMinIndex + newMaxIndex) / 2;
                return FindIndex(scores, currentIndex, newMinIndex, newMaxIndex, insertScore);
            }
        }

        /// <summary>
        /// Find the insertion point using a binary search on a list that is already sorted.
        /// </summary>
        /// <param name="sortScores">list to search</param>
        /// <param name="insertSortScore">score to insert</param>
        /// <returns>index of the insertion index</returns>
        public int FindIndexSortScore(List<int> sortScores, int insertSortScore)
        {
            return FindIndexSortScore(sortScores, sortScores.Count / 2, 0, sortScores.Count - 1, insertSortScore);
        }

        /// <summary>
        /// Recursive function to find the insertion point using a binary search on a list that is already sorted.
        /// </summary>
        /// <param name="sortScores">list to search</param>
        /// <param name="currentIndex">current list index</param>
        /// <param name="minIndex">minimum insertion index</param>
        /// <param name="maxIndex">mazimum insertion index</param>
        /// <param name="insertSortScore">score to insert</param>
        /// <returns>index of the insertion index</returns>
        private int FindIndexSortScore(List<int> sortScores, int currentIndex, int minIndex, int maxIndex, int insertSortScore)
        {
            // Same scheme as FindIndex, with the comparisons reversed so lower sort scores sit
            // nearer the front.
            if (sortScores.Count <= 0)
            {
                return 0;
            }

            int sortScore = sortScores[currentIndex];
            if (sortScore == insertSortScore)
            {
                return currentIndex;
            }

            if (sortScore < insertSortScore)//Look Forward
            {
                currentIndex = currentIndex + 1;
                if (currentIndex >= sortScores.Count)
                {
                    return currentIndex;
                }
                int sortScore2 = sortScores[currentIndex];
                if (insertSortScore < sortScore2)
                {
                    return currentIndex;
                }

                int newMinIndex = currentIndex;
                int newMaxIndex = sortScores.Count - 1;
                if (newMaxIndex > maxIndex)
                {
                    newMaxIndex = maxIndex;
                }
                currentIndex = (newMinIndex + newMaxIndex) / 2;
                return FindIndexSortScore(sortScores, currentIndex + (sortScores.Count - currentIndex) / 2, newMinIndex, newMaxIndex, insertSortScore);
            }
            else //Look Backwards
            {
                currentIndex = currentIndex - 1;
                if (currentIndex < 0)
                {
                    return 0;
                }

                int sortScore2 = sortScores[currentIndex];
                if (insertSortScore > sortScore2)
                {
                    return currentIndex + 1;
                }
                int newMinIndex = 0;
                int newMaxIndex = currentIndex;
                if (newMinIndex < minIndex)
                {
                    newMinIndex = minIndex;
                }
                currentIndex = (newMinIndex + newMaxIndex) / 2;
                return FindIndexSortScore(sortScores, currentIndex, newMinIndex, newMaxIndex, insertSortScore);
            }
        }

        /// <summary>
        /// Get the score for the specified index
        /// </summary>
        /// <param name="index">The score index</param>
        /// <param name="id">The library person id</param>
        /// <param name="transactionId">The transaction person id</param>
        /// <param name="otherId">The other person id</param>
        /// <param name="score">The comparison score</param>
        /// <param name="sortScore">The quantitative score</param>
        public void GetScore(int index, out ulong id, out ulong transactionId, out string otherId, out float score, out int sortScore)
        {
            // Throws for an index outside 0 to Count - 1; the low and high id halves are not
            // returned.
            id = ids[index];
            transactionId = transactionIds[index];
            otherId = otherIds[index];
            score = scores[index];
            sortScore = sortScores[index];
        }

        /// <summary>
        /// Returns the number of results in the results list.
        /// </summary>
        public int Count
        {
            // Counts entries of both kinds, library id and other id alike.
            get { return ids.Count; }
        }

        /// <summary>
        /// Gets a score for the specified person
        /// </summary>
        /// <param name="personLowId">The person Id</param>
        /// <returns>The verification score</returns>
        public float GetScoreByPerson(uint personLowId)
        {
            for (int i = 0; i < lowIds.Count; i++)
            {
                if (lowIds[i] == personLowId)
                {
                    return scores[i];
                }
            }
            // -1 means no entry has this low id.
            return -1;
        }

        /// <summary>
        /// Return the first score in the list
        /// </summary>
        /// <returns>The verification score</returns>
        public float GetFirstScore()
        {
            if (scores.Count <= 0)
            {
                // An empty list returns 0, which cannot be told apart from a real score of 0.
                return 0;
            }
            return scores[0];
        }

        /// <summary>
        /// Get the first low part of the user id
        /// </summary>
        /// <returns>The 32 bit id</returns>
        public uint GetFirstLowId()
        {
            if (lowIds.Count <= 0)
            {
                // 0 is returned for an empty list, the same as a stored low id of 0.
                return 0;
            }
            return lowIds[0];
        }

        /// <summary>
        /// Get the first high part of the user id.
        /// </summary>
        /// <returns>The 32 bit id</returns>
        public uint GetFirstHighId()
        {
            if (highIds.Count <= 0)
            {
                return 0;
            }
            return highIds[0];
        }

        /// <summary>
        /// Gets the first transaction ID.
        /// </summary>
        /// <returns>The transaction id</returns>
        public UInt64 GetFirstTransactionId()
        {
            if (transactionIds.Count <= 0)
            {
                return 0;
            }
            return transactionIds[0];
        }

        /// <summary>
        /// Get the full library (non sharable) ids for the search results.
        /// </summary>
        /// <returns>List of library ids</returns>
        public UInt64[] GetFullIds()
        {
            // Entries keyed by other id appear here as ulong.MaxValue.
            return ids.ToArray();
        }

        /// <summary>
        /// Determines if the library contains a specific person.
        /// </summary>
        /// <param name="personId">The library person id</param>
        /// <returns>Whether or not they are there</returns>
        public bool HasId(UInt64 personId)
        {
            return ids.Contains(personId);
        }

        /// <summary>
        /// Get the Composite Ids for the search results.
        /// </summary>
        /// <returns>The list of ids</returns>
        public UInt64[] GetFullTransactionIds()
        {
            return transactionIds.ToArray();
        }

        /// <summary>
        /// Get the query language result for a query.
        /// </summary>
        /// <returns></returns>
        public UInt32[] GetQueryLanguage()
        {

            // Seven values per id plus one terminator, e.g. 2 ids give 2 * 7 + 1 = 15 elements,
            // the last one 0.
            UInt32[] queryLanguage = new UInt32[(ids.Count * 7) + 1]; // by default this will fill with zeros.
            for (int x = 0; x < ids.Count; x++)
            {

                UInt32 low;
                UInt32 high;
                // The high half goes to slot 3 of each block and the low half to slot 6, each
                // under its own key.
                FRUtilMethods.SplitUInt64(ids[x], out high, out low);
                int index = x * 7;
                queryLanguage[index + 0] = 6; // size
                queryLanguage[index + 1] = 1; // next key
                queryLanguage[index + 2] = 1; // key_count
                queryLanguage[index + 3] = high;
                queryLanguage[index + 4] = 2; // next key
                queryLanguage[index + 5] = 1; // key_count
                queryLanguage[index + 6] = low;
            }
            queryLanguage[queryLanguage.Length - 1] = 0; // terminating zero.
            return queryLanguage;
        }

        /// <summary>
        /// Adjusts Sort Scores
        /// </summary>
        /// <param name="numberOfLists">The number of result lists</param>
        /// <param name="offset">The offset number for this list</param>
        /// <remarks>
        /// Each list has a variable offset.
        /// Sort orders are ordered by Catagory (0,1,2), highest score (any integer 0 - infinity), and then
        /// list offset (0 to numberOfLists tested).
        /// The easiest math to deal with this is
        /// l1,s1,o1 = (s1 / 3) * (3 * (#ListsTested - 1)) + s1 + o1
        /// l2,s2,o2 = (s2 / 3) * (3 * (#ListsTested - 2)) + s2 + o2
        /// </remarks>
        internal void AdjustSortScores(int numberOfLists, int offset)
        {
            // A single list needs no offset, so its sort scores stay as given and the flag stays
            // unset.
            if (numberOfLists <= 1)//There is only one group
            {
                return;
            }
            if (sortScoresAdjusted)//This has already been adjusted.
            {
                return;
            }
            for (int x = 0; x < sortScores.Count; x++)
            {
                int sortScore = sortScores[x];
                // Example with 3 lists, sort score 7, offset 1: adjustment (7 / 3) * (3 * 2) = 2 *
                // 6 = 12, giving 7 + 12 + 1 = 20.
                sortScore = AdjustSortScore(numberOfLists, sortScore, offset);
                sortScores[x] = sortScore;
            }

            sortScoresAdjusted = true;
        }

        /// <summary>
        /// Adjust a sort score.
        /// </summary>
        /// <param name="numberOfLists">The number of lists.</param>
        /// <param name="originalValue">The original value of the sort score</param>
        /// <param name="offset">The list offset</param>
        /// <returns>The adjusted value.</returns>
        public static int AdjustSortScore(int numberOfLists, int originalValue, int offset)
        {
            // There is only one list
            if (numberOfLists == 1)
            {
                return originalValue;
            }
            // Integer division, so sort scores 0 to 2 get no adjustment, only the offset.
            int adjustment = (originalValue / 3) * (3 * (numberOfLists - 1));
            return originalValue + adjustment + offset;
        }
    }

}
