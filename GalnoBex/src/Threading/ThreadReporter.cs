/*
 * Tracks a worker's progress on two levels: steps (StepProgress of StepTotal) and items within the
 * current step (CurrentProgress of CurrentTotal), plus error messages and completion and cancel
 * flags. Most mutators change state and then raise Progress synchronously on the calling thread,
 * which is how ProgressForm is driven. The static helpers take IProgressInc or IStepInc and do
 * nothing when it is null, so work code can run without a reporter. Cancellation is a handshake:
 * CancelRequested is set first, then ProcessCancellation grants it.
 */
using System;
using System.Collections.Generic;

namespace GalnoBex.Threading
{
    public class ThreadReporter : IProgressInc, IStepInc
    {
        List<string> errorList = new List<string>();

        public bool IsCompleted { get; set; }
        public bool IsCancelled { get; set; }
        public bool CancelRequested { get; set; }

        public object Tag { get; set; }
        /// <summary>
        /// True until either IsCompleted or IsCancelled is set; GrantCancel sets both.
        /// </summary>
        public bool IsRunning { get { return !IsCompleted && !IsCancelled; } }

        public int StepTotal { get; set; }
        public int StepProgress { get; set; }
        public int CurrentTotal { get; set; }
        public int CurrentProgress { get; set; }
        public int ErrorCount { get; set; }

        public Exception LastException;

        public List<string> ErrorList
        {
            get { return errorList; }
        }

        public string CurrentStepMessage { get; set; }
        public string CurrentMessage { get; set; }

        public event EventHandler Progress;

        public ThreadReporter(int totalSteps)
        {
            this.StepTotal = totalSteps;
            this.CurrentTotal = 0;
            this.CurrentProgress = 0;
            this.StepProgress = 0;
        }

        /// <summary>
        /// Copies the counters, flags, messages, Tag and error list into a new reporter. The error
        /// list is a new list with the same entries, so later errors on either side stay separate.
        /// Progress subscribers and LastException are not carried over, so reports from the copy
        /// reach no handler until one subscribes.
        /// </summary>
        public ThreadReporter Duplicate()
        {
            ThreadReporter duplicate = new ThreadReporter(StepTotal);
            duplicate.CancelRequested = this.CancelRequested;
            duplicate.IsCancelled = this.IsCancelled;
            duplicate.IsCompleted = this.IsCompleted;
            duplicate.StepProgress = this.StepProgress;
            duplicate.CurrentTotal = this.CurrentTotal;
            duplicate.CurrentProgress = this.CurrentProgress;
            duplicate.ErrorCount = this.ErrorCount;
            duplicate.errorList.AddRange(this.errorList);
            duplicate.CurrentStepMessage = this.CurrentStepMessage;
            duplicate.CurrentMessage = this.CurrentMessage;
            duplicate.Tag = this.Tag;

            return duplicate;
        }

        public static void StartStep(IStepInc step, string stepMessage)
        {
            if (step == null)
            {
                return;
            }

            step.StartStep(stepMessage);
        }

        public static void EndStep(IStepInc step, string stepMessage)
        {
            if (step == null)
            {
                return;
            }

            step.EndStep(stepMessage);
        }

        public void StartStep(string stepMessage)
        {
            this.CurrentStepMessage = stepMessage;

            ReportProgress();
        }

        /// <summary>
        /// A step counts as done only at EndStep; StartStep changes just the message.
        /// </summary>
        public void EndStep(string stepMessage)
        {
            this.StepProgress++;
            this.CurrentStepMessage = stepMessage;

            ReportProgress();
        }

        public static void SetProgressTotal(IProgressInc progress, int totalProgress)
        {
            if (progress == null)
            {
                return;
            }

            progress.SetProgressTotal(totalProgress);
        }

        public static void StartProgress(IProgressInc progress, string progressMessage)
        {
            if (progress == null)
            {
                return;
            }

            progress.StartProgress(progressMessage);
        }

        public static void EndProgress(IProgressInc progress, string progressMessage)
        {
            if (progress == null) { 

                return;
            }

            progress.EndProgress(progressMessage);
        }

