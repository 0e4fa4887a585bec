using System.Collections;
using System.Windows.Forms;
using System.Collections.Generic;
using TreeListViewControls;

namespace GalnoBex.Controls
{
	/// <summary>
	/// This class is an implementation of the 'IComparer' interface.
	/// </summary>
	public abstract class TreeColumnSorter : IComparer<Node>
	{
		/// <summary>
		/// Specifies the column to be sorted
		/// </summary>
		private int ColumnToSort;
		/// <summary>
		/// Specifies the order in which to sort (i.e. 'Ascending').
		/// </summary>
		private SortOrder OrderOfSort;
		/// <summary>
		/// Case insensitive comparer object
		/// </summary>
		private IComparer ObjectCompare;

		/// <summary>
		/// Class constructor.  Initializes various elements
		/// </summary>
		public TreeColumnSorter()
		{
			// Initialize the column to '0'
			ColumnToSort = 0;

			// Initialize the sort order to 'descending'
			OrderOfSort = SortOrder.Descending;

			// Initialize the CaseInsensitiveComparer object
			ObjectCompare = new CaseInsensitiveComparer();
		}

		/// <summary>
		/// Implementations compare nodes by SortColumn and multiply the result by OrderModifier()
		/// to apply the direction.
		/// </summary>
		public abstract int Compare(Node x, Node y);

		/// <summary>
		/// Returns 1 for Ascending, -1 for Descending and 0 for None. A raw result of 3 becomes 3
		/// or -3; with None every pair compares equal, so sorting leaves no defined order.
		/// </summary>
		protected int OrderModifier()
		{
			if(OrderOfSort == SortOrder.Ascending) {
				return 1;
			} else if (OrderOfSort == SortOrder.Descending) {
				return -1;
			} else {
				return 0;
			}
		}
		/// <summary>
		/// Gets or sets the number of the column to which to apply the sorting
		/// operation (Defaults to '0').
		/// </summary>
		public int SortColumn {
			set {
				ColumnToSort = value;
			}
			get {
				return ColumnToSort;
			}
		}
		/// <summary>
		/// Gets or sets the order of sorting to apply (for example,
		/// 'Ascending' or 'Descending').
		/// </summary>
		public System.Windows.Forms.SortOrder Order {
			set {
				OrderOfSort = value;
			}
			get {
				return OrderOfSort;
			}
		}
	}
}
