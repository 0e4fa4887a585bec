using System;
using System.Collections.Generic;
using System.Data.Common;

using Renronia.Data;

namespace Renronia.Licensing
{
    /// <summary>
    /// Class to handle database and object interactions for 
    /// the License Module Class.
    /// </summary>
    public class LicenseModuleDb
    {
        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a select clause used in the construction
        ///     of queries for use with the particular License Module class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesSelect()
        {
            // The column names must match the names read in SetPropertiesWithReader.
            // ApplicationGuid is not selected, so Module.ApplicationGuid keeps its cleared value.
            return
                "SELECT LicenseModules.LicenseModuleGuid,  LicenseModules.LicenseGuid,\r\n" +
"                    Modules.ModuleGuid,\r\n" +
"                    Modules.Code,\r\n" +
"                    Modules.Name,\r\n" +
"                    Modules.Description,\r\n" +
"                    Modules.IsActive\r\n" +
"                    ";
        }

        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a from clause used in the construction
        ///     of queries for use with the particular License Module class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesFrom()
        {
            // Starts from Modules and left-joins the nested LicenseModules/Licenses pair, so every
            // module appears even when no license grants it; such rows carry null LicenseModule
            // columns. Because the INNER JOIN is nested inside the LEFT JOIN, a LicenseModules row
            // without a matching Licenses row is dropped from the join without dropping its
            // module.
            return
                "FROM Modules\r\n" +
"                    LEFT JOIN LicenseModules \r\n" +
"\t                    INNER JOIN Licenses\r\n" +
"\t                    ON Licenses.LicenseGUID = LicenseModules.LicenseGUID\r\n" +
"                    ON Modules.ModuleGUID = LicenseModules.ModuleGUID\r\n" +
"                    ";
        }

        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a select and from clause used in the construction
        ///     of queries for use with the particular License Module class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesSelectFrom()
        {
            return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
        }

        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a from clause used in the construction
        ///     of queries for use with the particular License Module class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesFrom(Guid licenseGuid)
        {
            // The AND extends the ON condition of the outer left join rather than starting a
            // WHERE. Filtering by license therefore still returns every module, and only that
            // license's LicenseModules row is attached; modules the license does not grant come
            // back with null LicenseModule columns.
            return GetPropertiesFrom() +
                "AND LicenseModules.LicenseGuid = " + SQLUtils.ToQuotedString(licenseGuid) +
                " \n ";
        }

        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a select and from clause used in the construction
        ///     of queries for use with the particular License Module class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesSelectFrom(Guid licenseGuid)
        {
            // No separator is added because GetPropertiesSelect already ends with a newline and
            // spaces.
            return GetPropertiesSelect() + GetPropertiesFrom(licenseGuid);
        }

        /////////////////////////////////////////////////////////////
        //  SetProperitiesWithReader
        //
        /// <summary>
        ///	    Sets property values with a data reader object.  This static 
        ///     implementation is used by the LicenseModuleDb class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static void SetPropertiesWithReader(DbDataReader reader, LicenseModule licenseModule)
        {
            licenseModule.LicenseModuleGuid = SQLUtils.ReadGuid(reader, "LicenseModuleGuid");
            licenseModule.LicenseGuid = SQLUtils.ReadGuid(reader, "LicenseGuid");
            licenseModule.Module.ModuleGuid = SQLUtils.ReadGuid(reader, "ModuleGuid");
            licenseModule.Module.Code = SQLUtils.ReadString(reader, "Code");
            licenseModule.Module.Name = SQLUtils.ReadString(reader, "Name");
            licenseModule.Module.Description = SQLUtils.ReadString(reader, "Description");
            licenseModule.Module.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
        }

        /////////////////////////////////////////////////////////////
        //  Refresh
        //
        /// <summary>
        ///	    This method executes a query to read data into the 
        ///     License Module object based on a LicenseModuleGuid.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Refresh(DbConnection connection, DbTransaction trans, LicenseModule licenseModule, Guid licenseModuleGuid)
        {
            // Filtering on LicenseModuleGuid drops the unmatched left-join rows, so only a granted
            // module can be read here.
            return Refresh(connection,
                            trans,
                            licenseModule,
                            "WHERE LicenseModules.LicenseModuleGuid = " + SQLUtils.ToQuotedString(licenseModuleGuid));
        }

