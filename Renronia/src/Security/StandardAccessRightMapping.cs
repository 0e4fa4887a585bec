/*
 * Maps each generic right to standard rights; only GenericRead maps to anything, namely
 * ReadSecurity's bit.
 */
namespace Renronia.Security 
{
	public class StandardAccessRightMapping
	{
		public const uint GenericRead			= 0x00020000;
		public const uint GenericWrite			= 0x00000000;
		public const uint GenericExecute		= 0x00000000;
		public const uint GenericAll			= 0x00000000;
	}
}
