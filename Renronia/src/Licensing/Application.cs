/*
 * Application holds one row of the Applications table, and ApplicationDb moves it to and from the
 * database as SQL text run on the caller's connection and transaction. Reads join the fixed
 * SELECT/FROM prefix to caller-supplied WHERE text and copy each row into an Application through
 * SetPropertiesWithReader. Save chooses Update or Insert by whether ApplicationGuid is still
 * Guid.Empty, and the insert path fills in a new Guid on the passed object. Delete removes the
 * rows that point at the application, child tables first, and then the application row itself.
 */
using System;

namespace Renronia.Licensing
{
	//Application represents a row of the table Application	
    public class Application
    {
        // Properties from database table
        private Guid applicationGuid;
        private string code;
        private string name;
        private string description;
        private string applicationKey;
        /// <summary>
        /// Starts as true after ClearFields, so a new Application is active unless the caller
        /// changes it.
        /// </summary>
        private bool isActive;

        public Guid ApplicationGuid
        {
            get	{return applicationGuid;}
            set {applicationGuid = value;}
        }

        public string Code
        {
            get	{return code;}
            set {code = value;}
        }

        public string Name
        {
            get	{return name;}
            set {name = value;}
        }

        public string Description
        {
            get	{return description;}
            set {description = value;}
        }

        public string ApplicationKey
        {
            get	{return applicationKey;}
            set {applicationKey = value;}
        }

        public bool IsActive
        {
            get	{return isActive;}
            set {isActive = value;}
        }

        /// <summary>
        /// Going through ClearFields leaves ApplicationGuid at Guid.Empty, which Save reads as a
        /// record not yet stored and sends to Insert.
        /// </summary>
        public Application()
        {
            ClearFields();
        }

        //  Set all model fields to blank
        public void ClearFields()
        {
            // Guid.Empty marks an unsaved record: Save routes it to Insert, and the insert query
            // replaces it with a new Guid.
            this.applicationGuid = System.Guid.Empty;
            this.code = "";
            this.name = "";
            this.description = "";
            this.applicationKey = "";
            this.isActive = true;
        }
	}
	//ApplicationDb handle the query to database
    public class ApplicationDb
    {
        // Returns query select and query from
        public static string GetPropertiesSelect()
        {
            // The trailing newline keeps whatever is appended after this fragment on its own line.
            return "SELECT Applications.* \n";
        }

        public static string GetPropertiesFrom()
        {
            return "FROM Applications \n";
        }

        //  get query for GetPropertiesSelect and GetPropertiesFrom
        public static string GetPropertiesSelectFrom()
        {
            // Gives SELECT Applications.* and FROM Applications on separate lines. No keyword or
            // separator follows, so callers append a clause that starts with WHERE, or nothing to
            // read every row.
            return ApplicationDb.GetPropertiesSelect() + " \n " + ApplicationDb.GetPropertiesFrom();
        }

        //  Sets all application properties with the fields of reader object.
        public static void SetPropertiesWithReader(System.Data.Common.DbDataReader reader, Application application)
        {
            // Each name must match a column of Applications, since the query selects
            // Applications.*. IsActive is read with ReadLogicalInt and stored in the bool
            // property.
            application.ApplicationGuid = Renronia.Data.SQLUtils.ReadGuid(reader, "ApplicationGuid");
            application.Code = Renronia.Data.SQLUtils.ReadString(reader, "Code");
            application.Name = Renronia.Data.SQLUtils.ReadString(reader, "Name");
            application.Description = Renronia.Data.SQLUtils.ReadString(reader, "Description");
            application.ApplicationKey = Renronia.Data.SQLUtils.ReadString(reader, "ApplicationKey");
            application.IsActive = Renronia.Data.SQLUtils.ReadLogicalInt(reader, "IsActive");
        }

        // Update form db with the sql entered at the parameters
        public static bool Refresh(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Application application, System.Guid applicationGuid)
        {
            // Turns the Guid into quoted SQL text for the WHERE clause and defers to the string
            // overload.
            return ApplicationDb.Refresh(connection, trans, application, "WHERE Applications.ApplicationGuid = " + Renronia.Data.SQLUtils.ToQuotedString(applicationGuid));
        }

