using System;
using System.Data.Common;
using System.Collections.Generic;

using Renronia.Data;

namespace Renronia.Licensing
{

    /// <summary>
    /// Class to handle database and object interactions for 
    /// the LicenseFile Class.
    /// </summary>
    public class LicenseFileDb
    {

        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a select clause used in the construction
        ///     of queries for use with the particular LicenseFile class. 
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesSelect()
        {
            return
                "SELECT LicenseFiles.* \n";
        }

        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a from clause used in the 
        ///     construction of queries for use with the particular
        ///     LicenseFile class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesFrom()
        {
            return
                "FROM LicenseFiles \n";
        }

        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a select and from clause used in 
        ///	    the construction of queries for use with the particular
        ///     LicenseFile class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesSelectFrom()
        {
            // The space and newline keep the SELECT and FROM clauses apart in the SQL text.
            return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
        }

        /////////////////////////////////////////////////////////////
        //  SetProperitiesWithReader
        //
        /// <summary>
        ///	    Sets property values with a data reader object.  This static 
        ///     implementation is used by the LicenseFileDb class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static void SetPropertiesWithReader(DbDataReader reader, LicenseFile licenseFile)
        {
            licenseFile.LicenseFileGuid = SQLUtils.ReadGuid(reader, "LicenseFileGuid");
            licenseFile.EncodedFile = SQLUtils.ReadString(reader, "EncodedFile");
            licenseFile.CreationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
            licenseFile.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
            licenseFile.DeactiveDate = SQLUtils.ReadDateTime(reader, "DeactiveDate");
        }

        /////////////////////////////////////////////////////////////
        //  Refresh
        //
        /// <summary>
        ///	    This method executes a query to read data into the 
        ///     LicenseFile object based on a LicenseFileGuid.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Refresh(DbConnection connection, DbTransaction trans, LicenseFile licenseFile, Guid licenseFileGuid)
        {
            return Refresh(connection,
                            trans,
                            licenseFile,
                            "WHERE LicenseFiles.LicenseFileGuid = " + SQLUtils.ToQuotedString(licenseFileGuid));
        }

        /////////////////////////////////////////////////////////////
        //  Refresh
        //
        /// <summary>
        ///	    This method executes a query to read data into the 
        ///     LicenseFile object.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Refresh(DbConnection connection, DbTransaction trans, LicenseFile licenseFile)
        {
            return Refresh(connection, trans, licenseFile, licenseFile.LicenseFileGuid);
        }

        /////////////////////////////////////////////////////////////
        //  Refresh
        //
        /// <summary>
        ///	    This method retrieves and sets data from a data 
        ///     reader object into the LicenseFile object based on a where 
        ///     clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Refresh(DbConnection connection, DbTransaction trans, LicenseFile licenseFile, string where)
        {
            DbCommand command = connection.CreateCommand();
            // The where text is appended directly after the FROM clause, so it must begin with
            // WHERE or be empty.
            command.CommandText = GetPropertiesSelectFrom() + where;
            command.Transaction = trans;
            DbDataReader reader = command.ExecuteReader();
            try
            {
                // Only the first row is read. When nothing matches, false is returned and
                // licenseFile is left unchanged.
                if (!reader.Read())
                {
                    return false;
                }
                SetPropertiesWithReader(reader, licenseFile);
                return true;
            }
            finally
            {
                // The reader is closed on every path, including when SetPropertiesWithReader
                // throws.
                reader.Close();
            }
        }

        /////////////////////////////////////////////////////////////
        //  Create
        //
        /// <summary>
        ///	    This factory method returns an LicenseFile object 
        ///     based on its ID.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static LicenseFile Create(DbConnection connection, DbTransaction trans, Guid licenseFileGuid)
        {
            LicenseFile licenseFile = new LicenseFile();
            if (!Refresh(connection, trans, licenseFile, licenseFileGuid))
            {
                // Returns null when no row has this Guid.
                return null;
            }
            return licenseFile;
        }

