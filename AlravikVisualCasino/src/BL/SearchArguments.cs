/*
 * Carries the demographic criteria and the isolated faces for one search, and Clone gives a copy
 * whose face list can change on its own.
 */
namespace Alravik.VisualCasino.BL {
    using System;
    using System.Collections.Generic;
    using Alravik.VisualCasino.SourceFoundationSDK8_4;

    public class SearchArguments : IDisposable {
        //fields
        private DemographicSearchData demographicSearchData;
        private List<IsolatedFace> faceDataList;

        //properties
        public DemographicSearchData DemographicSearchData {
            get { return demographicSearchData; }
            set { demographicSearchData = value; }
        }
        public List<IsolatedFace> FaceDataList {
            get { return faceDataList; }
            set { faceDataList = value; }
        }

        //finalizer
        ~SearchArguments() { Dispose(false); }

        //method
        protected virtual void Dispose(bool disposing) {
            // Clearing empties the list object itself, so any other holder of the same list
            // reference sees it empty; a clone is not affected because it owns a separate list.
            if (disposing && faceDataList != null) {
                faceDataList.Clear();
            }
            faceDataList = null;
            demographicSearchData = null;
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public SearchArguments Clone() {
            SearchArguments searchArguments = new SearchArguments();
            // The copy is shallow: DemographicSearchData and the faces are shared, and only the
            // list is new, which requires FaceDataList to be non-null because the List copy
            // constructor throws on null.
            searchArguments.DemographicSearchData = demographicSearchData;
            searchArguments.FaceDataList = new List<IsolatedFace>(faceDataList);
            return searchArguments;
        }

    }

}
