/*
 * Answers whether a user holds a set of rights on a secured node, and keeps the granted masks in a
 * per-instance cache. Every AccessCheckByUser overload ends in the one that takes a connection,
 * after filling in the default user and object type or opening a connection from ConnectionFactory
 * as needed. That overload calls GetUserGrantedAccessMask, which looks up the user, SID and object
 * type in a list kept sorted for binary search. It runs the GrantedMaskByUser procedure only when
 * the entry is missing or older than CacheTimeout, and InvalidateCache drops all entries or those
 * for one SID.
 */
using System;
using System.Data.Common;
using Renronia.Data;
using System.Collections.Generic;


namespace Renronia.Security
{
	public class Security
	{
		private const int CACHE_TIMEOUT = 1;

		/// <summary>
		/// Used by the overloads that take no user GUID, and stays Guid.Empty until set.
		/// </summary>
		private Guid   defaultUserGUID = System.Guid.Empty;
		public Guid   DefaultUserGUID
		{
			set { defaultUserGUID = value; }
			get { return defaultUserGUID; }
		}

		/// <summary>
		/// Object type for the overloads that take none; Guid.Empty by default.
		/// </summary>
		private Guid   defaultObjectType = System.Guid.Empty;
		public Guid   DefaultObjectType
		{
			set { defaultObjectType = value; }
			get { return defaultObjectType; }
		}
		// Cache management objects:
		private List<SecurityCacheUserEntry> userAccessCache = new List<SecurityCacheUserEntry>();
		/// <summary>
		/// A cached mask lives for one second by default; with TimeSpan.Zero practically every
		/// lookup runs the query again.
		/// </summary>
		private System.TimeSpan cacheTimeout = System.TimeSpan.FromSeconds(1);

		/// <summary>
		/// Needed only by the overloads without a connection argument, which throw when it is null.
		/// </summary>
		private IDbConnectionFactory	connectionFactory = null;
		public IDbConnectionFactory	ConnectionFactory
		{
			get	{return connectionFactory;}
			set	{connectionFactory = value;}
		}

		public System.TimeSpan CacheTimeout
		{
			get	{return cacheTimeout;}
			set	{cacheTimeout = value;}
		}

		/// <summary>
		/// Builds a key entry from the three GUIDs and binary-searches the sorted cache with
		/// SecurityCacheUserEntry.CompareTo; returns the stored entry or null.
		/// </summary>
		private object FindCachedEntryByUser(Guid sid, Guid objectType, Guid userGUID)
		{
			SecurityCacheUserEntry findEntry = new SecurityCacheUserEntry();
			findEntry.SID = sid;
			findEntry.ObjectType = objectType;
			findEntry.UserGUID = userGUID;
			int index = userAccessCache.BinarySearch(findEntry);
			if (index >= 0)
				return userAccessCache[index];
			return null;
		}

		/// <summary>
		/// A negative BinarySearch result is the complement of the insertion point, so inserting at
		/// ~index keeps the list sorted for later searches; when the key is already present, the
		/// passed object is not added.
		/// </summary>
		private void AddEntryToCacheByUser(Object cacheEntry)
		{
			SecurityCacheUserEntry newEntry = (SecurityCacheUserEntry)cacheEntry;
			int index = userAccessCache.BinarySearch(newEntry);
			if (index < 0)
			{
				userAccessCache.Insert(~index, newEntry);
			} 
			else
			{
				// no need to add: item already in cache
			}
		}

		/// <summary>
		/// Returns true if the user has access to the specified item.
		/// </summary>
		/// <param name="conn"></param>
		/// <param name="sid"></param>
		/// <param name="desiredAccessMask"></param>
		/// <returns></returns>
		public bool AccessCheckByUser(DbConnection conn, Guid sid, uint desiredAccessMask)
		{
			uint grantedAccess=0;
			return AccessCheckByUser(conn, sid, this.defaultObjectType, desiredAccessMask, this.defaultUserGUID, out grantedAccess);
		}

		public bool AccessCheckByUser(DbConnection conn, Guid sid, Guid objectType, uint desiredAccessMask, Guid userGUID)
		{
			uint grantedAccess=0;
			return AccessCheckByUser(conn, sid, objectType, desiredAccessMask, userGUID, out grantedAccess);
		}

		public bool AccessCheckByUser(DbConnection conn, Guid sid, Guid objectType, uint desiredAccessMask)
		{
			uint grantedAccess=0;
			return AccessCheckByUser(conn, sid, objectType, desiredAccessMask, this.defaultUserGUID, out grantedAccess);
		}

		public bool AccessCheckByUser(Guid sid, uint desiredAccessMask)
		{
			uint grantedAccess=0;
			return AccessCheckByUser(sid, this.defaultObjectType, desiredAccessMask, this.defaultUserGUID, out grantedAccess);
		}

		public bool AccessCheckByUser(Guid sid, Guid objectType, uint desiredAccessMask, Guid userGUID)
		{
			uint grantedAccess=0;
			return AccessCheckByUser(sid, objectType, desiredAccessMask, userGUID, out grantedAccess);
		}

		public bool AccessCheckByUser(Guid sid, Guid objectType, uint desiredAccessMask)
		{
			uint grantedAccess=0;
			return AccessCheckByUser(sid, objectType, desiredAccessMask, this.defaultUserGUID, out grantedAccess);
		}