        /////////////////////////////////////////////////////////////
        //  GetUpdateQuery
        //
        /// <summary>
        ///	    This method returns the update query for the update methods.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        private static string GetUpdateQuery(LicenseFile licenseFile, bool isInsert)
        {

            if (!isInsert)
            {
                // EncodedFile is passed as the @EncodedFile parameter that Insert and Update add.
                // The other values are formatted into the SQL text by SQLUtils. CreationDate is
                // not part of the update.
                return
         "UPDATE LicenseFiles " +
         "\nSET LicenseFiles.EncodedFile = @EncodedFile" +
    " \n , LicenseFiles.IsActive = " + SQLUtils.ToString(licenseFile.IsActive) +
    " \n , LicenseFiles.DeactiveDate = " + SQLUtils.ToQuotedString(licenseFile.DeactiveDate) +

        " \n WHERE LicenseFiles.LicenseFileGuid = " + SQLUtils.ToQuotedString(licenseFile.LicenseFileGuid) +
        " \n ";
            }
            else
            {
                // The Guid is assigned on the object itself, so after Insert the caller holds the
                // new key. A non-empty Guid is kept, so Insert with a preset key inserts that key.
                if (licenseFile.LicenseFileGuid.Equals(Guid.Empty))
                {
                    licenseFile.LicenseFileGuid = Guid.NewGuid();
                }

                // CreationDate is always taken from the database server clock through GetDate(),
                // never from licenseFile.CreationDate, and the update query leaves it unchanged.
                return
                    "INSERT INTO LicenseFiles " +
                    "\n(LicenseFileGuid, EncodedFile, CreationDate, IsActive, DeactiveDate) " +
                    "\nVALUES (" + SQLUtils.ToQuotedString(licenseFile.LicenseFileGuid) +
                    ", @EncodedFile" +
                    ", GetDate()" +
                    ", " + SQLUtils.ToString(licenseFile.IsActive) +
                    ", " + SQLUtils.ToQuotedString(licenseFile.DeactiveDate) +
                    ")";
            }
        }

        /////////////////////////////////////////////////////////////
        //  Save
        //
        /// <summary>
        ///	    This method saves the properties of this LicenseFile 
        ///     object with the intelligence to know whether to 
        ///     Insert or Update depending on if the object was previously
        ///     saved.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Save(DbConnection connection, DbTransaction trans, LicenseFile licenseFile)
        {
            // An empty Guid means the object was never saved. Insert assigns a Guid to the object,
            // so a second Save of the same object updates that row instead of inserting a
            // duplicate.
            if (licenseFile.LicenseFileGuid == Guid.Empty)
            {
                return Insert(connection, trans, licenseFile);
            }
            else
            {
                return Update(connection, trans, licenseFile);
            }
        }

        /////////////////////////////////////////////////////////////
        //  Insert
        //
        /// <summary>
        ///	    This method saves the properties of this LicenseFile 
        ///     object to the database.  This method creates a new
        ///     record in the database.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Insert(DbConnection connection, DbTransaction trans, LicenseFile licenseFile)
        {
            DbCommand command = connection.CreateCommand();

            command.CommandText = GetUpdateQuery(licenseFile, true);
            AddParameter(command, "@EncodedFile", licenseFile.EncodedFile);
            command.Transaction = trans;
            command.ExecuteNonQuery();
            // This always returns true; a database failure surfaces as an exception from
            // ExecuteNonQuery.
            return true;
        }

        /////////////////////////////////////////////////////////////
        //  Update
        //
        /// <summary>
        ///	    This method saves the properties of this LicenseFile 
        ///     object to the database.  This method updates an existing
        ///     record in the database.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Update(DbConnection connection, DbTransaction trans, LicenseFile licenseFile)
        {
            DbCommand command = connection.CreateCommand();

            command.CommandText = GetUpdateQuery(licenseFile, false);
            AddParameter(command, "@EncodedFile", licenseFile.EncodedFile);
            command.Transaction = trans;
            command.ExecuteNonQuery();
            return true;
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null value becomes DBNull.Value because ADO.NET providers treat a null parameter
            // Value as a missing parameter, not as SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /////////////////////////////////////////////////////////////
        //  Delete
        //
        /// <summary>
        ///	    This method deletes this LicenseFile from the database.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Delete(DbConnection connection, DbTransaction trans, LicenseFile licenseFile)
        {
            DbCommand command = connection.CreateCommand();
            command.Transaction = trans;

            command.CommandText =
                "DELETE FROM LicenseFiles " +
                "WHERE LicenseFiles.LicenseFileGUID = " + SQLUtils.ToQuotedString(licenseFile.LicenseFileGuid) +
                " \n";
            // This returns true whether or not a row matched the Guid.
            command.ExecuteScalar();

            return true;
        }

        /////////////////////////////////////////////////////////////
        //  Deleteable
        //
        /// <summary>
        ///	    Checks if the license file is allowed to be deleted.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Deleteable(DbConnection connection, DbTransaction trans, LicenseFile licenseFile, out string noDeleteReason)
        {

            // Deletion is always allowed, with an empty reason.
            noDeleteReason = "";
            return true;
        }


        /////////////////////////////////////////////////////////////
        //  Deactivate All
        //
        /// <summary>
        ///	    Deletes the inactive license files and deactivates the active ones.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static void DeactivateAll(DbConnection connection, DbTransaction trans)
        {
            // Order matters here. Inactive rows are deleted first, and then the active ones are
            // marked inactive. If the two statements were reversed, the delete would also remove
            // the rows just deactivated. For example, with A active and B inactive, B is deleted
            // and A becomes inactive with a DeactiveDate. The next install then deletes A, so at
            // most the current and the previous file are kept.
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                command.CommandText =
                    "DELETE LicenseFiles " + "\r\n" +
                    "WHERE IsActive = 0 ";

                command.ExecuteScalar();
            }

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                // DeactiveDate comes from the database server clock. The test is <> 0, so any
                // non-zero IsActive value counts as active.
                command.CommandText =
                    "UPDATE LicenseFiles " + "\r\n" +
                    "SET IsActive = 0, DeactiveDate = GetDate() " + "\r\n" +
                    "WHERE LicenseFiles.IsActive <> 0 ";

                command.ExecuteScalar();
            }

        }


