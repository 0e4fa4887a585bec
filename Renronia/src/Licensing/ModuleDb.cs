using System;
using System.Data.Common;
using System.Collections.Generic;

using Renronia.Data;

namespace Renronia.Licensing
{

    /// <summary>
    /// Class to handle database and object interactions for 
    /// the Module Class.
    /// </summary>
    public class ModuleDb
    {

        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a select clause used in the construction
        ///     of queries for use with the particular Module class. 
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesSelect()
        {
            return
                "SELECT Modules.* \n";
        }

        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a from clause used in the 
        ///     construction of queries for use with the particular
        ///     Module class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesFrom()
        {
            return
                "FROM Modules \n";
        }

        /////////////////////////////////////////////////////////////
        //  GetProperities SelectFrom
        //
        /// <summary>
        ///	    This method returns a select and from clause used in 
        ///	    the construction of queries for use with the particular
        ///     Module class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static string GetPropertiesSelectFrom()
        {
            return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
        }

        /////////////////////////////////////////////////////////////
        //  SetProperitiesWithReader
        //
        /// <summary>
        ///	    Sets property values with a data reader object.  This static 
        ///     implementation is used by the ModuleDb class.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static void SetPropertiesWithReader(DbDataReader reader, Module module)
        {
            module.ModuleGuid = SQLUtils.ReadGuid(reader, "ModuleGuid");
            // Unlike the LicenseModuleDb query, Modules.* includes ApplicationGuid, so it is
            // filled here.
            module.ApplicationGuid = SQLUtils.ReadGuid(reader, "ApplicationGuid");
            module.Code = SQLUtils.ReadString(reader, "Code");
            module.Name = SQLUtils.ReadString(reader, "Name");
            module.Description = SQLUtils.ReadString(reader, "Description");
            module.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
        }

        /////////////////////////////////////////////////////////////
        //  Refresh
        //
        /// <summary>
        ///	    This method executes a query to read data into the 
        ///     Module object based on a ModuleGuid.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Refresh(DbConnection connection, DbTransaction trans, Module module, Guid moduleGuid)
        {
            return Refresh(connection,
                            trans,
                            module,
                            "WHERE Modules.ModuleGuid = " + SQLUtils.ToQuotedString(moduleGuid));
        }

        /////////////////////////////////////////////////////////////
        //  Refresh
        //
        /// <summary>
        ///	    This method executes a query to read data into the 
        ///     Module object.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Refresh(DbConnection connection, DbTransaction trans, Module module)
        {
            return Refresh(connection, trans, module, module.ModuleGuid);
        }

