/*
 * Carries one batch of results and a progress position to event handlers; all three values are
 * fixed in the constructor and exposed read-only.
 */
using System;
using System.Collections.Generic;

namespace Renronia.Data
{
    public class BatchDataAvailableEventArgs : EventArgs
    {
        #region Member Vars

        private List<Object> batchList;
        private int progress;
        private int maxProgress;

        #endregion

        #region Properties

        public List<Object> BatchList { get { return batchList; } }
        public int Progress { get { return progress; } }
        public int MaxProgress { get { return maxProgress; } }
        #endregion

        #region Constructor

        /// <summary>
        /// Construct the batch data available event args
        /// </summary>
        /// <param name="batchList"></param>
        public BatchDataAvailableEventArgs(List<Object> batchList, int progress, int maxProgress)
            : base()
        {
            // The list reference is stored as given, not copied, so changes to it by the sender or
            // any handler are visible through BatchList.
            this.batchList = batchList;
            this.progress = progress;
            this.maxProgress = maxProgress;
        }

        #endregion
    }
}
