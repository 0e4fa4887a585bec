/*
 * One cached granted mask for a user, SID and object type, ordered so that Security can keep its
 * cache sorted for binary search.
 */
using System;

namespace Renronia.Security {
	/// <summary>
	/// Descriptor of a cached entry.
	/// </summary>
	class SecurityCacheUserEntry : IComparable
	{
		public Guid UserGUID;
		public Guid SID;
		public Guid ObjectType;
		public uint AccessMask;

		public System.DateTime EntryTimestamp;

		//IComparable
		public int CompareTo(Object obj)
		{
			// Orders by UserGUID, then SID, then ObjectType. AccessMask and EntryTimestamp are not
			// compared, so a key with only these three set finds the stored entry, and a non-entry
			// argument throws InvalidCastException.
			SecurityCacheUserEntry o = (SecurityCacheUserEntry)obj;
			int retValue = UserGUID.CompareTo(o.UserGUID);
			if (retValue == 0)
			{
				retValue = SID.CompareTo(o.SID);
				if (retValue == 0)
				{
					retValue = ObjectType.CompareTo(o.ObjectType);
				}
			}
			return retValue;
		}
	}
}
