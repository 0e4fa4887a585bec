/*
 * Named folder permission masks built from the folder-specific and standard rights, offered by
 * FileFolderSecurityInformation for folders.
 */
namespace Renronia.Security {
	public class FolderPermissions
	{
		public const uint FullControl		= 0x000F01BF;
		/// <summary>
		/// Modify is the union of ReadAndExecute, Write and StandardAccessRight.Delete;
		/// DELETE_CHILD is not part of it.
		/// </summary>
		public const uint Modify			= StandardAccessRight.Delete 			|
			FolderSpecificRights.READ_ATTRIBUTES	|
			FolderSpecificRights.READ_EA			|
			StandardAccessRight.ReadSecurity		|
			FolderSpecificRights.LIST_DIRECTORY		|
			FolderSpecificRights.TRAVERSE			|
			FolderSpecificRights.WRITE_ATTRIBUTES	|
			FolderSpecificRights.ADD_FILE			|
			FolderSpecificRights.ADD_SUBDIRECTORY	|
			FolderSpecificRights.WRITE_EA;
		public const uint ReadAndExecute	= FolderSpecificRights.READ_ATTRIBUTES	| 
			FolderSpecificRights.READ_EA			|
			StandardAccessRight.ReadSecurity		|
			FolderSpecificRights.LIST_DIRECTORY		|
			FolderSpecificRights.TRAVERSE;
		/// <summary>
		/// ListFolderContents holds the same bits as ReadAndExecute, so a search by exact mask such
		/// as AccessControlList.FindAce cannot tell the two apart.
		/// </summary>
		public const uint ListFolderContents	= FolderSpecificRights.LIST_DIRECTORY	|
			FolderSpecificRights.READ_ATTRIBUTES	| 
			FolderSpecificRights.READ_EA			|
			StandardAccessRight.ReadSecurity		|
			FolderSpecificRights.TRAVERSE;
		/// <summary>
		/// Read is ReadAndExecute without TRAVERSE.
		/// </summary>
		public const uint Read				= FolderSpecificRights.LIST_DIRECTORY	|
			FolderSpecificRights.READ_ATTRIBUTES	|
			FolderSpecificRights.READ_EA			|
			StandardAccessRight.ReadSecurity;
		public const uint Write				= FolderSpecificRights.ADD_FILE			|
			FolderSpecificRights.ADD_SUBDIRECTORY	|
			FolderSpecificRights.WRITE_ATTRIBUTES	|
			FolderSpecificRights.WRITE_EA			|
			StandardAccessRight.ReadSecurity;
	}
}
