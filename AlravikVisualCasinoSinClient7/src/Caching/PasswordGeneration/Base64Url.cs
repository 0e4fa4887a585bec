/*
 * Converts bytes to and from base64url text, which is standard base64 with '-' and '_' in place of
 * '+' and '/' and no trailing '=' padding.
 */
namespace Alravik.VisualCasino.SinClient7.Caching.PasswordGeneration
{
    using System;

    public static class Base64Url 
    {
        public static string Encode(byte[] arg)
        {
            return Convert.ToBase64String(arg).Split('=')[0].Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Decode(string arg)
        {
            string s = arg;
            s = s.Replace('-', '+');
            s = s.Replace('_', '/');
            // Restores padding from the length: one byte encodes to "AA", length 2, so "==" is
            // added; remainder 1 cannot come from any byte count.
            switch (s.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    s += "==";
                    break;
                case 3:
                    s += "=";
                    break;
                default:
                    throw new Exception("Illegal base64url string!");
            }

            return Convert.FromBase64String(s);
        }
    }
}
