/*
 * Holds process-wide build settings in static fields that SetBuildType assigns and the read-only
 * properties return. Until SetBuildType runs, they keep their default values. Title maps the build
 * type to a display name.
 */
namespace Alravik.VisualCasino
{
    internal class BuildOptions
    {
        private const int minDatabaseRank = 132;
        private static BuildType buildType;
        private static bool isLive;
        private static bool isDevelopment;

        public static int MinRank => minDatabaseRank;

        public static void SetBuildType(BuildType buildType, bool isLive, bool isDevelopment)
        {
            BuildOptions.buildType = buildType;
            BuildOptions.isLive = isLive;
            BuildOptions.isDevelopment = isDevelopment;
        }

        public static BuildType BuildType => buildType;

        public static bool IsLive => isLive;
        public static bool IsDevelopment => isDevelopment;

        public static string Title
        {
            get
            {
                switch (buildType)
                {
                    case BuildType.VisualCasino:
                        return "Visual Casino 8";
                    case BuildType.IncidentReporting:
                        return "Incident Reporting";
                    case BuildType.ThreatSafe:
                        return "Threatsafe";
                    default:
                        // A build type with no case here ends the process with this exit code, so
                        // the following return is never reached and callers never see "Invalid".
                        System.Environment.Exit(-100);
                        return "Invalid";
                }
            }
        }
    }
}
