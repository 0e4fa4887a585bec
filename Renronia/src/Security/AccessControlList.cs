/*
 * Keeps the access control entries of one secured object, identified by a GUID SID, as a list and
 * answers questions about them. Entries come in through the Add methods or through Fetch, which
 * reads the resolved hierarchy from the database and marks rows from ancestors as inherited; Save
 * writes back only entries without the inherited flag. AccessMasks is the single pass the mask
 * queries build on: it matches entries by trustee and object type and splits them into local and
 * inherited allow and deny masks. The FindAce overloads return the first entry matching a mask,
 * and the do-not-inherit pair adds or removes a trustee-less marker entry.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Renronia.Security
{
	/// <summary>
	/// Summary description for AccessControlList.
	/// </summary>
	public class AccessControlList : List<AccessControlEntry>
	{
		/// <summary>
		/// Every entry created by the Add methods is stamped with this object GUID, and Save writes
		/// it into each inserted row and uses it to delete the old ones.
		/// </summary>
		protected Guid sid;
		public Guid SID
		{
			get {return sid;}
			set {sid = value;}
		}

		public AccessControlList(Guid sid)
		{
			this.sid = sid;
		}

		/// <summary>
		/// Builds a multi-line dump: the base type text, a header with the SID, then one line per
		/// entry from AccessControlEntry.ToString in list order; an empty list gives just the
		/// header.
		/// </summary>
		public override string ToString()
		{
			string retValue;
			retValue = base.ToString() + Environment.NewLine + "\tAccess Control List for sid " + sid.ToString();
			foreach (AccessControlEntry ace in this)
				retValue = retValue + Environment.NewLine + ace.ToString();
			return retValue;
		}

		#region Add methods
		
		public AccessControlEntry AddAccessAllowed(TrusteeInfo trustee, uint accessMask)
		{
			return AddAccessAllowed(trustee, accessMask, Guid.Empty);
		}

		/// <summary>
		/// Creates an allow entry for this list's SID with no flags and appends it. The returned
		/// entry is the same object held in the list, so callers can change it afterwards, as
		/// SetDoNotInheritFlag does with Flags. The two-argument overload passes an empty
		/// objectType.
		/// </summary>
		public AccessControlEntry AddAccessAllowed(TrusteeInfo trustee, uint accessMask, Guid objectType)
		{
			AccessControlEntry entry;
			entry = new AccessControlEntry();
			entry.SID = SID;
			entry.AceType = AccessControlEntryType.Allow;
			entry.Flags = AceFlags.None;
			entry.ObjectType = objectType;
			entry.AccessMask = accessMask;
			// With a null trustee only TrusteeGUID is set, to Guid.Empty, and the trustee type and
			// names stay at the entry's defaults.
			if (trustee != null) 
			{
				entry.TrusteeGUID = trustee.TrusteeGUID;
				entry.TrusteeType = trustee.TrusteeType;
				entry.TrusteeShortName = trustee.TrusteeShortName;
				entry.TrusteeDisplayName = trustee.TrusteeDisplayName;
			} 
			else
				entry.TrusteeGUID = Guid.Empty;
			this.Add(entry);
			return entry;
		}

		public AccessControlEntry AddAccessDenied(TrusteeInfo trustee, uint accessMask)
		{
			return AddAccessDenied(trustee, accessMask, Guid.Empty);
		}

		/// <summary>
		/// Same as the allow variant except for the Deny type; a deny entry's bits are cleared from
		/// the result of AccessMask whichever source the allow bits came from.
		/// </summary>
		public AccessControlEntry AddAccessDenied(TrusteeInfo trustee, uint accessMask, Guid objectType)
		{
			AccessControlEntry entry;
			entry = new AccessControlEntry();
			entry.SID = SID;
			entry.AceType = AccessControlEntryType.Deny;
			entry.Flags = AceFlags.None;
			entry.ObjectType = objectType;
			entry.AccessMask = accessMask;
			if (trustee != null) 
			{
				entry.TrusteeGUID = trustee.TrusteeGUID;
				entry.TrusteeType = trustee.TrusteeType;
				entry.TrusteeShortName = trustee.TrusteeShortName;
				entry.TrusteeDisplayName = trustee.TrusteeDisplayName;
			} 
			else
				entry.TrusteeGUID = System.Guid.Empty;
			this.Add(entry);
			return entry;
		}
		
		#endregion	//	Add methods

		#region Access mask methods	
		
		/// <summary>
		/// Effective rights: all allow bits OR-ed together, with any deny bit, local or inherited,
		/// cleared. Example: local allow 0x3, inherited allow 0x4 and inherited deny 0x2 give 0x7
		/// &amp; ~0x2 = 0x5, so local and inherited entries weigh the same here.
		/// </summary>
		public uint AccessMask(Guid trusteeGUID, Guid objectType)
		{
			uint localAllowMask;
			uint inheritedAllowMask;
			uint localDenyMask;
			uint inheritedDenyMask;
			AccessMasks(trusteeGUID, objectType, out localAllowMask, out inheritedAllowMask, out localDenyMask, out inheritedDenyMask);
			// local rights surpass the inherited ones...
			return ((localAllowMask | inheritedAllowMask) & ~(localDenyMask | inheritedDenyMask));
		}

		/// <summary>
		/// Union of local and inherited allow bits, with no deny entries applied.
		/// </summary>
		public uint AllowAccessMask(Guid trusteeGUID, Guid objectType)
		{
			uint localAllowMask;
			uint inheritedAllowMask;
			uint localDenyMask;
			uint inheritedDenyMask;
			AccessMasks(trusteeGUID, objectType, out localAllowMask, out inheritedAllowMask, out localDenyMask, out inheritedDenyMask);
			return (localAllowMask | inheritedAllowMask);
		}

		/// <summary>
		/// Union of local and inherited deny bits, regardless of any allow entries.
		/// </summary>
		public uint DenyAccessMask(Guid trusteeGUID, Guid objectType)
		{
			uint localAllowMask;
			uint inheritedAllowMask;
			uint localDenyMask;
			uint inheritedDenyMask;
			AccessMasks(trusteeGUID, objectType, out localAllowMask, out inheritedAllowMask, out localDenyMask, out inheritedDenyMask);
			return (localDenyMask | inheritedDenyMask);
		}

		/// <summary>
		/// Scans all entries once and ORs each matching entry's mask into one of four outputs,
		/// chosen by its inherited flag and its allow or deny type; entry types other than Allow
		/// and Deny are skipped. A match needs the exact trustee GUID and the exact object type, so
		/// an entry with an empty object type does not count towards a query for a specific one.
		/// </summary>
		public void AccessMasks(Guid trusteeGUID, Guid objectType, out uint localAllowMask, out uint inheritedAllowMask, out uint localDenyMask, out uint inheritedDenyMask)
		{
			localAllowMask = 0;
			inheritedAllowMask = 0;
			localDenyMask = 0;
			inheritedDenyMask = 0;
			// All four masks stay zero when Toolkit.IsNullGuid accepts the trustee GUID.
			if (!Toolkit.IsNullGuid(trusteeGUID))
			{
				for (int i=0; i <= this.Count-1; i++)
				{
					AccessControlEntry ace = this[i] as AccessControlEntry;
					if (ace != null &&
						trusteeGUID.Equals(ace.TrusteeGUID) &&
						ace.ObjectType.Equals(objectType))
					{
						if ((ace.Flags & AceFlags.INHERITED_ACE) != 0)
						{
							switch (ace.AceType)
							{
								case AccessControlEntryType.Allow: 
									inheritedAllowMask |= ace.AccessMask;
									break;
								case AccessControlEntryType.Deny: 
									inheritedDenyMask |= ace.AccessMask;
									break;
							}
						}
						else
						{
							switch (ace.AceType)
							{
								case AccessControlEntryType.Allow: 
									localAllowMask |= ace.AccessMask;
									break;
								case AccessControlEntryType.Deny: 
									localDenyMask |= ace.AccessMask;
									break;
							}
						}
					}
				}
			}
		}
		
		#endregion // Access mask methods

		#region AccessMask with a connection
		
		public static bool AccessCheck(DbConnection conn, Guid sid, Guid trusteeGUID, uint desiredAccess)
		{
			return false;
		}
	
		#endregion //	AccessMask with a connection


		#region Find ACE Methods	
		
		/// <summary>
		/// Looks for a non-inherited entry with exactly this trustee, mask, type and object type;
		/// returns null if there is none.
		/// </summary>
		public AccessControlEntry FindLocalAce(Guid trusteeGUID, uint accessMask, AccessControlEntryType aceType, Guid objectType)
		{
			return FindAce(trusteeGUID, accessMask, aceType, objectType, false);
		}

		/// <summary>
		/// Same search, limited to entries that carry the inherited flag.
		/// </summary>
		public AccessControlEntry FindInheritedAce(Guid trusteeGUID, uint accessMask, AccessControlEntryType aceType, Guid objectType)
		{
			return FindAce(trusteeGUID, accessMask, aceType, objectType, true);
		}

		/// <summary>
		/// Returns the first entry in list order whose type and mask equal the arguments, whose
		/// inherited flag agrees with inheritedAce, and whose trustee and object type match;
		/// returns null when nothing matches. The mask must be equal, not merely contain the bits,
		/// so an entry with 0x3 is not found when searching for 0x1.
		/// </summary>
		public AccessControlEntry FindAce(Guid trusteeGUID, uint accessMask, AccessControlEntryType aceType, Guid objectType, bool inheritedAce)
		{
			AccessControlEntry retValue = null;
			for (int i=0; i <= this.Count-1; i++)
			{
				AccessControlEntry item = this[i] as AccessControlEntry;
				// locate the correct entry
				if (item != null)
				{
					if (item.AceType == aceType)
					{
						if (item.AccessMask == accessMask)
						{
							// An entry whose inherited flag differs from the requested kind is
							// skipped before its trustee and object type are compared.
							if ((item.Flags & AceFlags.INHERITED_ACE) != 0)
							{
								if (!inheritedAce)
									continue;
							}
							else
							{
								if (inheritedAce)
									continue;
							}
							if ( item.TrusteeGUID.Equals(trusteeGUID) && 
								 item.ObjectType.Equals(objectType))
							{
								retValue = item;
								break;
							}
						}
					}
				}
			}
			return retValue;
		}

		/// <summary>
		/// Same search as the overload above but for any trustee; the first entry in list order
		/// that fits wins.
		/// </summary>
		public AccessControlEntry FindAce(uint accessMask, AccessControlEntryType aceType, Guid objectType, bool inheritedAce)
		{
			foreach (AccessControlEntry item in this) 
				if (	item.AceType == aceType &&
						item.ObjectType == objectType)
					if (item.AccessMask == accessMask)
					{
						if ((item.Flags & AceFlags.INHERITED_ACE) != 0)
						{
							if (!inheritedAce)
								continue;
						}
						else
						{
							if (inheritedAce)
								continue;
						}
						return item;
					}
			return null;
		}

		/// <summary>
		/// Ignores both trustee and entry type, so the first allow or deny entry with this mask,
		/// object type and inheritance kind is returned.
		/// </summary>
		public AccessControlEntry FindAce(uint accessMask, Guid objectType, bool inheritedAce)
		{
			foreach (AccessControlEntry item in this) 
				if (item.ObjectType == objectType)
					if (item.AccessMask == accessMask)
					{
						if ((item.Flags & AceFlags.INHERITED_ACE) != 0)
						{
							if (!inheritedAce)
								continue;
						}
						else
						{
							if (inheritedAce)
								continue;
						}
						return item;
					}
			return null;
		}

		/// <summary>
		/// Loosest lookup: the first entry with this object type and exact mask, whatever its
		/// trustee, type or inherited flag.
		/// </summary>
		public AccessControlEntry FindAce(uint accessMask, Guid objectType)
		{
			foreach (AccessControlEntry item in this) 
				if (item.ObjectType == objectType)
					if (item.AccessMask == accessMask)
						return item;
			return null;
		}
		
		#endregion	// Find ACE methods

		#region Save
		
		/// <summary>
		/// Replaces the stored entries for this SID. It deletes every row for the SID, then builds
		/// a batch of INSERTs into a session temporary table, creates that table, runs the batch
		/// (which ends by copying the rows into AccessControlEntries) and drops the table. The
		/// delete runs first as its own statement, so if a later step throws, the old rows are
		/// already gone unless the caller holds a transaction on the connection.
		/// </summary>
		public void Save(DbConnection conn)
		{
			string sqlBatch = "";
			
			//	Accumulate inserts:
			foreach (AccessControlEntry item in this)
			{
				if (item != null)
				{
					// do not save inherited aces:
					if ((item.Flags & AceFlags.INHERITED_ACE) == 0)
					{
						// Each row takes this list's SID rather than the entry's own SID, and
						// stores the enum type and Flags as integers.
						sqlBatch = sqlBatch + "INSERT #AccessControlEntries_BatchInsert(sid, Type, Flags, AccessMask, ObjectType, TrusteeGUID)" + Environment.NewLine;
						sqlBatch = sqlBatch + "VALUES(" + Environment.NewLine;
						sqlBatch = sqlBatch + Toolkit.GuidToQuotedStr(this.SID) + ", ";
						sqlBatch = sqlBatch + ((int)item.AceType).ToString() + ", ";
						sqlBatch = sqlBatch + ((int)item.Flags).ToString() + ", ";
						sqlBatch = sqlBatch + item.AccessMask.ToString() + ", ";
						sqlBatch = sqlBatch + Toolkit.GuidToQuotedStr(item.ObjectType) + ", ";
						sqlBatch = sqlBatch + Toolkit.GuidToQuotedStr(item.TrusteeGUID) + ")" + Environment.NewLine;
					}
				}
			}
			//	Prepare the batch
			string createTempTable = @"CREATE TABLE #AccessControlEntries_BatchInsert (
	[SID] [uniqueidentifier] NOT NULL ,
	[Type] [int] NOT NULL ,
	[Flags] [int] NOT NULL CONSTRAINT [DF_AccessControlEntries_Flags] DEFAULT (0),
	[AccessMask] [int] NOT NULL CONSTRAINT [DF_AccessControlEntries_AccessMask] DEFAULT (0),
	[ObjectType] [uniqueidentifier] NULL ,
	[TrusteeGUID] [uniqueidentifier] NULL)";
			string dropTempTable = @"DROP TABLE #AccessControlEntries_BatchInsert";
			// The copy uses SELECT *, so the temporary table's columns must keep the same count
			// and order as those of AccessControlEntries.
			sqlBatch = sqlBatch + Environment.NewLine + Environment.NewLine +
				@"INSERT INTO AccessControlEntries
SELECT * FROM #AccessControlEntries_BatchInsert";
			//	Delete the original entries:
			string sqlDelete = @"DELETE FROM AccessControlEntries
WHERE sid = " + Toolkit.GuidToQuotedStr(SID);
			//	Delete	rows:
			ADOHelper.ExecuteNonQuery(conn, sqlDelete);
			//	Perform the insert:
			if (sqlBatch != "")
			{
				// A '#' table lives for the database session, so a table left over from an earlier
				// call on the same session is dropped first to keep the CREATE from failing; all
				// of these statements must run on the same open connection.
				ADOHelper.ExecuteNonQuery(conn, 
					@"if object_id('tempdb.dbo.#AccessControlEntries_BatchInsert') is not null
	DROP TABLE #AccessControlEntries_BatchInsert");
				ADOHelper.ExecuteNonQuery(conn, createTempTable);
				ADOHelper.ExecuteNonQuery(conn, sqlBatch);
				ADOHelper.ExecuteNonQuery(conn, dropTempTable);
			}
		}
		
		#endregion //	Save

		#region Fetch
		
		/// <summary>
		/// Appends one entry per row of AccessControlRecursive for the node, without clearing the
		/// list first, joined with Trustees for the names; the LEFT JOIN keeps entries whose
		/// trustee has no Trustees row. Rows come in descending Generations order, so entries from
		/// the most distant ancestor are added first. Every entry gets fetchSid as its SID, and the
		/// method returns true whenever the query completes.
		/// </summary>
		public bool Fetch(DbConnection conn, Guid fetchSid, bool markAsInherited)
		{
			string sql = @"
                    SELECT DISTINCT
	                    ACER.*, 
	                    Trustees.TrusteeType,
	                    Trustees.ShortName,
	                    Trustees.DisplayName
                    FROM AccessControlRecursive ACER
LEFT JOIN Trustees ON ACER.TrusteeGUID = Trustees.TrusteeGUID WHERE NodeGUID = " + Toolkit.GuidToQuotedStr(fetchSid) + @"
ORDER BY Generations DESC";
			DbDataReader reader = ADOHelper.ExecuteReaderServer(conn, sql);
			try
			{
				while (reader.Read()) 
				{
					AccessControlEntry item = new AccessControlEntry();
					item.TrusteeType = SQLUtils.ReadString(reader, "TrusteeType");
					item.TrusteeShortName = SQLUtils.ReadString(reader, "ShortName");
					item.TrusteeDisplayName = SQLUtils.ReadString(reader, "DisplayName");
					item.InheritedDepth = SQLUtils.ReadInt(reader, "Generations");
					item.SID = fetchSid;
					item.AceType = (AccessControlEntryType)SQLUtils.ReadInt(reader, "Type");
					item.Flags = (AceFlags)SQLUtils.ReadInt(reader, "Flags");
					// A depth above 1 marks the row as coming from an ancestor, so depth 1 counts
					// as the node's own entry. markAsInherited forces the flag on every row, and
					// Save would then skip all of them.
					if (item.InheritedDepth > 1)
						item.Flags = item.Flags | AceFlags.INHERITED_ACE;
					if (markAsInherited)
						item.Flags = item.Flags | AceFlags.INHERITED_ACE;
					item.ObjectType = SQLUtils.ReadGuid(reader, "ObjectType");

					item.AccessMask = Toolkit.ReadUInt32(reader, "AccessMask");
					item.TrusteeGUID = SQLUtils.ReadGuid(reader, "TrusteeGUID");
					this.Add(item);
				}
			}
			finally 
			{
				// Closing in finally means an exception while reading rows does not leave the
				// reader open on the connection.
				reader.Close();
			}
			return true;
		}
		
		#endregion //	Fetch

		#region Clear up

		/// <summary>
		/// Walks backwards so RemoveAt does not shift entries still to be visited. Every entry with
		/// the no-inherit flag loses it: an entry for a real trustee keeps its other flags, while a
		/// trustee-less entry, the marker that SetDoNotInheritFlag adds, is removed outright.
		/// </summary>
		public void ClearDoNotInheritFlag()
		{
			// loop backwards:
			for (int i = this.Count - 1; i >= 0; i--)
			{
				AccessControlEntry ace = this[i] as AccessControlEntry;
				if ((ace.Flags & AceFlags.NO_INHERIT_ACE) != 0)
				{
					// do not inherit from other trustees:
					if (ace.TrusteeGUID != System.Guid.Empty)
					{
						ace.Flags = ace.Flags & ~AceFlags.NO_INHERIT_ACE;
					}
					// remove just "do not inherit" rule
					else
					{
						this.RemoveAt(i);
					}
				}
			}
		}

		/// <summary>
		/// Adds a single trustee-less allow entry with mask 0 whose only flag is the no-inherit
		/// flag, unless an entry with exactly that flag value is already present;
		/// ClearDoNotInheritFlag removes it again.
		/// </summary>
		public void SetDoNotInheritFlag()
		{
			AccessControlEntry ace;
			foreach (AccessControlEntry aceExisting in this)
			{
				// Flags is compared for equality, so a trustee-less entry that carries the
				// no-inherit flag together with other flags does not count, and a second marker is
				// added.
				if (aceExisting.Flags == AceFlags.NO_INHERIT_ACE &&
					aceExisting.TrusteeGUID == System.Guid.Empty)
				{
					// no need to add another one:
					return;
				}
			}
			// AddAccessAllowed with a null trustee gives an empty trustee GUID and no flags, and
			// the next line replaces the flags.
			ace = this.AddAccessAllowed(null, 0);
			ace.Flags = AceFlags.NO_INHERIT_ACE;
		}
		
		#endregion // Clear up

	}
}
