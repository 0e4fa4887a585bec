using System.Collections.Generic;
using System.ComponentModel;

namespace GalnoBex.Threading
{
    /// <summary>
    /// Keeps finished background workers until they are done, then disposes them.
    /// </summary>
    public static class DisposalQueue
    {
        /// <summary>
        /// Shared by all callers and used only under a lock on this list, which every public member
        /// takes.
        /// </summary>
        private static readonly List<BackgroundWorker> workers = new List<BackgroundWorker>();

        public static void AddBackgroundWorkerToDispose(BackgroundWorker worker)
        {
            lock (workers)
            {
                // Each call first disposes workers that have finished, so the list only shrinks
                // when one of these members runs.
                Cleanup();
                if (worker != null && !workers.Contains(worker))
                    workers.Add(worker);
            }
        }

        public static int GetBackgroundWorkerCount()
        {
            lock (workers)
            {
                Cleanup();
                return workers.Count;
            }
        }

        private static void Cleanup()
        {
            // FindAll returns a separate list, so removing from workers inside this loop does not
            // disturb the enumeration.
            foreach (BackgroundWorker worker in workers.FindAll(w => !w.IsBusy))
            {
                workers.Remove(worker);
                worker.Dispose();
            }
        }
    }
}