        public static bool Refresh(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Application application)
        {
            // Reloads the object from its own ApplicationGuid. On an unsaved object that value is
            // Guid.Empty, and the lookup runs with it.
            return ApplicationDb.Refresh(connection, trans, application, application.ApplicationGuid);
        }
        
        public static bool Refresh(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Application application, string where)
        {
            System.Data.Common.DbCommand command = connection.CreateCommand();
            // The where text is appended as is, so it must carry its own WHERE keyword; an empty
            // string matches every row.
            command.CommandText = ApplicationDb.GetPropertiesSelectFrom() + where;
            command.Transaction = trans;

            // ExecuteReader runs before the try, so if it throws there is no reader to close.
            System.Data.Common.DbDataReader reader = command.ExecuteReader();

            try
            {
                // No matching row returns false and leaves the passed object's fields as they
                // were.
                if (!reader.Read())
                {
                    return false;
                }

                // Only the first row is copied, even when several rows match.
                ApplicationDb.SetPropertiesWithReader(reader, application);
                return true;
            }
            finally
            {
                // Runs on both return paths, so the reader is closed before the connection takes
                // another command.
                reader.Close();
            }
        }

        public static Application Create(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, System.Guid applicationGuid)
        {
            Application application = new Application();

            // A Guid with no row gives null rather than an empty Application.
            if (!ApplicationDb.Refresh(connection, trans, application, applicationGuid))
            {
                return null;
            }
            else
            {
                return application;
            }
        }

        //  Return the sql query required for inserts and updates
        private static string GetUpdateQuery(Application application, bool isInsert)
        {
            string sql;

			// Update branch: every column but the key is set, and the row is chosen by
			// ApplicationGuid, which this query never changes.
			if (!isInsert)
			{
				sql = "UPDATE Applications \n" +
                      "SET Applications.Code = " + Renronia.Data.SQLUtils.ToQuotedString(application.Code) + " \n" +
                      " , Applications.Name = " + Renronia.Data.SQLUtils.ToQuotedString(application.Name) + " \n" +
                      " , Applications.Description = " + Renronia.Data.SQLUtils.ToQuotedString(application.Description) + " \n" +
                      " , Applications.ApplicationKey = " + Renronia.Data.SQLUtils.ToQuotedString(application.ApplicationKey) + " \n" +
                      " , Applications.IsActive = " + Renronia.Data.SQLUtils.ToString(application.IsActive) + " \n" +
                      " WHERE Applications.ApplicationGuid = " + Renronia.Data.SQLUtils.ToQuotedString(application.ApplicationGuid) + " \n ";
			}
			else
			{
				// Assigning the Guid here changes the caller's object, so after Insert it holds
				// the key the row was written with.
				if (application.ApplicationGuid.Equals(System.Guid.Empty))
				{
					application.ApplicationGuid = System.Guid.NewGuid();
				}

				// The value list follows the column list order. IsActive goes through
				// SQLUtils.ToString instead of being quoted.
				sql = "INSERT INTO Applications \n" +
                      "(ApplicationGuid, Code, Name, Description, ApplicationKey, IsActive) \n" +
                      "VALUES (" +
                      Renronia.Data.SQLUtils.ToQuotedString(application.ApplicationGuid) + ", " +
                      Renronia.Data.SQLUtils.ToQuotedString(application.Code) + ", " + 
                      Renronia.Data.SQLUtils.ToQuotedString(application.Name) + ", " + 
                      Renronia.Data.SQLUtils.ToQuotedString(application.Description) + ", " +
                      Renronia.Data.SQLUtils.ToQuotedString(application.ApplicationKey) + ", " + 
                      Renronia.Data.SQLUtils.ToString(application.IsActive) + ")";
			}
            
            return sql;
        }

        // Save operation for database
		public static bool Save(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Application application)
		{
			// Any non-empty Guid takes the Update path. An object given a preset Guid for a new
			// row is therefore sent to Update; call Insert directly for that case.
			if (application.ApplicationGuid != System.Guid.Empty)
			{
				return ApplicationDb.Update(connection, trans, application);
			}
			else
			{
				return ApplicationDb.Insert(connection, trans, application);
			}
		}
        
        /// <summary>
        /// Returns true whenever ExecuteNonQuery does not throw; the affected row count is not
        /// read.
        /// </summary>
        public static bool Insert(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Application application)
        {
            System.Data.Common.DbCommand command = connection.CreateCommand();
            command.CommandText = ApplicationDb.GetUpdateQuery(application, true);
            command.Transaction = trans;
            command.ExecuteNonQuery();
            return true;
        }
 
