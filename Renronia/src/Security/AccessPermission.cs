/*
 * Pairs a display name with an access mask and object type, and turns the mask into readable right
 * names, one per line.
 */
using System;
using System.Text;

namespace Renronia.Security {
	public class AccessPermission
	{
		public Guid   ObjectType;
		public uint Mask;
		public string Name;

		/// <summary>
		/// Without an object type, each low bit tested below is named, and bits with no name here,
		/// such as 0x40, are left out. With an object type, the low 16 bits are printed instead as
		/// one decimal number. The standard bits from 0x00010000 to 0x00100000 are named in both
		/// cases. Example: Mask 0x00020001 with an empty object type gives Read, then Read
		/// Security, each followed by a newline; a zero mask gives an empty string, or "0" when an
		/// object type is set.
		/// </summary>
		public string ToPermissionString()
		{
			StringBuilder sb = new StringBuilder();
			if (ObjectType == Guid.Empty)
			{
                if ((Mask & 0x00000001) != 0) {
					sb.AppendLine("Read");
                }
                if ((Mask & 0x00000002) != 0) {
					sb.AppendLine("Write");
                }
                if ((Mask & 0x00000004) != 0) {
					sb.AppendLine("Append");
                }
                if ((Mask & 0x00000080) != 0) {
					sb.AppendLine("Read Attributes");
                }
                if ((Mask & 0x00000100) != 0) {
					sb.AppendLine("Write Attributes");
                }
                if ((Mask & 0x00000008) != 0) {
					sb.AppendLine("Read Extended Attributes");
                }
                if ((Mask & 0x00000010) != 0) {
					sb.AppendLine("Write Extended Attributes");
                }
                if ((Mask & 0x00000020) != 0) {
					sb.AppendLine("Execute");
                }
			} else {
				sb.AppendLine((Mask & 0x0000FFFF).ToString());
            }
            if ((Mask & 0x00010000) != 0) {
				sb.AppendLine("Delete");
            }
            if ((Mask & 0x00020000) != 0) {
				sb.AppendLine("Read Security");
            }
            if ((Mask & 0x00040000) != 0) {
				sb.AppendLine("Write Security");
            }
            if ((Mask & 0x00080000) != 0) {
				sb.AppendLine("Modify Owner");
            }
            if ((Mask & 0x00100000) != 0) {
				sb.AppendLine("Synchronize");
			}
			return sb.ToString();
		}
	}
}
