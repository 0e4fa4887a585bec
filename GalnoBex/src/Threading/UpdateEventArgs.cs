/*
 * Event data for a progress update that also lets a handler answer back. RequestCancel,
 * RequestPaused and RequestResume change flags that the raiser can read after the handler returns.
 */
using System;

namespace GalnoBex.Threading
{
    public class UpdateEventArgs: EventArgs
    {
        /// <summary>
        /// The three status flags come from one UpdateStatus value, so at most one starts true;
        /// Cancelled always starts false.
        /// </summary>
        public UpdateEventArgs(int progress, int total, string statusDisplay, UpdateStatus updateStatus, object tag)
        {
            Cancelled = false;
            IsCompleted = updateStatus == UpdateStatus.Completed;
            IsError = updateStatus == UpdateStatus.Error;
            IsPaused = updateStatus == UpdateStatus.Paused;
            Progress = progress;
            StatusDisplay = statusDisplay;
            Tag = tag;
            Total = total;
        }

        public bool Cancelled { get; private set; }
        /// <summary>
        /// IsCompleted and IsError have public setters, so a handler can change them too.
        /// </summary>
        public bool IsCompleted { get; set; }
        public bool IsError { get; set; }
        public bool IsPaused { get; private set; }
        public int Progress { get; private set; }
        public string StatusDisplay { get; private set; }
        public object Tag { get; private set; }
        public int Total { get; private set; }

        public void RequestCancel()
        {
            Cancelled = true;
        }

        public void RequestPaused()
        {
            IsPaused = true;
        }

        public void RequestResume()
        {
            IsPaused = false;
        }
    }
}