        /////////////////////////////////////////////////////////////
        //  Refresh
        //
        /// <summary>
        ///	    This method executes a query to read data into the 
        ///     License Module object.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Refresh(DbConnection connection, DbTransaction trans, LicenseModule licenseModule)
        {
            return Refresh(connection, trans, licenseModule, licenseModule.LicenseModuleGuid);
        }

        /////////////////////////////////////////////////////////////
        //  Refresh
        //
        /// <summary>
        ///	    This method retrieves and sets data from a data 
        ///     reader object into the License Module object based on a where 
        ///     clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Refresh(DbConnection connection, DbTransaction trans, LicenseModule licenseModule, string where)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = GetPropertiesSelectFrom() + where;
            command.Transaction = trans;
            DbDataReader reader = command.ExecuteReader();
            try
            {
                // Only the first row is read. When nothing matches, false is returned and
                // licenseModule is left unchanged.
                if (!reader.Read())
                {
                    return false;
                }
                SetPropertiesWithReader(reader, licenseModule);
                return true;
            }
            finally
            {
                reader.Close();
            }
        }

        /////////////////////////////////////////////////////////////
        //  Create
        //
        /// <summary>
        ///	    This factory method returns an LicenseModule object 
        ///     based on its ID.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static LicenseModule Create(DbConnection connection, DbTransaction trans, Guid licenseModuleGuid)
        {
            LicenseModule licenseModule = new LicenseModule();
            if (!Refresh(connection, trans, licenseModule, licenseModuleGuid))
            {
                return null;
            }
            return licenseModule;
        }

        /////////////////////////////////////////////////////////////
        //  GetUpdateQuery
        //
        /// <summary>
        ///	    This method returns the update query for the update methods.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        private static string GetUpdateQuery(LicenseModule licenseModule, bool isInsert)
        {

            if (!isInsert)
            {
                // Only the link columns are written here. Module's own fields are saved through
                // ModuleDb.
                return
         "UPDATE LicenseModules " +
         "\nSET LicenseModules.LicenseGuid = " + SQLUtils.ToQuotedString(licenseModule.LicenseGuid) +
    " \n , LicenseModules.ModuleGuid = " + SQLUtils.ToQuotedString(licenseModule.Module.ModuleGuid) +

        " \n WHERE LicenseModules.LicenseModuleGuid = " + SQLUtils.ToQuotedString(licenseModule.LicenseModuleGuid) +
        " \n ";
            }
            else
            {
                // The new Guid is assigned on the object, so after Insert the caller holds the key
                // of the inserted row.
                if (licenseModule.LicenseModuleGuid.Equals(Guid.Empty))
                {
                    licenseModule.LicenseModuleGuid = Guid.NewGuid();
                }

                return
                    "INSERT INTO LicenseModules " +
                    "\n(LicenseModuleGuid, LicenseGuid, ModuleGuid) " +
                    "\nVALUES (" + SQLUtils.ToQuotedString(licenseModule.LicenseModuleGuid) +
                    ", " + SQLUtils.ToQuotedString(licenseModule.LicenseGuid) +
                    ", " + SQLUtils.ToQuotedString(licenseModule.Module.ModuleGuid) +
                    ")";
            }
        }

        /////////////////////////////////////////////////////////////
        //  Save
        //
        /// <summary>
        ///	    This method saves the properties of this LicenseModule 
        ///     object with the intelligence to know whether to 
        ///     Insert or Update depending on if the object was previously
        ///     saved.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Save(DbConnection connection, DbTransaction trans, LicenseModule licenseModule)
        {
            // An empty LicenseModuleGuid means the object was never saved. Insert assigns a Guid,
            // so a repeated Save updates instead.
            if (licenseModule.LicenseModuleGuid == Guid.Empty)
            {
                return Insert(connection, trans, licenseModule);
            }
            else
            {
                return Update(connection, trans, licenseModule);
            }
        }

        /////////////////////////////////////////////////////////////
        //  Insert
        //
        /// <summary>
        ///	    This method saves the properties of this LicenseModule 
        ///     object to the database.  This method creates a new
        ///     record in the database.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Insert(DbConnection connection, DbTransaction trans, LicenseModule licenseModule)
        {
            DbCommand command = connection.CreateCommand();

            command.CommandText = GetUpdateQuery(licenseModule, true);
            command.Transaction = trans;
            command.ExecuteNonQuery();
            // Always returns true; a failure surfaces as an exception.
            return true;
        }

