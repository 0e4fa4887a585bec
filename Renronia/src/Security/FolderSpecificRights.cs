namespace Renronia.Security 
{
	/// <summary>
	/// These use the same bit positions as FileSpecificRights, so a mask reads as file or folder
	/// rights depending on the item. ToPermissionString always uses the file names.
	/// </summary>
	public class FolderSpecificRights
	{
        // Folder Access Rights
		public const uint LIST_DIRECTORY     = 0x00000001;   // directory
		public const uint ADD_FILE            = 0x00000002;   // directory
		public const uint ADD_SUBDIRECTORY    = 0x00000004;	// directory
		public const uint READ_EA             = 0x00000008;	// file & directory
		public const uint WRITE_EA            = 0x00000010;	// file & directory
		public const uint TRAVERSE            = 0x00000020;	// directory
		public const uint DELETE_CHILD        = 0x00000040;	// directory
		public const uint READ_ATTRIBUTES     = 0x00000080;	// file & directory
		public const uint WRITE_ATTRIBUTES    = 0x00000100;	// file & directory
	}
}
