/*
 * Provides HTML encoding through a private method that passes its input straight to
 * WebUtility.HtmlEncode.
 */
using System.Net;

namespace Shim.Web
{
    public class HttpUtility
    {
        private static string HtmlEncode(string s)
        {
            return WebUtility.HtmlEncode(s);
        }
    }
}
