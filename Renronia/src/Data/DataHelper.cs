using System;
using System.Xml;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Renronia.Data
{
	/// <summary>
	/// Helpers to query a connection into XML.
	/// </summary>
	public class DataHelper
	{
        /// <summary>
        /// Queries an ADO.NET connection and returns the results in XML format - for debug perposes
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        [ObsoleteAttribute("Use ADOHelper.ExecuteReaderToXml(connection, commandText) instead", false)]
        static public XmlDocument QueryToXmlDocument(string commandText, DbConnection connection)
        {
            XmlDocument doc = new XmlDocument();
            // Parses the string built by QueryToXml, so the command runs only once.
            doc.LoadXml(QueryToXml(commandText, connection));
            return doc;
        }

        /// <summary>
        /// Queries an ADO.NET connection and returns the results in XML format - for debug perposes
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        [ObsoleteAttribute("Use ADOHelper.ExecuteReaderToXmlString(connection, commandText)", false)]
        static public string QueryToXml(string commandText, DbConnection connection)
        {
            DbDataAdapter adapter = null;
            // Only SqlConnection and OdbcConnection are recognised here, because the adapter type
            // must match the provider of the connection.
            if (connection is SqlConnection)
            {
                adapter = new SqlDataAdapter(commandText, (SqlConnection)connection);
            }
            else if (connection is System.Data.Odbc.OdbcConnection)
            {
                adapter = new System.Data.Odbc.OdbcDataAdapter(commandText, (System.Data.Odbc.OdbcConnection)connection);
            }
            DataSet ds = new DataSet();
            // Fill opens a closed connection for the call and closes it again; a connection that
            // is already open stays open.
            adapter.Fill(ds);
            // Each result set becomes a table named Table, Table1 and so on, written without
            // schema.
            return ds.GetXml();
        }
    }
}
