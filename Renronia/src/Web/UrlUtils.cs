using System;

namespace Renronia.Web
{
	/// <summary>
	/// Some URL utility functions.
	/// </summary>
	public static class UrlUtils
	{
		public static string ForceEndSlash(this string originalUrl) {
			// Trims, then adds "/" unless the text already ends in '/' or '\'. For example, " a/b
			// " gives "a/b/", and blank input gives "".
			string info = originalUrl.Trim();

			// add a trailing slash if necessary
			if (info.Length >0) {
				if (!info[info.Length-1].Equals('/') && !info[info.Length-1].Equals('\\')) {
					return info + "/";
				} else {
					return info;
				}		
			} else {
				return "";
			}
		}
	}
}
