using Renronia.Data;

namespace Renronia
{
    public class OperatingSystemHelper
    {
        /// <summary>
        ///   Call GetOperatingSystem to retrieve the most basic information about 
        ///   the current operating system. The API supports the determination of 
        ///   the following operating systems: Windows 95, Windows 98, Windows 98 
        ///   Second Edition, Windows Me, Windows NT 3.51, Windows NT 4.0, Windows 
        ///   2000, Windows XP, Windows Vista and Windows Seven. Please note that 
        ///   the function will not detect more specific configurations such as 
        ///   service packs or Windows NT 4.0 Workstation vs. Server.
        /// </summary>
        /// <returns>
        ///   The OSEnum type identifies the current operating system, or OSEnum.Unknown 
        ///   if the operating system cannot be determined.
        /// </returns>
        public static OSEnum GetOperatingSystem()
        {
            var os = Environment.OSVersion;
            var vs = os.Version;

            if (os.Platform == PlatformID.Win32Windows)
            {
                switch (vs.Minor)
                {
                    case 0:
                        return OSEnum.Win95;
                    case 10:
                        // The 9x line shares major version 4, so only Minor separates 95, 98 and
                        // Me here.
                        return vs.Revision.ToString() == "2222A" ? OSEnum.Win98SE : OSEnum.Win98;
                    case 90:
                        return OSEnum.WinME;
                }
            }

            if (os.Platform == PlatformID.Win32NT)
            {
                switch (vs.Major)
                {
                    case 3:
                        return OSEnum.NT351;
                    case 4:
                        return OSEnum.NT400;
                    case 5:
                        // Minor 0 is Windows 2000; every other 5.x minor returns WinXP.
                        return vs.Minor == 0 ? OSEnum.Win2000 : OSEnum.WinXP;
                    case 6:
                        // Any 6.x minor other than 0 returns Win7. Since .NET 5 the real version
                        // is reported, so Windows 10 and 11 arrive as major 10 and end up Unknown.
                        return vs.Minor == 0 ? OSEnum.Vista : OSEnum.Win7;
                }
            }

            // This is also the result on every non-Windows platform.
            return OSEnum.Unknown;

        }

        public enum OSEnum
        {
            /// <summary>
            /// Values are implicit, so reordering changes their numbers.
            /// </summary>
            Win95, Win98, Win98SE, WinME, NT351, NT400, Win2000, WinXP, Vista, Win7, Unknown
        }
    }

    public class ProgressEventArgs : EventArgs
    {
        private readonly double currentPosition;

        public double CurrentPosition
        {
            get { return currentPosition; }
        }

        public ProgressEventArgs(double currentPosition)
        {
            this.currentPosition = currentPosition;
        }
    }

    public class SearchProgressState
    {
        public List<object>? results;
        public object? result;

        public int progress;
        public int total;
        public bool isCancelled;

        /// <summary>
        /// Each constructor sets exactly one of results and result and nulls the other.
        /// </summary>
        public SearchProgressState(List<object>? results, int progress, int total, bool isCancelled)
        {
            this.results = results;
            this.result = null;
            this.progress = progress;
            this.total = total;
            this.isCancelled = isCancelled;
        }

        /// <summary>
        /// A bare null argument binds to the List overload, because it is more specific than
        /// object, so a call must cast to object to pick this one.
        /// </summary>
        public SearchProgressState(object? result, int progress, int total, bool isCancelled)
        {
            this.result = result;
            this.results = null;
            this.progress = progress;
            this.total = total;
            this.isCancelled = isCancelled;
        }

    }

    public class SearchStuffer
    {
        public IDbConnectionFactory? factory;
        public string? sql;
        public string? where;
        public string? orderBy;
        public object? tag;
        public SearchStuffer() { }
    }

    internal class SpecialCharacters
    {
        // https://en.wikipedia.org/wiki/List_of_Unicode_characters

        public static string LBBarSymbol
        {
            // \x reads one to four hex digits, so keep all four to stop any appended hex character
            // joining the escape.
            get { return "\x2114"; }
        }

        public static string Prime
        {
            get { return "\x2032"; }
        }

        public static string DoublePrime
        {
            get { return "\x2033"; }
        }

        public static string NumeroSign
        {
            get { return "\x2116"; }
        }

        public static string MasculineOrdinalIndicator
        {
            get { return "\x00ba"; }
        }

        public static string HorizontalEllipsis
        {
            get { return "\x2026"; }
        }
    }
}
