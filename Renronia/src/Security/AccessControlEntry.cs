/*
 * Holds one access control entry as public fields plus trustee name properties, and ToString
 * renders it as an indented multi-line block. Only the type name, SID, ACE type, flags, trustee
 * GUID with short name, object type and access mask are printed; the display name and inherited
 * depth are stored but not printed.
 */
using System;
using System.Text;


namespace Renronia.Security
{
    /// <summary>
    /// Describes an access control entry and its trustee.
    /// </summary>
    public class AccessControlEntry
    {
        public Guid SID;
        public AccessControlEntryType AceType;
        public AceFlags Flags;
        public Guid ObjectType;
        public uint AccessMask;
     	public Guid TrusteeGUID;

		public string TrusteeType {
			get { return trusteeType; }
			set { trusteeType = value; }
		}

		public string TrusteeShortName {
			get { return trusteeShortName; }
			set { trusteeShortName = value; }
		}

		public string TrusteeDisplayName {
			get { return trusteeDisplayName; }
			set { trusteeDisplayName = value; }
		}

		public int InheritedDepth {
			get { return inheritedDepth; }
			set { inheritedDepth = value; }
		}
		/// <summary>
		/// The trustee strings start empty, so an entry with no short name prints its trustee GUID
		/// followed by empty parentheses.
		/// </summary>
		private String trusteeType = "";
		private String trusteeShortName = "";
		private String trusteeDisplayName = "";
		private int inheritedDepth = 0;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // object.ToString returns the full type name, so the first line is a tab followed by
            // Renronia.Security.AccessControlEntry.
            sb.Append("\t" + base.ToString());
            sb.Append(Environment.NewLine + "\t\tSID: " + SID.ToString());
            sb.Append(Environment.NewLine + "\t\tAceType: " + AceType.ToString());
            sb.Append(Environment.NewLine + "\t\tFlags: " + Flags.ToString());

            sb.Append(Environment.NewLine + "\t\tTrusteeGUID: " + TrusteeGUID.ToString() + " (" + this.trusteeShortName + ")");

            sb.Append(Environment.NewLine + "\t\tObjectType: " + ObjectType.ToString());
            // Format x8 pads to eight lowercase hex digits, so a mask of 0x1F01FF prints as
            // 001f01ff.
            sb.Append(Environment.NewLine + "\t\tAccessMask: " + AccessMask.ToString("x8"));

            return sb.ToString();
        }
    }
}
