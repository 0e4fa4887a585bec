using System;

namespace Renronia.Snapins
{
	/// <summary>
	/// Identifies a class property that has special meaning to the snapin architecture.
	/// </summary>
	public class SnapInAttribute : Attribute
	{
		/// <summary>
		/// Carries no data. Only its presence on a member can be tested.
		/// </summary>
		public SnapInAttribute()
		{
		}
	}
}
