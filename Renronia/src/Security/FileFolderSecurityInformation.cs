/*
 * Supplies the permission choices and the stored access control list for one file or folder,
 * identified by a GUID SID, through the ISecurityInformation members. The offered permissions
 * depend only on whether the object is a folder, and they exist only for the empty object type,
 * the single type GetObjectTypes reports. GetSecurity loads the list from the database with
 * AccessControlList.Fetch, and SetSecurity writes it back with AccessControlList.Save on the
 * caller's connection. The read and write flags given to the constructor are only returned through
 * CanReadACL and CanWriteACL.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace Renronia.Security
{
	public class FileFolderSecurityInformation : ISecurityInformation
	{
		protected Guid   sid;
		protected string sidDescription;
		protected bool   isFolder;
		protected bool	 canReadACL;
		protected bool	 canWriteACL;

		/// <summary>
		/// All values are stored as given; isFolder selects the folder or the file permission list
		/// in GetAccessPermissions.
		/// </summary>
		public FileFolderSecurityInformation(Guid sid, string sidDescription, bool isFolder, bool canReadACL, bool canWriteACL)
		{
			this.sid = sid;
			this.sidDescription = sidDescription;
			this.isFolder = isFolder;
			this.canReadACL = canReadACL;
			this.canWriteACL = canWriteACL;
		}

		/// <summary>
		/// Returns a fresh list on each call, so callers may change it, and being virtual it lets a
		/// subclass replace the set. The masks come from FolderPermissions, where Read &amp;&amp;
		/// Execute and List Folder Contents hold the same bits.
		/// </summary>
		protected virtual List<AccessPermission> GetFolderAccessPermissions() 
		{
			List<AccessPermission> accessPermissions = new List<AccessPermission>();

			AccessPermission permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FolderPermissions.FullControl;
			permission.Name = "Full Control";
			accessPermissions.Add(permission);

			permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FolderPermissions.Modify;
			permission.Name = "Modify";
			accessPermissions.Add(permission);

			permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FolderPermissions.ReadAndExecute;
			permission.Name = "Read && Execute";
			accessPermissions.Add(permission);

			permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FolderPermissions.ListFolderContents;
			permission.Name = "List Folder Contents";
			accessPermissions.Add(permission);

			permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FolderPermissions.Write;
			permission.Name = "Write";
			accessPermissions.Add(permission);

			permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FolderPermissions.Read;
			permission.Name = "Read";
			accessPermissions.Add(permission);

			return accessPermissions;
		}

		/// <summary>
		/// File counterpart with five entries and no List Folder Contents, using the
		/// FilePermissions masks.
		/// </summary>
		protected virtual List<AccessPermission> GetFileAccessPermissions() 
		{
			List<AccessPermission> accessPermissions = new List<AccessPermission>();

			AccessPermission permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FilePermissions.FullControl;
			permission.Name = "Full Control";
			accessPermissions.Add(permission);

			permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FilePermissions.Modify;
			permission.Name = "Modify";
			accessPermissions.Add(permission);

			permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FilePermissions.ReadAndExecute;
			permission.Name = "Read & Execute";
			accessPermissions.Add(permission);

			permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FilePermissions.Write;
			permission.Name = "Write";
			accessPermissions.Add(permission);

			permission = new AccessPermission();
			permission.ObjectType = System.Guid.Empty;
			permission.Mask = FilePermissions.Read;
			permission.Name = "Read";
			accessPermissions.Add(permission);

			return accessPermissions;
		}

		protected virtual List<AccessPermission> GetAdvancedFolderAccessPermissions()
		{
			return null;
		}
		protected virtual List<AccessPermission> GetAdvancedFileAccessPermissions()
		{
			return null;
		}

		#region ISecurityInformation Members

        /// <summary>
        /// Always a one-element list holding Guid.Empty, which matches GetAccessPermissions
        /// returning a list only for that type.
        /// </summary>
        public virtual List<Guid> GetObjectTypes()
		{
            List<Guid> objectTypes = new List<Guid>();

			// file system does not support ACEs with object type:
			objectTypes.Add(System.Guid.Empty);
			return objectTypes;
		}

        /// <summary>
        /// Returns null for any object type that Toolkit.IsNullGuid rejects, and otherwise a fresh
        /// folder or file list chosen by isFolder.
        /// </summary>
        public virtual List<AccessPermission> GetAccessPermissions(Guid objectType)
		{
			// file system security does NOT support object types (sub-rights):
			if (!Toolkit.IsNullGuid(objectType))
				return null;

			if (isFolder) 
			{
				return this.GetFolderAccessPermissions();
			}
			else 
			{
				return this.GetFileAccessPermissions();
			}
		}

        /// <summary>
        /// Creates a new list for this SID and fills it with Fetch using markAsInherited false, so
        /// only rows deeper than one generation get the inherited flag; Fetch's return value is
        /// ignored.
        /// </summary>
        public virtual AccessControlList GetSecurity(DbConnection conn)
		{
			//	Locate the data from the database:
			AccessControlList retValue = new AccessControlList(sid);
			//  Fetch the data:
			retValue.Fetch(conn, sid, false);
			return retValue;
		}

        /// <summary>
        /// Any exception from Save is rethrown unchanged, so a true result only means Save
        /// finished. Save deletes the SID's rows first, so a failure partway can leave them deleted
        /// when no transaction is active.
        /// </summary>
        public virtual bool SetSecurity(DbConnection connection, AccessControlList acl)
        {
            // call AccessControlList.Save
            // do not guarantee that a transaction is being used
            try
            {
                acl.Save(connection);
            }
            catch
            {
                throw;
            }
            return true;
        }

		public bool CanReadACL()
		{
			return canReadACL;
		}

		public bool CanWriteACL()
		{
			return canWriteACL;
		}

		#endregion

	}
}
