/*
 * Extends LostAndFound with a relevance score and supplies the comparer that orders filter results
 * by that score, then by display number.
 */
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL {

    public class LostAndFoundFilterResult : LostAndFound {

        #region Public Properties

        /// <summary>
        /// Set by LostAndFoundFilter.GetList from GetScore.
        /// </summary>
        public int Score { get; set; }

        #endregion // Public Properties

        #region Constructors

        public LostAndFoundFilterResult() {
            Score = 0;
        }

        #endregion // Constructors
    }

    /// <summary>
    /// Sorts ascending: lower Score comes first, and ties are broken by String.Compare of
    /// DisplayLostAndFoundNumber.
    /// </summary>
    public class LostAndFoundFilterResultComparer : IComparer<LostAndFoundFilterResult> {

        #region Public Methods

        public int Compare(LostAndFoundFilterResult x, LostAndFoundFilterResult y) {
            int retVal = x.Score - y.Score;
            if(retVal == 0) {
                retVal = String.Compare(x.DisplayLostAndFoundNumber, y.DisplayLostAndFoundNumber);
            }
            return retVal;
        }

        #endregion // Public Methods
    }
}
