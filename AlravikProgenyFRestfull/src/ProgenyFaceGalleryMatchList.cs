/*
 * Holds gallery search results as a list of matches. Each match carries entry and database IDs, a
 * transaction ID and a match score. ProgenyResult.GetMatchList builds it from JSON.
 */
using System.Collections.Generic;
using Alravik.FRInterfaces;

namespace Alravik.ProgenyFRestfull
{
    public class ProgenyFaceGalleryMatchList : IFaceGalleryMatchList
    {
        public int ResultCount
        {
            get
            {
                return list.Count;
            }
        }

        /// <summary>
        /// Returns matches in stored order; no sorting is applied here.
        /// </summary>
        public IFaceGalleryMatch this[int index]
        {
            get
            {
                return list[index];
            }
        }

        public void Add(ProgenyFaceGalleryMatch match)
        {
            list.Add(match);
        }

        public List<ProgenyFaceGalleryMatch> list = new List<ProgenyFaceGalleryMatch>();
    }

    public class ProgenyFaceGalleryMatch : IFaceGalleryMatch
    {
        public int EntryID
        {
            get;
            set;
        }

        public int DatabaseID
        {
            get;
            set;
        }

        public ulong TransactionID
        {
            get;
            set;
        }

        public float MatchScore
        {
            get;
            set;
        }
    }
}
