using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;


namespace GalnoBex.License
{
    /// <summary>
    /// Represents an application that can be licensed.
    /// </summary>
    public class Application : IDeleterGuid, ISelectQuery, ISaver, ILoaderGuid
    {
        /// <summary>
        /// Defaults to false, and neither the constructor nor SetProperties sets it. A caller must
        /// set IsNew to get the insert query.
        /// </summary>
        private bool isNew;

        /// <summary>
        /// Create new Application object
        /// </summary>
        public Application()
        {
            ClearFields();
        }

        /// <summary>
        /// Unique key used to reference the Application
        /// Database field: ApplicationGuid (uniqueidentifier)
        /// </summary>
        public Guid ApplicationGuid { get; set; }
		  /// <summary>
        /// Application key is a special field encrypted to verify the license is valid
        /// Database field: ApplicationKey (varchar(2048))
        /// </summary>
        public string ApplicationKey { get; set; }
		  /// <summary>
        /// Short name for the Application
        /// Database field: Code (varchar(255))
        /// </summary>
        public string Code { get; set; }
		  /// <summary>
        /// Describes the purpose of the Application.
        /// Database field: Description (varchar(max))
        /// </summary>
        public string Description { get; set; }
		  /// <summary>
        /// Indicates the license can be used in the field.
        /// Database field: IsActive (bit)
        /// </summary>
        public bool IsActive { get; set; }
		  /// <summary>
        /// Long name of the Application.
        /// Database field: Name (varchar(255))
        /// </summary>
        public string Name { get; set; }
        


        /// <summary>
        /// Clear all the fields
        /// </summary>
        public void ClearFields()
        {
            // Guid.Empty marks a record with no key yet; SetParameters replaces it with a new
            // Guid.
            ApplicationGuid = Guid.Empty;
			ApplicationKey = "";
			Code = "";
			Description = "";
			// New applications start active.
			IsActive = true;
			Name = "";
        }


        /// <summary>
        /// The value of the application ID record
        /// </summary>
        public Guid RecordGuid { get => ApplicationGuid; set => ApplicationGuid = value; }

        /// <summary>
        /// This is the name of the field in the database that represents the id field.
        /// </summary>
        public string RecordFieldName { get => "ApplicationGuid"; }

        /// <summary>
        /// Assign the values in the reader to the member variables
        /// </summary>
        /// <param name="reader"></param>
        public void SetProperties(DbDataReader reader)
        {
			ApplicationGuid = ReaderUtils.ReadGuid(reader, "ApplicationGuid");
			ApplicationKey = ReaderUtils.ReadString(reader, "ApplicationKey");
			Code = ReaderUtils.ReadString(reader, "Code");
			Description = ReaderUtils.ReadString(reader, "Description");
			// IsActive is a bit column, read through ReadLogicalInt.
			IsActive = ReaderUtils.ReadLogicalInt(reader, "IsActive");
			Name = ReaderUtils.ReadString(reader, "Name");
        }
        /// <summary>
        /// Get the SQL to load
        /// </summary>
        public string SelectQuery
        {
            get { 
            // SELECT * works because SetProperties reads columns by name, not position.
            string rtn = @"SELECT * FROM Applications";
            return rtn;        
            }
        }


        /// <summary>
        /// Set this to false to use update query.
        /// Set true to use insert query.
        /// </summary>
        public bool IsNew { get => isNew; set => isNew = value; }

        /// <summary>
        /// Set parameters for saving this record object
        /// </summary>
        /// <param name="command"></param>
        public void SetParameters(DbCommand command)
        {
            // The key is created while parameters are built. This also writes it back to
            // ApplicationGuid, so after the save the object carries the stored key.
            if (ApplicationGuid.Equals(Guid.Empty)) ApplicationGuid = Guid.NewGuid();
            ConnectionUtils.AddParameter(command, "ApplicationGuid", ApplicationGuid);
            ConnectionUtils.AddParameter(command, "ApplicationKey", ApplicationKey);
            ConnectionUtils.AddParameter(command, "Code", Code);
            ConnectionUtils.AddParameter(command, "Description", Description);
            ConnectionUtils.AddParameter(command, "IsActive", IsActive);
            ConnectionUtils.AddParameter(command, "Name", Name);
            
        }

