/*
 * Named file permission masks built from the file-specific and standard rights, used for the file
 * permission list in FileFolderSecurityInformation.
 */
namespace Renronia.Security
{
	public class FilePermissions
	{
		/// <summary>
		/// FullControl is a literal rather than a union of the named constants.
		/// </summary>
		public const uint FullControl		= 0x000F01BF;
		/// <summary>
		/// Modify is exactly the union of ReadAndExecute, Write and StandardAccessRight.Delete.
		/// These are compile-time constants, so code that uses them must be rebuilt when a
		/// component value changes.
		/// </summary>
		public const uint Modify			= StandardAccessRight.Delete			| 
			FileSpecificRights.READ_DATA			| 
			FileSpecificRights.READ_ATTRIBUTES		| 
			FileSpecificRights.READ_EA				| 
			StandardAccessRight.ReadSecurity		| 
			FileSpecificRights.WRITE_DATA			| 
			FileSpecificRights.APPEND_DATA			| 
			FileSpecificRights.WRITE_ATTRIBUTES		| 
			FileSpecificRights.WRITE_EA				| 
			FileSpecificRights.EXECUTE;
		/// <summary>
		/// ReadAndExecute is Read plus EXECUTE.
		/// </summary>
		public const uint ReadAndExecute	= FileSpecificRights.READ_DATA			| 
			FileSpecificRights.READ_ATTRIBUTES		| 
			FileSpecificRights.READ_EA				| 
			StandardAccessRight.ReadSecurity		| 
			FileSpecificRights.EXECUTE;
		public const uint Read				= FileSpecificRights.READ_DATA			| 
			FileSpecificRights.READ_ATTRIBUTES		| 
			FileSpecificRights.READ_EA				| 
			StandardAccessRight.ReadSecurity;
		public const uint Write				= FileSpecificRights.WRITE_DATA			| 
			FileSpecificRights.APPEND_DATA			| 
			FileSpecificRights.WRITE_ATTRIBUTES		| 
			FileSpecificRights.WRITE_EA				| 
			StandardAccessRight.ReadSecurity;
	}
}
