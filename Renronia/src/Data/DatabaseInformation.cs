using System.Data.Common;

namespace Renronia.Data
{
    /// <summary>
    /// Helper class to access and deal with database information.
    /// </summary>
    public class DatabaseInformation
    {
        #region Private Members

        string productVersion; // maps to "ProductVersion" type "varchar"
        string productLevel; // maps to "ProductLevel" type "varchar"
        string edition; // maps to "Edition" type "varchar"
        string fullVersionInfo; // maps to "FullVersionInfo" type "varchar"

        #endregion

        #region Public Properties 

        public string ProductVersion
        {
            get { return productVersion; }
            set { productVersion = value; }
        }
        public string ProductLevel
        {
            get { return productLevel; }
            set { productLevel = value; }
        }
        public string Edition
        {
            get { return edition; }
            set { edition = value; }
        }
        public string FullVersionInfo
        {
            get { return fullVersionInfo; }
            set { fullVersionInfo = value; }
        }

        #endregion Public Properties

        #region IDataHelper Members

        /// <summary>
        /// Get the select used to pull out the server properties.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {
            // SERVERPROPERTY and @@version are SQL Server specific. There is no FROM clause, so
            // the select yields exactly one row.
            return "SELECT  \r\n" +
                   "\tSERVERPROPERTY('productversion') as ProductVersion, \r\n" +
                   "\tSERVERPROPERTY ('productlevel') as ProductLevel, \r\n" +
                   "\tSERVERPROPERTY ('edition') as Edition,\r\n" +
                   "\t@@version as FullVersionInfo";
        }          

        /// <summary>
        /// Sets the properties of this object with the current record in the
        /// passed reader.
        /// </summary>
        public void SetPropertiesWithReader(DbDataReader reader)
        {
            // Column names must match the aliases in GetPropertiesSelectFrom.
            productVersion = SQLUtils.ReadString(reader, "ProductVersion");
            productLevel = SQLUtils.ReadString(reader, "ProductLevel");
            edition = SQLUtils.ReadString(reader, "Edition");
            fullVersionInfo = SQLUtils.ReadString(reader, "FullVersionInfo");
        }
       
        #endregion

        /// <summary>
        /// retrieves an instance of DatabaseInformation.
        /// </summary>
        /// <param name="command">command owns its connection and transaction</param>
        /// <returns></returns>
        public static DatabaseInformation GetDatabaseInformation(DbCommand command)
        {
            // Replaces any CommandText the caller set; the command's connection must already be
            // open.
            command.CommandText = GetPropertiesSelectFrom();
            // The reader is disposed before returning, so the caller's connection is free for its
            // next command.
            using (DbDataReader reader = command.ExecuteReader())
            {
                // The select always yields one row, so null is reached only if the server returns
                // none.
                if (!reader.Read())
                    return null;

                DatabaseInformation databaseInformation = new DatabaseInformation();
                databaseInformation.SetPropertiesWithReader(reader);

                return databaseInformation;
            }
        }
    }
}
