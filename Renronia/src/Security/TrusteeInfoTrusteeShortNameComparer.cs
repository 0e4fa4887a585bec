/*
 * Orders trustees by short name with string.CompareTo, which is culture-sensitive; a null short
 * name on the first trustee throws.
 */
using System;
using System.Collections.Generic;

namespace Renronia.Security {
	public class TrusteeInfoTrusteeShortNameComparer : IComparer<TrusteeInfo>
		{
			public int Compare(TrusteeInfo trusteeInfo1, TrusteeInfo trusteeInfo2)
			{
				return trusteeInfo1.TrusteeShortName.CompareTo(trusteeInfo2.TrusteeShortName);
			}
		}
}
