/*
 * A record for one row of the Properties table, loaded through SelectQuery and SetProperties and
 * keyed by PropertyGuid, which also serves as RecordGuid. IsDuplicate checks whether another row
 * already uses a name. WriteEncodedFile stores a license file string as UTF-8 bytes. It inserts a
 * new row with a new Guid when PropertyGuid is empty and otherwise updates the existing row.
 * GetEncodedFile reads those bytes back into a string.
 */
using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace GalnoBex.License
{
    class Property: ILoaderGuid
    {

        string propertyName;
        DateTime creationDate;
        bool isActive;
        string propertyNameOnLicenseServer;
        int customerID;

        public string PropertyName
        {
            get
            {
                return propertyName;
            }
            set
            {
                propertyName = value;
            }
        }
        public DateTime CreationDate
        {
            get
            {
                return creationDate;
            }
            set
            {
                creationDate = value;
            }
        }
        public bool IsActive
        {
            get
            {
                return isActive;
            }
            set
            {
                isActive = value;
            }
        }
        public string PropertyNameOnLicenseServer
        {
            get
            {
                return propertyNameOnLicenseServer;
            }
            set
            {
                propertyNameOnLicenseServer = value;
            }
        }
        public int CustomerID
        {
            get
            {
                return customerID;
            }
            set
            {
                customerID = value;
            }
        }

        public Guid PropertyGuid { get; set; }

        public Property()
        {
            Clear();
        }
        /// <summary>
        /// An empty PropertyGuid marks a record not yet saved and makes ToString return "Default".
        /// CreationDate is set to the local time now.
        /// </summary>
        public void Clear()
        {
            PropertyGuid = Guid.Empty;
            propertyName = "";
            isActive = true;
            creationDate = DateTime.Now;
            propertyNameOnLicenseServer = "";
            customerID = 0;
        }

        /// <summary>
        /// Selects every column, including the LicenseFile blob that SelectQuery leaves out.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {
            return @"SELECT *
FROM Properties";
        }
        /// <summary>
        /// Returns true when any row has the same name. A non-empty propertyGuid excludes that row,
        /// so saving an existing property under its own name is not a duplicate.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string propertyName, Guid propertyGuid)
        {
            
            Dictionary<string, object> paramList = new Dictionary<string, object>();

            
            string andNotItThis = "AND PropertyGUID <> @PropertyGuid";
            // The clause and its parameter are added together, so an empty Guid leaves neither in
            // the command.
            if (Guid.Empty.Equals(propertyGuid))
            {
                andNotItThis = "";
            }
            else

            {
                paramList.Add("PropertyGuid", propertyGuid);
            }

            using (DbCommand command = connection.CreateCommand())
            {
                // The command is enlisted in the caller's transaction, so rows written earlier in
                // that transaction are seen.
                command.Transaction = trans;
            
            string sql = @"SELECT * FROM Properties
WHERE PropertyName = @PropertyName
" + andNotItThis;
            paramList.Add("PropertyName", propertyName);
            
                using (DbDataReader reader = ConnectionUtils.ExecuteReader(command, sql, paramList))
                {
                    // Read returns true when at least one matching row exists. The reader and the
                    // command are disposed on return.
                    return reader.Read();
                }
            }
        }

        public override string ToString()
        {
            if (Guid.Empty.Equals(PropertyGuid))
            {
                return "Default";
            }

            return this.propertyName;
        }

        internal void WriteEncodedFile(DbConnection connection, DbTransaction trans, string encodedFile)
        {
            Dictionary<string, object> paramList = new Dictionary<string, object>();

            // The string goes into the LicenseFile column as UTF-8 bytes, and GetEncodedFile
            // decodes it with the same encoding.
            byte[] data=UTF8Encoding.UTF8.GetBytes(encodedFile);
            
            paramList.Add("LicenseFile", data);
            paramList.Add("PropertyGuid", PropertyGuid);
            paramList.Add("PropertyNameOnLicenseServer", PropertyNameOnLicenseServer);
            paramList.Add("CustomerID", CustomerID);
            paramList.Add("IsActive", IsActive);
            
            // The update clears DeactiveDate, stamps LicenseUpdateDate with the database server's
            // time and leaves PropertyName as it is.
            string sql = @"
    UPDATE Properties
    SET LicenseFile = @LicenseFile,
    PropertyNameOnLicenseServer = @PropertyNameOnLicenseServer,
    CustomerID = @CustomerID,
    DeactiveDate = NULL,
    LicenseUpdateDate = GetDate(),
    IsActive = @IsActive
    WHERE Properties.PropertyGuid = @PropertyGuid    
";

            if (PropertyGuid.Equals(Guid.Empty))
            {
                // The new Guid is kept on the object, so the next call on it updates this row. The
                // indexer replaces the existing entry, which Add would reject as a duplicate key.
                PropertyGuid = Guid.NewGuid();
                paramList["PropertyGuid"]=PropertyGuid;
                sql = @"INSERT INTO Properties
(PropertyGUID, LicenseFile, PropertyName, PropertyNameOnLicenseServer, CustomerID, LicenseUpdateDate, IsActive)
VALUES (@PropertyGuid, @LicenseFile, @PropertyNameOnLicenseServer, @PropertyNameOnLicenseServer, @CustomerID, GetDate(), @IsActive)";
            }

            ConnectionUtils.ExecuteNonQuery(connection, trans, sql, paramList);
        }

        internal string GetEncodedFile(DbConnection connection, DbTransaction trans)
        {
            Dictionary<string, object> paramList = new Dictionary<string, object>();

            paramList.Add("PropertyGuid", PropertyGuid);

            string sql = @"SELECT LicenseFile FROM Properties WHERE PropertyGuid = @PropertyGuid";

            string ret = "";
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, sql, paramList))
            {
                // No matching row gives an empty string.
                if (reader.Read())
                {
                    byte[] data = ReaderUtils.ReadBlob(reader, "LicenseFile");

                    ret = UTF8Encoding.UTF8.GetString(data);
                }
                else
                {
                    ret = "";
                }
            }

            return ret;
        }

        public Guid RecordGuid
        {
            get
            {
                return PropertyGuid;
            }
            set
            {
                PropertyGuid = value;
            }
        }

        public string RecordFieldName
        {
            get { return "PropertyGuid"; }
        }

        /// <summary>
        /// Reads the six columns that SelectQuery lists. Writing the fields or the properties has
        /// the same effect here.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            PropertyGuid = ReaderUtils.ReadGuid(reader, "PropertyGuid");
            propertyName = ReaderUtils.ReadString(reader, "PropertyName");
            isActive = ReaderUtils.ReadLogicalInt(reader, "IsActive");
            creationDate = ReaderUtils.ReadDateTime(reader, "CreationDate");
            PropertyNameOnLicenseServer = ReaderUtils.ReadString(reader, "PropertyNameOnLicenseServer");
            CustomerID=ReaderUtils.ReadInt(reader, "CustomerID");
        }

        public string SelectQuery
        {
            get
            {
                // LicenseFile is left out, so loading lists of properties does not read the stored
                // files.
                return @"SELECT 
PropertyGuid,
PropertyName,
CreationDate,
IsActive,
PropertyNameOnLicenseServer,
CustomerID
FROM Properties
";
            }
        }
    }
}