        /// <summary>
        /// Insert Query
        /// </summary>
        public string InsertQuery
        {
            get
            {
                // Every @name here must match a parameter added in SetParameters.
                return @"
INSERT INTO [dbo].[Applications]
           ([ApplicationGuid]
           ,[Code]
           ,[Name]
           ,[Description]
           ,[ApplicationKey]
           ,[IsActive])
     VALUES
           (@ApplicationGuid
           ,@Code
           ,@Name
           ,@Description
           ,@ApplicationKey
           ,@IsActive)
";
            }
        }

        /// <summary>
        /// Update Query
        /// </summary>
        public string UpdateQuery
        {
            get
            {
                // The row is found by ApplicationGuid; the key itself is never updated.
                return @"
UPDATE [dbo].[Applications]
   SET [Code] = @Code
      ,[Name] = @Name
      ,[Description] = @Description
      ,[ApplicationKey] = @ApplicationKey
      ,[IsActive] = @IsActive
 WHERE [ApplicationGuid] = @ApplicationGuid
";
            }
        }


        public string GetDeleteQuery(string guidParamName)
        {
            // Modules rows are deleted first so no module is left referring to the removed
            // application. guidParamName must name a parameter the caller adds with this Guid.
            return @"

DELETE [dbo].[Modules] WHERE ApplicationGuid =  @" + guidParamName + @"

DELETE [dbo].[Applications] WHERE ApplicationGuid =  @" + guidParamName;
        }

        /// <summary>
        /// Returns false with a reason at the first blocker, checked in order: licenses, versions,
        /// then licensed modules. Modules with no licenses do not block, since GetDeleteQuery
        /// removes them.
        /// </summary>
        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            //-----------------------------------
            //Check for licenses
            //-----------------------------------
            string query = "SELECT COUNT(*) as Counter FROM Licenses WHERE ApplicationGuid = @ApplicationGUID";
            Dictionary<string, object> parms = new Dictionary<string, object>();
            // One parameter dictionary is reused for all three count queries.
            parms.Add("ApplicationGuid", this.ApplicationGuid);
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, query, parms))
            {
                // COUNT(*) returns exactly one row; a count of 0 lets the check pass.
                while (reader.Read())
                {
                    int counter = ReaderUtils.ReadInt(reader, "Counter");
                    if (counter > 0)
                    {
                        reason = "Can not delete:  There are " + counter.ToString() + " licenses attached to this application";
                        return false;
                    }
                }
            }


            //-----------------------------------
            //Check for versions
            //-----------------------------------
           query = "SELECT COUNT(*) as Counter FROM Versions WHERE ApplicationGuid = @ApplicationGUID";
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, query, parms))
            {
                while (reader.Read())
                {
                    int counter = ReaderUtils.ReadInt(reader, "Counter");
                    if (counter > 0)
                    {
                        reason = "Can not delete:  There are " + counter.ToString() + " versions attached to this application";
                        return false;
                    }
                }
            }


            //-----------------------------------
            //Check for modules assigned to this application
            //-----------------------------------
            query = @"SELECT COUNT(*) as Counter 
FROM LicenseModules 
INNER JOIN Modules
ON Modules.ModuleGuid = LicenseModules.ModuleGuid
WHERE Modules.ApplicationGuid = @ApplicationGUID";
            // Counts license assignments of any module that belongs to this application.
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, query, parms))
            {
                while (reader.Read())
                {
                    int counter = ReaderUtils.ReadInt(reader, "Counter");
                    if (counter > 0)
                    {
                        reason = "Can not delete:  There are " + counter.ToString() + " licenses attached to this application";
                        return false;
                    }
                }
            }

            return true;
        }
    }

}
