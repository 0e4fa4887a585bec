namespace Renronia.Security {
	/// <summary>
	/// Item-specific bits in the low 16 bits of a mask; 0x40 is not used here. These values must
	/// stay in step with the names in ToPermissionString.
	/// </summary>
	public class FileSpecificRights
	{
        // File Access Rights
        public const uint READ_DATA			= 0x00000001;	// file & pipe
        public const uint WRITE_DATA		= 0x00000002;   // file & pipe
        public const uint APPEND_DATA		= 0x00000004;   // file & pipe 
        public const uint READ_EA			= 0x00000008;   // file & pipe 
        public const uint WRITE_EA			= 0x00000010;   // file & pipe 
        public const uint EXECUTE			= 0x00000020;   // file 
        public const uint READ_ATTRIBUTES	= 0x00000080;   // file & pipe 
        public const uint WRITE_ATTRIBUTES	= 0x00000100;   // file & pipe 
	}
}
