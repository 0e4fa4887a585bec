/*
 * Generic rights, each a single bit among the top four bits of the 32-bit mask; None is zero.
 */
namespace Renronia.Security {
	public class GenericAccessRight
	{
		public const uint All		= 0x10000000;
		public const uint Execute	= 0x20000000;
		public const uint Write		= 0x40000000;
		public const uint Read		= 0x80000000;
		public const uint None		= 0x00000000;
	}
}