        /////////////////////////////////////////////////////////////
        //  Install License
        //
        /// <summary>
        ///	    This method installs the licenese file when a new license is validated.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool InstallLicense(DbConnection connection, DbTransaction trans, ILicense currentLicense, string applicationKey, string customerKey, string encodedLicense, out string message)
        {
            // Every return path overwrites message, so callers always get a result text.
            message = "";

            License license = new License();
            license.Application.ApplicationKey = applicationKey;
            license.CustomerKey = customerKey;

            System.Xml.XmlDocument licenseDoc;
            try
            {
                // The decode uses the customer and application keys just set on license. Any
                // exception is reported as a decoding error, and at that point neither
                // currentLicense nor the database has been touched.
                licenseDoc = License.FromEncodedString(license.CustomerKey, license.Application.ApplicationKey, encodedLicense);
            }
            catch
            {
                message = "There was an error decoding the file";
                return false;
            }

            /////////////////////////////////////////////////////////////
            // Hold the modules from before
            Module[] heldModules = new Module[currentLicense.IssuedModules.Count];
            // The issued modules are copied out before the list is cleared, so that a failed issue
            // can put currentLicense's module list back exactly as it was.
            currentLicense.IssuedModules.CopyTo(heldModules);
            currentLicense.IssuedModules.Clear();

            if (!License.IssueLicense(currentLicense, licenseDoc, LicenseType.SiteLicense))
            {
                // Restores the held modules in their original order, so a rejected license leaves
                // the module list of currentLicense unchanged and nothing has been written to the
                // database.
                currentLicense.IssuedModules.AddRange(heldModules);
                message = "License Installation Failed";
                return false;
            }

            /////////////////////////////////////////////////////////////
            // Save the license file
            //
            LicenseFile licenseFile = new LicenseFile();
            licenseFile.EncodedFile = encodedLicense;

            // Deactivateall.
            DeactivateAll(connection, null);

            // This must run after DeactivateAll, or the new row would be deactivated along with
            // the others. The new LicenseFile has an empty LicenseFileGuid, so Save takes the
            // insert path and assigns it a fresh Guid.
            Save(connection, null, licenseFile);

            message = "Successfully installed license";
            return true;
        }

        /////////////////////////////////////////////////////////////
        //  GetList
        //
        /// <summary>
        ///	    This method returns a list of LicenseFile objects from a
        ///     where clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static List<LicenseFile> GetList(DbConnection connection, DbTransaction trans, string where)
        {
            List<LicenseFile> licenseFileList = new List<LicenseFile>();

            string query = GetPropertiesSelectFrom() + where;

            DbCommand command = connection.CreateCommand();
            command.CommandText = query;
            command.Transaction = trans;
            DbDataReader reader = command.ExecuteReader();
            try
            {
                // Each row fills a new LicenseFile, and an empty result gives an empty list, never
                // null.
                while (reader.Read())
                {
                    LicenseFile licenseFile = new LicenseFile();
                    SetPropertiesWithReader(reader, licenseFile);
                    licenseFileList.Add(licenseFile);
                }
            }
            finally
            {
                reader.Close();
            }
            return licenseFileList;

        }

        /////////////////////////////////////////////////////////////
        //  GetList
        //
        /// <summary>
        ///	    This method returns a list of LicenseFile objects from a
        ///     where clause, orderBy clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static List<LicenseFile> GetList(DbConnection connection, DbTransaction trans, string where, string orderBy)
        {
            // The order text follows the where text, so it must carry its own ORDER BY keyword. An
            // empty where still works.
            string query = where + "\n" + orderBy;
            return GetList(connection, trans, query);
        }

    }//endclass 
}//endnamespace
