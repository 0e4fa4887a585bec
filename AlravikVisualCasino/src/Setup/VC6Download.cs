/*
 * Builds every download, database-update, license and log-upload address used by setup from a few
 * fixed base strings. Two switches, IsLocalDebug and IsDevelopment, both fixed to false, choose
 * between test and production bases; with both false every property yields a production address.
 * Download locations are BaseUrl plus "Downloads/" plus a file name. The license and log-upload
 * addresses append a handler path to the database-update base chosen by the switches.
 */
using Alravik.VisualCasino.BL.Licensing;
using System.Data.Common;
using System.Windows.Forms;

namespace Alravik.VisualCasino.Setup
{
    /// <summary>
    /// Define urls to be used by the application
    /// </summary>
    class VC6Download
    {
        // default to prod
		private static string developmentUrl = "https://deploy.vendor.example/test/";
        /// <summary>
        /// Used by BaseUrl whenever IsDevelopment is false.
        /// </summary>
        private static string bioUrl = "https://deploy.vendor.example/";

        /// <summary>
        /// The debug and development database bases hold the same value, so either switch leads to
        /// the same address.
        /// </summary>
        private static string debugDatabaseUpdateUrl = "https://license.vendor.example/test/";
        private static string developmentDatabaseUpdateUrl = "https://license.vendor.example/test/";
        private static string bioDatabaseUpdateUrl = "https://license.vendor.example/";

        /// <summary>
        /// Checked before IsDevelopment in the three database-side properties, so it wins when both
        /// are true. BaseUrl ignores it.
        /// </summary>
        private static bool IsLocalDebug => false; // set to true to run locally

        private static bool IsDevelopment => false;

        public static string BaseUrl
        {
            get
            {
                // With IsDevelopment false, DownloadUrl becomes the production base followed by
                // "Downloads/".
                return IsDevelopment ? developmentUrl : bioUrl;
            }
        }

        /// <summary>
        /// Gets the Download Url
        /// </summary>
        public static string DownloadUrl
        {
            get
            {
                return BaseUrl + "Downloads/";
            }
        }

        /// <summary>
        /// Returns the chosen base itself, with no handler path appended.
        /// </summary>
        public static string DefaultDatabaseUpdateUrl
        {
            get
            {
                if (IsLocalDebug)
                {
                    return debugDatabaseUpdateUrl;
                }
                if (IsDevelopment)
                {
                    return developmentDatabaseUpdateUrl;
                }
                return bioDatabaseUpdateUrl;
            }
        }

        /// <summary>
        /// Uses the same order of checks as DefaultDatabaseUpdateUrl, then appends the license
        /// handler file name.
        /// </summary>
        public static string DefaultLicenseUpdateUrl
        {
            get
            {
                if (IsLocalDebug)
                {
                    return debugDatabaseUpdateUrl + "GetApplicationBioLicenseUpdate.ashx";
                }
                if (IsDevelopment)
                {
                    return developmentDatabaseUpdateUrl + "GetApplicationBioLicenseUpdate.ashx";
                }
                return bioDatabaseUpdateUrl + "GetApplicationBioLicenseUpdate.ashx";
            }
        }

        /// <summary>
        /// Uses the same order of checks again, appending a subfolder and handler name.
        /// </summary>
        public static string DefaultLogUploadUrl
        {
            get
            {
                if (IsLocalDebug)
                {
                    return debugDatabaseUpdateUrl + "LogExtract/UploadLogs.ashx";
                }
                if (IsDevelopment)
                {
                    return developmentDatabaseUpdateUrl + "LogExtract/UploadLogs.ashx";
                }
                return bioDatabaseUpdateUrl + "LogExtract/UploadLogs.ashx";
            }
        }


        /// <summary>
        /// SQL 2008 Express Download Url
        /// </summary>
        public static string DownloadSql2008Location
        {
            get
            {
                // Each file location depends on DownloadUrl, so changing IsDevelopment moves all
                // of them together.
                return DownloadUrl + @"2008SQLEXPR_x86_ENU.exe";
            }
        }

        /// <summary>
        /// Empty database Download Url
        /// </summary>
        public static string DownloadEmptyDatabaseLocation
        {
            get
            {
                return DownloadUrl + @"VisualCasino6Empty2000.bak";
            }
        }

        /// <summary>
        /// The Main URl to the Visual Casino application.
        /// </summary>
        public static string OneClickUrl
        {
            get
            {
                return BaseUrl + "publish.htm";
            }
        }

        public static string FRDownloadUrl 
        { 
            get { return DownloadUrl + "ABIS_Foundation_SDK_8.4.ECO.zip"; } 
        }

        public static string TestZipDownloadUrl
        {
            get { return DownloadUrl + "SmallTest.zip"; }
        }
    }
}
