/*
 * Keeps a recently used server list under a registry key and falls back to a default when the list
 * is empty.
 */
using System;
using System.Collections.Generic;

namespace Renronia.RegistryHelper
{
    public class ServerLists
    {
        public static List<string> GetServers(string defaultServer, string regBaseKey)
        {
            List<string> serverList = MRUList.FetchList(regBaseKey + "\\Server");

            if (serverList.Count == 0)
            {
                serverList.Add(defaultServer);
            }

            return serverList;
        }

        public static void AddServer(string serverName, string regBaseKey)
        {
            // Trim on a null name throws. Blank names are skipped, and stored names are trimmed.
            if (serverName.Trim() != "")
            {
                MRUList.Add(regBaseKey + "\\Server", serverName.Trim());
            }
        }
	}
}
