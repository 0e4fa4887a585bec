using System;

namespace Renronia.Snapins
{
	/// <summary>
	/// EventArgs used in snapins for event notifications.
	/// </summary>
	public class BrowseEventArgs : EventArgs {
		#region Properties
		/// <summary>
		/// The GUID of the old node being replaced.
		/// </summary>
		public Guid OldNodeGuid {
			get { return oldNodeGuid; }
			set { oldNodeGuid = value; }
		}

		/// <summary>
		/// The GUID of the new node.
		/// </summary>
		public Guid NewNodeGuid {
			get { return newNodeGuid; }
			set { newNodeGuid = value; }
		}

		/// <summary>
		/// The old node.
		/// </summary>
		public object OldNode {
			get { return oldNode; }
			set { oldNode = value; }
		}

		/// <summary>
		/// The new node.
		/// </summary>
		public object NewNode {
			get { return newNode; }
			set { newNode = value; }
		}
		#endregion

		/// <summary>
		/// All four values have setters, so any handler of the same raise can replace them and
		/// later handlers see the change.
		/// </summary>
		private Guid oldNodeGuid;
		private Guid newNodeGuid;
		private Object oldNode;
		private Object newNode;

		/// <summary>
		/// BrowseEventArgs constructor.
		/// </summary>
		/// <param name="oldNodeGuid">The GUID of the old node being replaced.</param>
		/// <param name="newNodeGuid">The GUID of the new node.</param>
		/// <param name="oldNode">The old node.</param>
		/// <param name="newNode">The new node</param>
		public BrowseEventArgs(Guid oldNodeGuid, Guid newNodeGuid, object oldNode, object newNode)
		{
			// Stored as given. Guid.Empty and null nodes are accepted.
			this.oldNodeGuid = oldNodeGuid;
			this.newNodeGuid = newNodeGuid;
			this.oldNode = oldNode;
			this.newNode = newNode;
		}
	}
}