        /////////////////////////////////////////////////////////////
        //  Refresh
        //
        /// <summary>
        ///	    This method retrieves and sets data from a data 
        ///     reader object into the Module object based on a where 
        ///     clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Refresh(DbConnection connection, DbTransaction trans, Module module, string where)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = GetPropertiesSelectFrom() + where;
            command.Transaction = trans;
            DbDataReader reader = command.ExecuteReader();
            try
            {
                // Only the first row is read. When nothing matches, false is returned and module
                // is left unchanged.
                if (!reader.Read())
                {
                    return false;
                }
                SetPropertiesWithReader(reader, module);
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
        ///	    This factory method returns an Module object 
        ///     based on its ID.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static Module Create(DbConnection connection, DbTransaction trans, Guid moduleGuid)
        {
            Module module = new Module();
            if (!Refresh(connection, trans, module, moduleGuid))
            {
                return null;
            }
            return module;
        }

        /////////////////////////////////////////////////////////////
        //  GetUpdateQuery
        //
        /// <summary>
        ///	    This method returns the update query for the update methods.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        private static string GetUpdateQuery(Module module, bool isInsert)
        {

            if (!isInsert)
            {
                // Code, Name and Description are passed as parameters. The Guids and IsActive are
                // formatted into the SQL text by SQLUtils.
                return
         "UPDATE Modules " +
         "\nSET Modules.ApplicationGuid = " + SQLUtils.ToQuotedString(module.ApplicationGuid) +
    " \n , Modules.Code = @Code" +
    " \n , Modules.Name = @Name" +
    " \n , Modules.Description = @Description" +
    " \n , Modules.IsActive = " + SQLUtils.ToString(module.IsActive) +

        " \n WHERE Modules.ModuleGuid = " + SQLUtils.ToQuotedString(module.ModuleGuid) +
        " \n ";
            }
            else
            {
                // The Guid is assigned on the object, so after Insert the caller holds the new
                // key. A preset Guid is kept.
                if (module.ModuleGuid.Equals(Guid.Empty))
                {
                    module.ModuleGuid = Guid.NewGuid();
                }

                return
                    "INSERT INTO Modules " +
                    "\n(ModuleGuid, ApplicationGuid, Code, Name, Description, IsActive) " +
                    "\nVALUES (" + SQLUtils.ToQuotedString(module.ModuleGuid) +
                    ", " + SQLUtils.ToQuotedString(module.ApplicationGuid) +
                    ", @Code" +
                    ", @Name" +
                    ", @Description" +
                    ", " + SQLUtils.ToString(module.IsActive) +
                    ")";
            }
        }

        /////////////////////////////////////////////////////////////
        //  Save
        //
        /// <summary>
        ///	    This method saves the properties of this Module 
        ///     object with the intelligence to know whether to 
        ///     Insert or Update depending on if the object was previously
        ///     saved.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Save(DbConnection connection, DbTransaction trans, Module module)
        {
            // An empty ModuleGuid means the object was never saved. Insert assigns a Guid, so a
            // repeated Save updates the same row.
            if (module.ModuleGuid == Guid.Empty)
            {
                return Insert(connection, trans, module);
            }
            else
            {
                return Update(connection, trans, module);
            }
        }

        /////////////////////////////////////////////////////////////
        //  Insert
        //
        /// <summary>
        ///	    This method saves the properties of this Module 
        ///     object to the database.  This method creates a new
        ///     record in the database.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Insert(DbConnection connection, DbTransaction trans, Module module)
        {
            DbCommand command = connection.CreateCommand();

            command.CommandText = GetUpdateQuery(module, true);
            AddModuleParameters(command, module);
            command.Transaction = trans;
            command.ExecuteNonQuery();
            return true;
        }

        /////////////////////////////////////////////////////////////
        //  Update
        //
        /// <summary>
        ///	    This method saves the properties of this Module 
        ///     object to the database.  This method updates an existing
        ///     record in the database.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Update(DbConnection connection, DbTransaction trans, Module module)
        {
            DbCommand command = connection.CreateCommand();

            command.CommandText = GetUpdateQuery(module, false);
            AddModuleParameters(command, module);
            command.Transaction = trans;
            command.ExecuteNonQuery();
            return true;
        }

        private static void AddModuleParameters(DbCommand command, Module module)
        {
            AddParameter(command, "@Code", module.Code);
            AddParameter(command, "@Name", module.Name);
            AddParameter(command, "@Description", module.Description);
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null value becomes DBNull.Value because a null parameter Value is treated as a
            // missing parameter, not as SQL NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /////////////////////////////////////////////////////////////
        //  Delete
        //
        /// <summary>
        ///	    This method deletes this Module and its license modules
        ///     from the database.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Delete(DbConnection connection, DbTransaction trans, Module module)
        {
            DbCommand command = connection.CreateCommand();
            command.Transaction = trans;

            // LicenseModules rows that refer to the module are deleted first, so the Modules row
            // is no longer referenced when it is removed. Both statements use the same trans.
            command.CommandText =
                "DELETE LicenseModules FROM LicenseModules\r\n" +
"                                    WHERE LicenseModules.ModuleGuid = " + SQLUtils.ToQuotedString(module.ModuleGuid) +
                " \n";
            command.ExecuteScalar();

            // A fresh command carries the second statement.
            command = connection.CreateCommand();
            command.Transaction = trans;

            command.CommandText =
                "DELETE FROM Modules " +
                "WHERE Modules.ModuleGUID = " + SQLUtils.ToQuotedString(module.ModuleGuid) +
                " \n";
            command.ExecuteScalar();

            return true;
        }

        /////////////////////////////////////////////////////////////
        //  Deleteable
        //
        /// <summary>
        ///	    Checks if the module is allowed to be deleted.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static bool Deleteable(DbConnection connection, DbTransaction trans, Module module, out string noDeleteReason)
        {

            // Deletion is always allowed, with an empty reason.
            noDeleteReason = "";
            return true;
        }


        /////////////////////////////////////////////////////////////
        //  GetList
        //
        /// <summary>
        ///	    This method returns a list of Module objects from a
        ///     where clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static List<Module> GetList(DbConnection connection, DbTransaction trans, string where)
        {
            List<Module> moduleList = new List<Module>();

            string query = GetPropertiesSelectFrom() + where;

            DbCommand command = connection.CreateCommand();
            command.CommandText = query;
            command.Transaction = trans;
            DbDataReader reader = command.ExecuteReader();
            try
            {
                // An empty result gives an empty list, never null.
                while (reader.Read())
                {
                    Module module = new Module();
                    SetPropertiesWithReader(reader, module);
                    moduleList.Add(module);
                }
            }
            finally
            {
                reader.Close();
            }
            return moduleList;

        }

        /////////////////////////////////////////////////////////////
        //  GetList
        //
        /// <summary>
        ///	    This method returns a list of Module objects from a
        ///     where clause, orderBy clause.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public static List<Module> GetList(DbConnection connection, DbTransaction trans, string where, string orderBy)
        {
            // The order text follows the where text, so it must carry its own ORDER BY keyword.
            string query = where + "\n" + orderBy;
            return GetList(connection, trans, query);
        }

    }//endclass 
}//endnamespace
