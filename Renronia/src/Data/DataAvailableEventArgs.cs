/*
 * Carries a single result object and a progress position to event handlers; all three values are
 * set once in the constructor and exposed read-only.
 */
using System;

namespace Renronia.Data
{
    public class DataAvailableEventArgs : EventArgs
    {
        #region Member Vars

        private Object data;
        private int progress;
        private int maxProgress;

        #endregion

        #region Properties

        public Object Data { get { return data; } }
        public int Progress { get { return progress; } }
        public int MaxProgress { get { return maxProgress; } }
        #endregion

        #region Constructor

        /// <summary>
        /// Construct the data available event args
        /// </summary>
        /// <param name="data"></param>
        public DataAvailableEventArgs(Object data, int progress, int maxProgress)
            : base()
        {
            this.data = data;
            // No range check is made, so Progress may be negative or exceed MaxProgress if the
            // sender passes such values.
            this.progress = progress;
            this.maxProgress = maxProgress;
        }

        #endregion
    }
}
