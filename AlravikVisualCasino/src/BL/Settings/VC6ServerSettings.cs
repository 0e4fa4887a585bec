/*
 * Reads two system configuration values on first use and caches them in static fields for the life
 * of the process. One says whether this installation is the VC6 server, and the other gives the
 * address of its CID-needs-update page. SendNeedsUpdate uses both to request that page for a
 * person. It returns the response text, a fixed message when this is not the server, or the
 * exception text on failure.
 */
using System;
using System.Windows.Forms;
using GalnoBex.Web;

namespace Alravik.VisualCasino.BL.Settings
{
    public class VC6ServerSettings
    {
        //Use GetIsVC6Server when attaching/detaching 
        private static bool? isVC6Server = null;
        /// <summary>
        /// Null means not read yet. Once read, even an empty value is cached and never read again.
        /// </summary>
        private static string vc6ServerCIDNeedsUpdatePage = null;

        public static bool GetIsVC6Server(Renronia.Data.IDbConnectionFactory factory)
        {
            if (isVC6Server == null)
            {
                var connection = factory.CreateConnection();
                try
                {
                    string isVC6ServerStr = "";
                    Renronia.Data.SQLServerUtils.ReadSystemConfigurationValue(connection, null, "IsVC6Server", ref isVC6ServerStr);
                    // Only the exact lowercase "true" counts, so "True" or "1" give false.
                    if ("true".Equals(isVC6ServerStr))
                        isVC6Server = true;
                    else
                        isVC6Server = false;
                }
                finally
                {
                    factory.DisposeConnection(connection);
                }
            }
            return isVC6Server.Value;
        }

        public static string GetVC6ServerCIDNeedsUpdatePage(Renronia.Data.IDbConnectionFactory factory)
        {
            if (vc6ServerCIDNeedsUpdatePage == null)
            {
                var connection = factory.CreateConnection();
                try
                {
                    string cidNeedsUpdate = "";
                    Renronia.Data.SQLServerUtils.ReadSystemConfigurationValue(connection, null, "VC6ServerCIDNeedsUpdatePage", ref cidNeedsUpdate);
                    vc6ServerCIDNeedsUpdatePage = cidNeedsUpdate;
                }
                finally
                {
                    factory.DisposeConnection(connection);
                }
            }
            return vc6ServerCIDNeedsUpdatePage;
        }

        public static string SendNeedsUpdate(Renronia.Data.IDbConnectionFactory factory, ProxySetup proxySetup, int personId)
        {
            try
            {
                string result = "NOT the VC6 Server";
                if (GetIsVC6Server(factory))
                {
                    string url = GetVC6ServerCIDNeedsUpdatePage(factory);
                    // Example: personId 42 appends "?personId=42&NeedsUpdate=true", so the stored
                    // page address should carry no query part of its own.
                    string query = "?personId=" + personId + "&NeedsUpdate=true";
                    url += query;
                    result = WebRequestHelper.Send(proxySetup, url);
                }
                return result;
            }
            catch (Exception ex)
            {
                // Errors come back as the result string instead of being thrown, so callers must
                // inspect the text to tell success from failure.
                return "SendNeedsUpdate Exception: " + ex.Message + ": " + ex.StackTrace;
            }
        }
    }
}