        /// <summary>
        /// Also returns true whenever no exception is thrown, including when the WHERE clause
        /// matches no row.
        /// </summary>
        public static bool Update(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Application application)
        {
            System.Data.Common.DbCommand command = connection.CreateCommand();
            command.CommandText = ApplicationDb.GetUpdateQuery(application, false);
            command.Transaction = trans;
            command.ExecuteNonQuery();
            return true;
        } 

        // Delete the Application entry in the database
        public static bool Delete(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Application application)
        {
            System.Data.Common.DbCommand command = connection.CreateCommand();
			// When trans is given, each of the four statements runs inside it, so a rollback
			// undoes them together.
			command.Transaction = trans;
            
            //Delete all LicenseModules that have licenses with this application
            command.CommandText = "DELETE LicenseModules FROM LicenseModules\r\n" +
                                    "INNER JOIN Licenses\r\n" +
                                    "ON Licenses.LicenseGuid = LicenseModules.LicenseGuid\r\n" +
                                    "WHERE Licenses.ApplicationGUID = " + Renronia.Data.SQLUtils.ToQuotedString(application.ApplicationGuid) + " \n";
            // LicenseModules go first because they are found through the join on Licenses, whose
            // rows must still exist at this point. The scalar result is discarded.
            command.ExecuteScalar();

            //Delete all licenses related with this Application
            command = connection.CreateCommand();
            command.Transaction = trans;
            command.CommandText = "DELETE Licenses FROM Licenses\r\n" +
                                    "WHERE Licenses.ApplicationGUID = " + Renronia.Data.SQLUtils.ToQuotedString(application.ApplicationGuid) + " \n";
            // Licenses are removed after their modules and before the Applications row they refer
            // to.
            command.ExecuteScalar();

            //Delete all modules related withi this Application
            command = connection.CreateCommand();
            command.Transaction = trans;
            command.CommandText = "DELETE Modules FROM Modules \r\n" +
                                    "WHERE Modules.ApplicationGUID = " + Renronia.Data.SQLUtils.ToQuotedString(application.ApplicationGuid) + " \n";
            // Modules of this application are cleared before the application row, leaving no row
            // that names its Guid.
            command.ExecuteScalar();

            command = connection.CreateCommand();
            command.Transaction = trans;
            // The application row goes last, once every row found through its Guid is gone.
            command.CommandText = "DELETE FROM Applications WHERE Applications.ApplicationGUID = " + Renronia.Data.SQLUtils.ToQuotedString(application.ApplicationGuid) + " \n";
            command.ExecuteScalar();
            // Returns true once all four statements have run without an exception.
            return true;
        }

        public static bool Deleteable(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, Application application, out string noDeleteReason)
        {
            noDeleteReason = "";
            return true;
        }

        //  Function to return a list of all Applications in the database
        public static System.Collections.Generic.List<Application> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, string where)
        {
            // The list starts empty and is returned empty when no row matches.
            System.Collections.Generic.List<Application> results = new System.Collections.Generic.List<Application>();
            string sqlSelect = ApplicationDb.GetPropertiesSelectFrom() + where;

            System.Data.Common.DbCommand command = connection.CreateCommand();
            command.CommandText = sqlSelect;
            command.Transaction = trans;

            System.Data.Common.DbDataReader reader = command.ExecuteReader();
            try
            {
                while (reader.Read())
                {
                    // A fresh Application is built for each row, so list entries share no state.
                    Application application = new Application();
                    ApplicationDb.SetPropertiesWithReader(reader, application);
                    results.Add(application);
                }
            }
            finally
            {
                reader.Close();
            }
            return results;
        }

        public static System.Collections.Generic.List<Application> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans, string where, string orderBy)
        {
            // Joins the clauses with a newline. For example, where "WHERE IsActive = 1" and
            // orderBy "ORDER BY Name" give "WHERE IsActive = 1", a newline, then "ORDER BY Name".
            // An empty where leaves just the ORDER BY, which sorts all rows.
            string extra = where + "\n" + orderBy;
            return ApplicationDb.GetList(connection, trans, extra);
        }
    }
}
