/*
 * Keeps one main connection plus one connection per active source reported by the server, all
 * built from the same proxy, credentials and program info. Init clears the shared source cache,
 * creates the main connection and calls InitSourceConnections. That method logs the main
 * connection in, asks it for the active sources, and builds and connects the per-source list once.
 * Lookups return entries from that list, and a static default instance is managed through
 * InitDefault.
 */
using System;
using System.Collections.Generic;
using GalnoBex.Json;
using Alravik.VisualCasino.SinClient7.BL;
namespace Alravik.VisualCasino.SinClient7
{
    public class SinConnectionFactory
    {
        /// <summary>
        /// Null until InitDefault runs. Until then GetDefaultList returns an empty list.
        /// </summary>
        public static SinConnectionFactory defaultFactory { get; set; }

        private GalnoBex.Web.ProxySetup proxySetup;
        private string mainUrl;
        private string username;
        private string password;
        private ProgramInfo programInfo;

        private SinConnection2 mainConnection;
        private List<SinConnection2> sourceConnections;

        public static List<SinConnection2> GetDefaultList()
        {
            if (SinConnectionFactory.defaultFactory == null)
            {
                return new List<SinConnection2>();
            }

            return SinConnectionFactory.defaultFactory.GetConnectionList();
        }

        public SinConnectionFactory(GalnoBex.Web.ProxySetup proxySetup, string mainUrl, string username, string password, ProgramInfo programInfo)
        {
            Init(proxySetup, mainUrl, username, password, programInfo);
        }

        public void Init(GalnoBex.Web.ProxySetup proxySetup, string mainUrl, string username, string password, ProgramInfo programInfo)
        {
            Source.ClearCachedSources();
            this.programInfo = programInfo;
            this.proxySetup = proxySetup;
            this.username = username;
            this.password = password;
            this.mainUrl = mainUrl;
            // Setting this to null makes InitSourceConnections build a fresh list. Connections
            // handed out before this call are no longer in it.
            this.sourceConnections = null;

            mainConnection = new SinConnection2(proxySetup, programInfo, mainUrl);
            InitSourceConnections(username, password, programInfo);
        }

        public SinConnection2 GetPDEConnection()
        {
            return GetConnection("umbra");
        }

        /// <summary>
        /// Returns null when no main URL is set. An empty source returns the main connection
        /// without connecting it. Otherwise each entry is compared on SourceName, then
        /// SourceDisplay, ignoring case, and the first match wins.
        /// </summary>
        public SinConnection2 GetConnection(string source)
        {
            if (string.IsNullOrEmpty(this.mainUrl))
            {
                return null;
            }
            else if(string.IsNullOrEmpty(source))
            {
                return mainConnection;
            }

            foreach(var sourceConnection in this.sourceConnections)
            {
                if(sourceConnection.SourceName.Equals(source, StringComparison.OrdinalIgnoreCase))
                {
                    return sourceConnection;
                }
                if(sourceConnection.SourceDisplay.Equals(source, StringComparison.OrdinalIgnoreCase))
                {
                    return sourceConnection;
                }
            }
            return null;
        }

        /// <summary>
        /// Logs the main connection in first if it is not connected, using the stored credentials.
        /// The connection is returned even if that login fails.
        /// </summary>
        public SinConnection2 GetConnection()
        {
            if (string.IsNullOrEmpty(this.mainUrl))
            {
                return null;
            }

            if(mainConnection.Connected == false)
            {
                mainConnection.Connect(username, password, programInfo);
            }
            return mainConnection;
        }

        /// <summary>
        /// Does nothing when no main URL is set. The list is built only while it is null; later
        /// calls only retry the entries whose Connected is false.
        /// </summary>
        public void InitSourceConnections(string userName, string password, ProgramInfo programInfo)
        {
            if (string.IsNullOrEmpty(this.mainUrl))
            {
                return;
            }

            if(this.sourceConnections == null)
            {
                this.sourceConnections = new List<SinConnection2>();

                if (mainConnection.Connected == false)
                {
                    // Here username is the stored field, since the parameter is named userName. So
                    // the main login always uses the values saved by Init.
                    mainConnection.Connect(username, this.password, this.programInfo);
                }

                var sourceList = Source.GetCachedActiveSources(mainConnection);
                foreach (var source in sourceList)
                {
                    GalnoBex.Logging.ApplicationLogs.AddLog("Connection", string.Format("Init connection for: {0} ({1})", source.name, source.url), Microsoft.Extensions.Logging.LogLevel.Debug);
                    
                    // The main source reuses the existing main connection instead of opening a
                    // second one.
                    if(source.GetIsMain())
                    {
                        this.mainConnection.SourceName = source.name;
                        this.mainConnection.SourceDisplay = source.getActualDisplay();
                        ((List<SinConnection2>)this.sourceConnections).Add(this.mainConnection);
                    }
                    else
                    {
                        var sourceConnection = new SinConnection2(this.proxySetup, this.programInfo, source.url);
                        sourceConnection.SourceName = source.name;
                        sourceConnection.SourceDisplay = source.getActualDisplay();
                        // If this login fails, the loop below tries it once more, because that
                        // loop connects every entry that is still not connected.
                        sourceConnection.Connect(userName, password, programInfo);
                        ((List<SinConnection2>)this.sourceConnections).Add(sourceConnection);
                    }
                }
            }

            foreach (var sourceConnection in this.sourceConnections)
            {
                GalnoBex.Logging.ApplicationLogs.AddLog("Connection", string.Format("Connecting to: {0} ({1})", sourceConnection.SourceName, sourceConnection.SinServerBaseUrl), Microsoft.Extensions.Logging.LogLevel.Debug);
                if (sourceConnection.Connected == false)
                {
                    sourceConnection.Connect(userName, password, programInfo);
                }
            }
        }

        public List<SinConnection2> GetConnectionList()
        {
            if (string.IsNullOrEmpty(this.mainUrl))
            {
                return new List<SinConnection2>();
            }

            // Returns the factory's own list, not a copy, so a caller's changes show up in later
            // lookups.
            return this.sourceConnections;
        }

        /// <summary>
        /// The first call creates the default factory. Later calls re-run Init on it, which
        /// replaces its main and source connections.
        /// </summary>
        public static void InitDefault(GalnoBex.Web.ProxySetup proxySetup, string mainUrl, string username, string password, ProgramInfo programInfo)
        {
            if (SinConnectionFactory.defaultFactory == null)
            {
                SinConnectionFactory.defaultFactory = new SinConnectionFactory(proxySetup, mainUrl, username, password, programInfo);
            }
            else
            {
                SinConnectionFactory.defaultFactory.Init(proxySetup, mainUrl, username, password, programInfo);
            }
        }
    }
}