        public static void IncError(IProgressInc progress, string errorMessage)
        {
            if (progress == null)
            {
                return;
            }

            progress.IncError(errorMessage);
        }

        /// <summary>
        /// Raises no Progress event; the new total appears with the next report.
        /// </summary>
        public void SetProgressTotal(int totalProgess)
        {
            CurrentTotal = totalProgess;            
        }

        public void StartProgress(string progressMessage)
        {
            this.CurrentMessage = progressMessage;

            ReportProgress();
        }

        /// <summary>
        /// For example, with CurrentTotal 10 and CurrentProgress 3, EndProgress moves progress to 4
        /// and the form shows 4 of 10.
        /// </summary>
        public void EndProgress(string progressMessage)
        {
            this.CurrentProgress++;
            this.CurrentMessage = progressMessage;

            ReportProgress();
        }

        /// <summary>
        /// Records the message in ErrorList and also shows it as the current message.
        /// CurrentProgress is not advanced, so the error alone does not count an item as done.
        /// </summary>
        public void IncError(string errorMessage)
        {
            this.ErrorCount++;
            this.errorList.Add(errorMessage);
            this.CurrentMessage = errorMessage;

            ReportProgress();
        }

        /// <summary>
        /// Handlers run on the thread that made the change, before the call returns.
        /// </summary>
        public void ReportProgress()
        {
            if (Progress != null)
            {
                Progress(this, EventArgs.Empty);
            }
        }

        public static void SetCompleted(IProgressInc progress, string message)
        {
            if (progress != null)
            {
                progress.SetCompleted(message);
            }
        }

        public static void SetCompleted(IStepInc step, string message)
        {
            if (step != null)
            {
                step.SetCompleted(message);
            }
        }

        public static void SetTag(IProgressInc progress, object tag)
        {
            if (progress != null)
            {
                progress.Tag = tag;
            }
        }

        public static void SetTag(IStepInc step, object tag)
        {
            if (step != null)
            {
                step.Tag = tag;
            }
        }

        public void SetCompleted(string message)
        {
            this.IsCompleted = true;
            this.CurrentMessage = message;

            ReportProgress();
        }

        /// <summary>
        /// Only flags the request and reports it; IsCancelled stays false until the worker grants
        /// it.
        /// </summary>
        public void RequestCancel()
        {
            CancelRequested = true;

            this.StartProgress("Cancel Requested");
        }

        /// <summary>
        /// Sets IsCompleted as well, so IsRunning turns false and a listening ProgressForm closes.
        /// </summary>
        public void GrantCancel()
        {
            IsCancelled = true;
            IsCompleted = true;

            this.StartProgress("Cancelled");
        }

        /// <summary>
        /// Returns true when the work is already cancelled, or when a pending request has just been
        /// granted. Returns false for a null reporter or when no cancel was asked for.
        /// </summary>
        public static bool ProcessCancellation(IProgressInc progress)
        {
            if (progress == null)
            {
                return false;
            }

            if (progress.IsCancelled)
            {
                return true;
            }

            if (progress.CancelRequested)
            {
                progress.GrantCancel();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike ProcessCancellation, this counts a pending request as cancelled without granting
        /// it or changing any state.
        /// </summary>
        public static bool GetIsCancelled(ThreadReporter reporter)
        {
            return reporter != null && (reporter.CancelRequested || reporter.IsCancelled);
        }

        /// <summary>
        /// Sets total, progress and message together and raises a single event, so a listener never
        /// sees a new count paired with an old total.
        /// </summary>
        public static void DoReport(ThreadReporter reporter, int progress, int total, string display)
        {
            if (reporter != null)
            {
                reporter.CurrentTotal = total;
                reporter.CurrentProgress = progress;
                reporter.CurrentMessage = display;
                reporter.ReportProgress();
            }
        }


        public static void DoComplete(ThreadReporter reporter, string display)
        {
            if (reporter != null)
            {
                reporter.SetCompleted(display);
            }
        }

        
    }
}
