/*
 * Describes a user or group that access entries can name, with its GUID, type and names, plus a
 * helper that sorts by short name.
 */
using System;
using System.Collections.Generic;

namespace Renronia.Security {
	public class TrusteeInfo : System.IComparable
	{
		/// <summary>
		/// TrusteeGUID
		/// </summary>
		public Guid		TrusteeGUID;

		/// <summary>
		/// 'User', 'SecurityGroup'
		/// </summary>
		public string	TrusteeType;

		/// <summary>
		/// account name
		/// </summary>
		public string	TrusteeShortName;

		/// <summary>
		/// full name
		/// </summary>
		public string	TrusteeDisplayName;
		public bool	IsPurelyInherited = false;

		#region IComparable

		public int CompareTo(Object obj)
		{
			TrusteeInfo other = (TrusteeInfo)obj;
			// Compares the other GUID to this one, so sorting puts trustees in descending GUID
			// order; an argument that is not a TrusteeInfo throws InvalidCastException.
			return other.TrusteeGUID.CompareTo(TrusteeGUID);
		}

		#endregion

		#region Static methods

		public static void SortByShortName(List<TrusteeInfo> trusteeInfoList)
		{
			// Sorts the given list in place by short name.
			trusteeInfoList.Sort(new TrusteeInfoTrusteeShortNameComparer());
		}

		#endregion //Static methods
	}
}