		/// <summary>
		/// Opens a connection from the factory just for this check and disposes it in finally, even
		/// when the check throws.
		/// </summary>
		public bool AccessCheckByUser(Guid sid, Guid objectType, uint desiredAccessMask, Guid userGUID, out uint grantedAccess)
		{
			if (connectionFactory != null)
			{
				DbConnection conn = connectionFactory.CreateConnection();
				try
				{
					return AccessCheckByUser(conn, sid, objectType, desiredAccessMask, userGUID, out grantedAccess);
				}
				finally
				{
					connectionFactory.DisposeConnection(conn);
				}
			}
			else
				throw new Exception("AccessCheckByUser: ConnectionFactory not assigned");
		}

		/// <summary>
		/// For one fixed user GUID with the empty object type, a request for exactly ReadSecurity,
		/// WriteSecurity or both returns true at once, with a granted mask of 0 and no query.
		/// Otherwise the result is true only when every desired bit is granted: desired 0x00030000
		/// with granted 0x00020000 masks to 0x00020000, which differs, so it is false. A desired
		/// mask of 0 is always true.
		/// </summary>
		public bool AccessCheckByUser(DbConnection connection, Guid sid, Guid objectType, uint desiredAccessMask, Guid userGUID, out uint grantedAccessMask)
		{
			// NOTE!!!
			// Do not cache desired access since it may result with unexpected results:
			//  may occur only when switching authentication (log in/off) and cache did not 
			//  contain defied access entry
			if (userGUID==new Guid("{9F796073-98D6-42DE-A996-5ECBC223A1E2}") && objectType==System.Guid.Empty)
			{
				grantedAccessMask=0;
				if (	(desiredAccessMask==StandardAccessRight.ReadSecurity) ||
						(desiredAccessMask==StandardAccessRight.WriteSecurity) ||
					// attention: accept the combination of Read/Write Owner:
						(desiredAccessMask==(StandardAccessRight.ReadSecurity | StandardAccessRight.WriteSecurity))
					)
					return true;
			}
			grantedAccessMask = GetUserGrantedAccessMask(connection, sid, objectType, userGUID); 
			return ((desiredAccessMask & grantedAccessMask)==desiredAccessMask);
		}
		
		/// <summary>
		/// A new entry goes into the cache before the query runs, with mask 0 and the default
		/// timestamp, so it counts as expired. When the query returns no row or throws, the entry
		/// keeps its old mask and timestamp and the next call queries again, so a new key then
		/// yields 0. Example with the one-second timeout: an entry stamped at time t is reused at t
		/// + 0.5 s and refreshed at t + 1.2 s.
		/// </summary>
		public uint GetUserGrantedAccessMask(DbConnection connection, Guid sid, Guid objectType, Guid userGUID)
		{
			// Cache logic:
			bool cacheExpired = false;
			SecurityCacheUserEntry cacheEntry = (SecurityCacheUserEntry)FindCachedEntryByUser(sid, objectType, userGUID);
			if (cacheEntry != null)
			{
				cacheExpired = (cacheEntry.EntryTimestamp + cacheTimeout) < DateTime.Now;
			}
			else
			{
				cacheExpired = true;
				cacheEntry = new SecurityCacheUserEntry();
				cacheEntry.UserGUID = userGUID;
				cacheEntry.SID = sid;
				cacheEntry.ObjectType = objectType;
				AddEntryToCacheByUser(cacheEntry);
			}
			System.Diagnostics.Debug.Assert(cacheEntry != null, "CacheEntry not assigned");
			
			// if the cache expired, invoke the query:
			if (cacheExpired) 
			{
				// The procedure gets the node, object type and user GUIDs as quoted literals, and
				// only the GrantedAccessMask column of the first row is read.
				string sql = "EXECUTE GrantedMaskByUser @NodeGUID = " +
					Toolkit.GuidToQuotedStr(sid) +
					", @ObjectType = " + Toolkit.GuidToQuotedStr(objectType) +
					", @UserGUID = " + Toolkit.GuidToQuotedStr(userGUID);
				using (DbDataReader reader = ADOHelper.ExecuteReader(connection, sql))
				{
					if (reader.Read()) 
					{
						cacheEntry.AccessMask = Toolkit.ReadUInt32(reader, "GrantedAccessMask");
						cacheEntry.EntryTimestamp = DateTime.Now;
					}
				}
			} 
			// return the cache entry we have:
			return cacheEntry.AccessMask;
		}
		
		/// <summary>
		/// Empties the whole cache, so the next check for any key runs the query.
		/// </summary>
		public void InvalidateCache()
		{
			userAccessCache.Clear();
		}

		public void InvalidateCache(Guid sid)
		{
			// Walks backwards so RemoveAt does not skip entries. It removes every user and object
			// type cached for the SID, and the entries that remain stay sorted.
			for (int i=userAccessCache.Count-1; i>=0; i--)
			{
				SecurityCacheUserEntry ice = (SecurityCacheUserEntry)userAccessCache[i];
				if (ice.SID == sid)
					userAccessCache.RemoveAt(i);
			}
		}
	}
}
