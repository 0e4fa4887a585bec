/*
 * Maps License objects to and from the Licenses table, joined with Applications and Customers for
 * names, codes and the application key. Reads append a caller's WHERE or ORDER BY text to the
 * shared SELECT and FROM pieces and fill objects through SetPropertiesWithReader; writes build
 * INSERT or UPDATE text in GetUpdateQuery. Every method runs on the given connection and
 * transaction and opens, commits or closes nothing but its own readers. ToEncodedString joins the
 * database to License: it loads a license and its linked modules, builds the XML and encrypts it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Renronia.Licensing
{
	public class LicenseDb
	{
		/// <summary>
		/// The aliases here are the column names SetPropertiesWithReader reads; Licenses.* supplies
		/// the GUIDs, type, description, customer key, expiry and active flag.
		/// </summary>
		public static String GetPropertiesSelect()
		{
			return @"SELECT Licenses.*, 
                            Applications.Name AS ApplicationName,
                            Applications.Code AS ApplicationCode,
                            Applications.ApplicationKey, 
                            Customers.Name AS CustomerName,
                            Customers.Code AS CustomerCode,
							Customers.CustomerId
                    ";
		}

		public static String GetPropertiesFrom()
		{
			return @"FROM Licenses 
                     INNER JOIN Applications
                     ON Applications.ApplicationGuid = Licenses.ApplicationGuid
                     INNER JOIN Customers
                     ON Customers.CustomerGuid = Licenses.CustomerGuid
                    ";
		}
		
		/// <summary>
		/// Ends with the FROM and JOIN text, so callers append a clause that starts with WHERE or
		/// ORDER BY. Both joins are inner, so a license whose customer or application row is
		/// missing is not returned at all.
		/// </summary>
		public static String GetPropertiesSelectFrom()
		{
			return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
		}
	
		
		/// <summary>
		/// Expects a row shaped by GetPropertiesSelect, already positioned by Read; LicenseType
		/// text that names no LicenseType value makes Enum.Parse throw.
		/// </summary>
		public static void SetPropertiesWithReader(DbDataReader reader, License license)
		{
            license.LicenseGuid = SQLUtils.ReadGuid(reader, "LicenseGuid");

            
            license.Customer.CustomerGuid = SQLUtils.ReadGuid(reader, "CustomerGuid");
            license.Customer.Name = SQLUtils.ReadString(reader, "CustomerName");
            license.Customer.Code = SQLUtils.ReadString(reader, "CustomerCode");
            license.Customer.CustomerId = SQLUtils.ReadInt(reader, "CustomerId");

            license.Application.ApplicationGuid = SQLUtils.ReadGuid(reader, "ApplicationGuid");
            license.Application.Name = SQLUtils.ReadString(reader, "ApplicationName");
            license.Application.Code = SQLUtils.ReadString(reader, "ApplicationCode");
            license.Application.ApplicationKey = SQLUtils.ReadString(reader, "ApplicationKey");

            license.LicenseType = (LicenseType) Enum.Parse( typeof(LicenseType), SQLUtils.ReadString(reader, "LicenseType"));
            license.Description = SQLUtils.ReadString(reader, "Description");
            license.CustomerKey = SQLUtils.ReadString(reader, "CustomerKey");
			license.ExpirationDate = SQLUtils.ReadDateTime(reader, "ExpirationDate");
			license.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
		}

        /// <summary>
        /// Refreshes the a License from an existing licenseGuid.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="trans">The trans.</param>
        /// <param name="license">The license to set the refreshed properties to.</param>
        /// <param name="licenseGuid">The license guid.</param>
        /// <returns></returns>
        public static bool Refresh(DbConnection connection, DbTransaction trans, License license, Guid licenseGuid)
        {
            return Refresh(connection, trans, license, "WHERE Licenses.LicenseGuid = " + SQLUtils.ToQuotedString(licenseGuid) );
        }

        /// <summary>
        /// Refreshes the the License. (Must have LicenseGuid present)
        /// </summary>
		public static bool Refresh(DbConnection connection, DbTransaction trans, License license)
		{
			// Uses the license's own LicenseGuid, so that GUID must be set first.
			return Refresh(connection, trans, license, license.LicenseGuid);
		}
		/// <summary>
        /// Refreshes the License using a custom where clause.  Make sure to 
        /// at least include the primary key in the where clause (Licenses.LicenseGuid = '{licenseguid}')
		/// </summary>
		public static bool Refresh(DbConnection connection, DbTransaction trans, License license, String where)
		{
			DbCommand command = connection.CreateCommand();
            command.CommandText = GetPropertiesSelectFrom() + where;
			command.Transaction = trans;
			
			DbDataReader reader = command.ExecuteReader();
			try
			{
				if( ! reader.Read() )
					return false;
					
				SetPropertiesWithReader(reader, license);
			}
			finally
			{
				reader.Close();
			}
			
			return true;
		}

        /// <summary>
        /// Create one License_Object.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="trans"></param>
        /// <param name="licenseGuid"></param>
        /// <returns>License if success, and null if refresh failed</returns>
        public static License Create(DbConnection connection, DbTransaction trans, Guid licenseGuid)
        {
            License license = new License();

            if (!Refresh(connection, trans, license, licenseGuid))
                return null;

            return license;
        }

		/// <summary>
		/// In insert mode, an empty LicenseGuid on the license object is replaced with a new GUID,
		/// so after Insert the caller's object carries the key of the row just written. Update mode
		/// finds the row by LicenseGuid and rewrites every other stored column.
		/// </summary>
		private static String GetUpdateQuery(License license, bool isInsert)
		{
            if( !isInsert )
            {
			    return  "UPDATE Licenses \n" +
				        "SET Licenses.CustomerGuid = " + SQLUtils.ToQuotedString(license.Customer.CustomerGuid) + " \n" +
                        " , Licenses.ApplicationGuid = " + SQLUtils.ToQuotedString(license.Application.ApplicationGuid) + " \n" +
                        " , Licenses.LicenseType = " + SQLUtils.ToQuotedString(license.LicenseType.ToString())  + " \n" +
						" , Licenses.Description = " + SQLUtils.ToQuotedString(license.Description) + " \n" +
                        " , Licenses.CustomerKey = " + SQLUtils.ToQuotedString(license.CustomerKey) + " \n" +
                        " , Licenses.ExpirationDate = " + SQLUtils.ToQuotedString(license.ExpirationDate) + " \n" +
						" , Licenses.IsActive = " + SQLUtils.ToString(license.IsActive) + " \n" +
				        " WHERE Licenses.LicenseGuid = " + SQLUtils.ToQuotedString(license.LicenseGuid) + " \n ";
            }
            else
            {
                //generate new guid if not supplied
                if( license.LicenseGuid.Equals( Guid.Empty ) )
                {
                    license.LicenseGuid = Guid.NewGuid();
                }


                return  "INSERT INTO Licenses " +
                        "\n(LicenseGuid, CustomerGuid, ApplicationGuid, LicenseType, Description, CustomerKey, ExpirationDate, IsActive) " +
                        "\nVALUES (" +  SQLUtils.ToQuotedString(license.LicenseGuid) + ", " +
                                        SQLUtils.ToQuotedString(license.Customer.CustomerGuid) + ", " +
                                        SQLUtils.ToQuotedString(license.Application.ApplicationGuid) + ", " +
                                        SQLUtils.ToQuotedString(license.LicenseType.ToString()) + ", " +
                                        SQLUtils.ToQuotedString(license.Description) + ", " +
                                        SQLUtils.ToQuotedString(license.CustomerKey) + ", " +
                                        SQLUtils.ToQuotedString(license.ExpirationDate) + ", " +
				                        SQLUtils.ToString(license.IsActive) + ")";
            }
		}

        /// <summary>
        /// Saves the License.  
        /// </summary>
        /// <returns>Whether the save was successful</returns>
        public static bool Save(DbConnection connection, DbTransaction trans, License license)
        {
            if( license.LicenseGuid == Guid.Empty )
                return Insert(connection, trans, license);
            else
                return Update(connection, trans, license);
        }

        /// <summary>
        /// Always issues an INSERT, even when the license already has a GUID, which then becomes
        /// the key; a database error surfaces as an exception from ExecuteNonQuery.
        /// </summary>
        public static bool Insert(DbConnection connection, DbTransaction trans, License license)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = GetUpdateQuery(license, true);
            command.Transaction = trans;
            command.ExecuteNonQuery();

            return true;
        }

        public static bool Update(DbConnection connection, DbTransaction trans, License license)
		{
			DbCommand command = connection.CreateCommand();
			command.CommandText = GetUpdateQuery(license, false);
			command.Transaction = trans;
			command.ExecuteNonQuery();
			
			return true;
		}
		
		/// <summary>
		/// Removes the license's LicenseModules link rows before its Licenses row, so no link row
		/// is left naming a license that no longer exists; both statements run in the caller's
		/// transaction.
		/// </summary>
		public static bool Delete(DbConnection connection, DbTransaction trans, License license)
		{
			DbCommand command = connection.CreateCommand();
			command.Transaction = trans;
			command.CommandText = "DELETE LicenseModules FROM LicenseModules" +
                                    " WHERE LicenseModules.LicenseGuid = " + SQLUtils.ToQuotedString(license.LicenseGuid) + " \n";
            
            command.ExecuteScalar();
			
			command = connection.CreateCommand();
			command.Transaction = trans;
			command.CommandText = "DELETE FROM Licenses WHERE Licenses.LicenseGUID = " + SQLUtils.ToQuotedString(license.LicenseGuid) + " \n";
            
			command.ExecuteScalar();

            return true;
		}

		public static bool Deleteable(DbConnection connection, DbTransaction trans, License license, out String noDeleteReason)
		{
            noDeleteReason = "";
			
            return true;
		}


        /// <summary>
        /// Maps every row of the SELECT plus where into a new License; no rows gives an empty list,
        /// not null, and where may carry any trailing clauses, including ORDER BY.
        /// </summary>
        public static List<License> GetList(DbConnection connection, DbTransaction trans, String where)
		{
			List<License> licenseList = new List<License>();
			
			String sql = GetPropertiesSelectFrom() + where;

			DbCommand command = connection.CreateCommand();
			command.CommandText = sql;
			command.Transaction = trans;
			
			DbDataReader reader = command.ExecuteReader();
			try
			{
				while( reader.Read() )
				{
					License license = new License();
					SetPropertiesWithReader(reader, license);
					licenseList.Add(license);
				}
			}
			finally
			{
				reader.Close();
			}
			
			return licenseList;
		}

        /// <summary>
        /// Joins the two clauses with a newline; both must include their own WHERE and ORDER BY
        /// keywords, and an empty where sorts without filtering.
        /// </summary>
        public static List<License> GetList(DbConnection connection, DbTransaction trans, String where, String orderBy)
        {
            String sql = where + "\n" + orderBy;
            return GetList(connection, trans, sql);
        }

        /// <summary>
        /// Needs the GUID of an existing license, since Create returns null for one with no row.
        /// The XML holds every module linked to the license, and it is encrypted with the license's
        /// CustomerKey and its application's ApplicationKey, the pair FromEncodedString needs to
        /// read it back.
        /// </summary>
        public static String ToEncodedString(DbConnection connection, DbTransaction trans, Guid licenseGuid)
        {
            License license = Create(connection, trans, licenseGuid);
            List<Module> modules = GetModuleList(connection, trans, licenseGuid);

            System.Xml.XmlDocument xmlDoc = license.CreateXmlDocument(modules);

            return License.ToEncodedString(license.CustomerKey, license.Application.ApplicationKey, xmlDoc);
        }

        /// <summary>
        /// Selects modules through their LicenseModules link rows for one license, sorted by module
        /// code, and maps each row with ModuleDb.SetPropertiesWithReader; a license with no links
        /// gives an empty list.
        /// </summary>
        public static List<Module> GetModuleList(DbConnection connection, DbTransaction trans, Guid licenseGuid)
        {
            List<Module> modules = new List<Module>();

            String sql =   ModuleDb.GetPropertiesSelectFrom() + @"
INNER JOIN LicenseModules 
                              ON LicenseModules.ModuleGuid = Modules.ModuleGuid
                              WHERE LicenseModules.LicenseGuid = " + SQLUtils.ToQuotedString(licenseGuid) + "ORDER BY Modules.Code";
            
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = trans;

            DbDataReader reader = command.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    Module module = new Module();
                    ModuleDb.SetPropertiesWithReader(reader, module);
                    modules.Add(module);
                }
            }
            finally
            {
                reader.Close();
            }

            return modules;
        }
    }
}
