using System;


namespace Renronia.Snapins
{
	/// <summary>
	/// EventArgs used for change notification events between snapins and the snapin host.
	/// </summary>
	public class ChangeNotifyEventArgs : EventArgs {
		/// <summary>
		/// The type of change event.
		/// </summary>
		public ChangeNotifyType ChangeType {
			get { return changeType; }
		}

		/// <summary>
		/// The GUID of the node being changed.
		/// </summary>
		public Guid NodeGUID {
			get { return nodeGUID; }
		}

		/// <summary>
		/// Any extra data.
		/// </summary>
		public object Data {
			get { return data; }
		}

		/// <summary>
		/// The fields have no setters, so handlers cannot alter the notice after construction.
		/// </summary>
		private ChangeNotifyType changeType;
		private System.Guid nodeGUID;
		private object data;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="changeType">The type of change event.</param>
		/// <param name="nodeGUID">The GUID of the node being changed.</param>
		/// <param name="data">Any extra data.</param>
		public ChangeNotifyEventArgs(ChangeNotifyType changeType, System.Guid nodeGUID, object data)
		{
			// No checks are made here. Guid.Empty and null data are accepted.
			this.changeType = changeType;
			this.nodeGUID = nodeGUID;
			this.data = data;
		}
	}
}
