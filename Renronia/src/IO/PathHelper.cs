/*
 * Trims a path and appends a backslash unless it already ends in a forward slash or backslash.
 */
namespace Renronia.IO{


    /// <summary>
    /// Helper methods for file system paths.
    /// </summary>
    public class PathHelper{

        public static string ForceEndSlash(string path){
            string s = path.Trim();
            if (s.Length>0)
            {
                if ((s[s.Length-1] != '/') && (s[s.Length-1] != '\\'))
                {
                    return  s+ "\\";
                }
                else
                {
                    return s;
                }
            }
            else
            {
                // Blank or all-whitespace input returns an empty string instead of a lone
                // backslash.
                return "";
            }
        }



    }
}
