using System;
using System.Data;

namespace Renronia
{
	/// <summary>
	/// EventArgs used by sequential and parallel applications to report progress and status updates during the execution of the application tasks.
	/// </summary>
	[System.CLSCompliant(true)]
	public class UpdateEventArgs : System.EventArgs {
		/// <summary>Indicates if the operation has been cancelled.</summary>
		public bool Cancelled {
			// All four status flags read the single updateStatus field, so at most one of them is
			// true at any time.
			get { return updateStatus.Equals(UpdateStatus.Cancelled); }
		}
		/// <summary>Indicates if the operation has been paused.</summary>
		public bool IsPaused {
			get { return updateStatus.Equals(UpdateStatus.Paused); }
		}
		/// <summary>Indicates if the operation has completed.</summary>
		public bool IsCompleted {
			get { return updateStatus.Equals(UpdateStatus.Completed); }
		}
		/// <summary>Indicates if the operation has been terminated by error.</summary>
		public bool IsError {
			get { return updateStatus.Equals(UpdateStatus.Error); }
		}
		/// <summary>Returns the amount of the work completed by this operation so far, relative to the Total property value.</summary>
		public int Progress {
			get
			{
				return progress;
			}
		}
		/// <summary>Returns the total amount of work to be done by this operation.</summary>
		public int Total {
			get
			{
				return total;
			}
		}
		/// <summary>Returns a text display string indicating the activity being done by this operation.</summary>
		public string StatusDisplay {
			get
			{
				return statusDisplay;
			}
		}
		/// <summary>
		/// An object to store any extra content.
		/// </summary>
		public object Tag {
			get { return tag; }
		}

		/// <summary>
		/// Progress and total are stored as given with no range check, so progress may exceed total
		/// and total may be zero. Guard against a zero total before computing a percentage.
		/// </summary>
		private int progress = 0;
		private int total = 0;
		private string statusDisplay = "";
		private object tag = null;
		private UpdateStatus updateStatus;

		/// <summary>
		/// UpdateEventArgs constructor.
		/// </summary>
		/// <param name="progress"></param>
		/// <param name="total"></param>
		/// <param name="statusDisplay"></param>
		/// <param name="updateStatus"></param>
		/// <param name="tag"></param>
		public UpdateEventArgs(int progress, int total, string statusDisplay, UpdateStatus updateStatus, object tag = null)
		{
			this.progress = progress;
			this.total = total;
			this.statusDisplay = statusDisplay;
			this.tag = tag;
			this.updateStatus = updateStatus;
		}

		/// <summary>
		/// Requests that the application task it is flagging be cancelled.
		/// </summary>
		public void RequestCancel()
		{
			// Each request method overwrites the status, so the task sees only the last request
			// made.
			updateStatus = UpdateStatus.Cancelled;
		}

		/// <summary>
		/// Requests that the application task it is flagging be paused.  Because this class is a EventArgs, 
		/// issuing this request will also cause the application task is is flagging to be cancelled. But, that
		/// is okay because the application task must actually perform the pause logic internally.
		/// </summary>
		public void RequestPaused()
		{
			updateStatus = UpdateStatus.Paused;
		}
		/// <summary>
		/// Resumes an operation that has been paused.
		/// </summary>
		public void RequestResume()
		{
			// Running replaces whatever status was set before. A resume after RequestCancel
			// therefore clears the cancellation.
			updateStatus = UpdateStatus.Running;
		}
	}
}
