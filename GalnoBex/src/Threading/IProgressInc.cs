namespace GalnoBex.Threading
{
    /// <summary>
    /// Item progress reporting, as served by ThreadReporter.
    /// </summary>
    public interface IProgressInc
    {
        object Tag { get; set; }
        /// <summary>
        /// ProgressForm closes when either this or CancelRequested is set.
        /// </summary>
        bool IsCancelled { get; }
        /// <summary>
        /// Set by ProgressForm's cancel button; the worker has to check it, since setting it stops
        /// nothing by itself.
        /// </summary>
        bool CancelRequested { get; }
        void SetProgressTotal(int totalProgress);
        void StartProgress(string progressMessage);
        void EndProgress(string progressMessage);
        void IncError(string errorMessage);
        void SetCompleted(string message);
        void GrantCancel();
    }

    /// <summary>
    /// Step progress reporting, as served by ThreadReporter.
    /// </summary>
    public interface IStepInc
    {
        object Tag { get; set; }
        void StartStep(string stepMessage);
        void EndStep(string stepMessage);
        void SetCompleted(string message);
    }

    public enum UpdateStatus
    {
        Running,
        Paused,
        Completed,
        Error
    }

    public delegate void UpdateEventEventHandler(object sender, UpdateEventArgs e);
}
