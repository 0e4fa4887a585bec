/*
 * Standard rights held in bits 16 to 20 of the access mask.
 */
namespace Renronia.Security {
	public class StandardAccessRight
	{
        // Standard Access Rights
		public const uint Delete					= 0x00010000;
		public const uint ReadSecurity				= 0x00020000;
		public const uint WriteSecurity				= 0x00040000;
		public const uint ModifyOwner				= 0x00080000;
		public const uint Synchronize				= 0x00100000;
		public const uint None						= 0x00000000;
		/// <summary>
		/// All is the union of Delete through Synchronize, and Required is the union of Delete,
		/// ReadSecurity, WriteSecurity and ModifyOwner; Execute, Write and Read all equal
		/// ReadSecurity.
		/// </summary>
		public const uint All						= 0x001F0000;
		public const uint Execute					= 0x00020000;
		public const uint Write						= 0x00020000;
		public const uint Read						= 0x00020000;
		public const uint Required					= 0x000F0000;
	}
}