        /////////////////////////////////////////////////////////////
        //  Update
        //
        /// <summary>
        ///	    This method saves the properties of this LicenseModule 
        ///     object to the database.  This method updates an existing
        ///     record in the database.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Update(DbConnection connection, DbTransaction trans, LicenseModule licenseModule)
        {
            DbCommand command = connection.CreateCommand();

            command.CommandText = GetUpdateQuery(licenseModule, false);
            command.Transaction = trans;
            command.ExecuteNonQuery();
            return true;
        }

        /////////////////////////////////////////////////////////////
        //  Delete
        //
        /// <summary>
        ///	    This method deletes this License Module from the database.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Delete(DbConnection connection, DbTransaction trans, LicenseModule licenseModule)
        {
            DbCommand command = connection.CreateCommand();
            command.Transaction = trans;

            // Deletes only the link row; the Module itself stays.
            command.CommandText =
                "DELETE FROM LicenseModules " +
                "WHERE LicenseModules.LicenseModuleGUID = " + SQLUtils.ToQuotedString(licenseModule.LicenseModuleGuid) +
                " \n";
            command.ExecuteScalar();

            return true;
        }

        /////////////////////////////////////////////////////////////
        //  DeleteAll
        //
        /// <summary>
        ///	    This method deletes all License Modules of a license from the database.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool DeleteAll(DbConnection connection, DbTransaction trans, Guid licenseGuid)
        {
            // Removes every grant row of the license and leaves the Modules and Licenses rows in
            // place.
            DbCommand command = connection.CreateCommand();
            command.Transaction = trans;

            command.CommandText =
                "DELETE FROM LicenseModules " +
                "WHERE LicenseModules.LicenseGUID = " + SQLUtils.ToQuotedString(licenseGuid) +
                " \n";
            command.ExecuteScalar();

            return true;
        }



        /////////////////////////////////////////////////////////////
        //  Deleteable
        //
        /// <summary>
        ///	    Checks if the license module is allowed to be deleted.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Deleteable(DbConnection connection, DbTransaction trans, LicenseModule licenseModule, out string noDeleteReason)
        {

            // Deletion is always allowed, with an empty reason.
            noDeleteReason = "";
            return true;
        }


        /////////////////////////////////////////////////////////////
        //  GetList
        //
        /// <summary>
        ///	    This method returns a list of LicenseModule objects from a
        ///     where clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static List<LicenseModule> GetList(DbConnection connection, DbTransaction trans, string where)
        {
            // Guid.Empty selects the unfiltered join.
            return GetList(connection, trans, Guid.Empty, where);

        }

        /////////////////////////////////////////////////////////////
        //  GetList
        //
        /// <summary>
        ///	    This method returns a list of LicenseModule objects from a
        ///     license and a where clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static List<LicenseModule> GetList(DbConnection connection, DbTransaction trans,Guid licenseGuid, string where)
        {
            List<LicenseModule> licenseModuleList = new List<LicenseModule>();

            // An empty licenseGuid means no license condition in the join, so each module is
            // listed once per granting LicenseModules row, and once with null LicenseModule
            // columns if none grants it.
            string query = (!licenseGuid.Equals(Guid.Empty)) ? GetPropertiesSelectFrom(licenseGuid) + where : GetPropertiesSelectFrom() + where;

            DbCommand command = connection.CreateCommand();
            command.CommandText = query;
            command.Transaction = trans;
            DbDataReader reader = command.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    LicenseModule licenseModule = new LicenseModule();
                    SetPropertiesWithReader(reader, licenseModule);
                    licenseModuleList.Add(licenseModule);
                }
            }
            finally
            {
                reader.Close();
            }
            return licenseModuleList;

        }

        /////////////////////////////////////////////////////////////
        //  GetList
        //
        /// <summary>
        ///	    This method returns a list of LicenseModule objects from a
        ///     where clause, orderBy clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static List<LicenseModule> GetList(DbConnection connection, DbTransaction trans, string where, string orderBy)
        {
            // The order text follows the where text, so it must carry its own ORDER BY keyword.
            string query = where + "\n" + orderBy;
            return GetList(connection, trans, query);
        }

        /////////////////////////////////////////////////////////////
        //  GetList
        //
        /// <summary>
        ///	    This method returns a list of LicenseModule objects from a
        ///     where clause, orderBy clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static List<LicenseModule> GetList(DbConnection connection, DbTransaction trans,Guid licenseGuid, string where, string orderBy)
        {
            string query = where + "\n" + orderBy;
            return GetList(connection, trans, licenseGuid, query);
        }


    }//endclass 
}//endnamespace
