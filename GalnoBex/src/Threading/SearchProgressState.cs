/*
 * Holds a snapshot of a search's progress: counts, a cancel flag, and either a list of results or
 * a single result. Which one is set depends on the constructor used, and the other result field is
 * left null.
 */
using System;
using System.Collections.Generic;

namespace GalnoBex.Threading
{
    public class SearchProgressState
    {
        public bool isCancelled = false;
        public int progress = 0;
        public object result = null;
        public List<object> results = null;
        public int total = 0;
        /// <summary>
        /// Neither constructor sets threadIdentifier; callers assign it.
        /// </summary>
        public Guid threadIdentifier;

        public SearchProgressState(List<object> results, int progress, int total, bool isCancelled)
        {
            this.isCancelled = isCancelled;
            this.total = total;
            this.progress = progress;
            this.result = null;
            this.results = results;
        }

        public SearchProgressState(object result, int progress, int total, bool isCancelled)
        {
            this.isCancelled = isCancelled;
            this.total = total;
            this.progress = progress;
            this.result = result;
            this.results = null;
        }
    }
}
