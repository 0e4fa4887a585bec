/*
 * Pairs a connection target string with a flag marking it as a server; ToString shows a server as
 * given and any other value by its file-name part only.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using Renronia;

namespace Alravik.VisualCasino.BL
{
    public class ServerSelection
    {
        public String value;
        public Boolean isServer;

        public override String ToString()
        {
            if (isServer)
                return value;
            else
                return Path.GetFileName(value);
        }

        public ServerSelection(string value, Boolean isServer)
        {
            this.value = value;
            this.isServer = isServer;
        }
        
    }
}
