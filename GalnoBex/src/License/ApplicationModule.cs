using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;


namespace GalnoBex.License
{
    /// <summary>
    /// Defines a Module that is availabe to a license.
    /// </summary>
    public class ApplicationModule : IApplicationModule
    {
        /// <summary>
        /// Set to true by ClearFields, so a new module uses the insert query by default.
        /// </summary>
        private bool isNew;

        /// <summary>
        /// Create a new Module object
        /// </summary>
        public ApplicationModule()
        {
            ClearFields();
        }

        /// <summary>
        /// Unique key used to reference the module
        /// Database field: ModuleGuid (uniqueidentifier)
        /// </summary>
        public Guid ModuleGuid { get; set; }

        /// <summary>
        /// Reference to the application that uses this module.
        /// Database field: ApplicationGuid (uniqueidentifier)
        /// </summary>
        public Guid ApplicationGuid { get; set; }


        /// <summary>
        /// Short name for the module
        /// Database field: Code (varchar(255))
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Describes the purpose of the module.
        /// Database field: Description (varchar(max))
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Indicates the module can be assigned to a license.
        /// Database field: IsActive (bit)
        /// </summary>
        public bool IsActive { get; set; }


		  /// <summary>
        /// Long name of the Module.
        /// Database field: Name (varchar(255))
        /// </summary>
        public string Name { get; set; }


		  /// <summary>
        /// This is the setting or value for the module.
        /// Database field: Value (varchar(max))
        /// </summary>
        public string Value { get; set; }


		  /// <summary>
		  /// This field identifies how to interpret the field Value
		  //. Boolean - True if the Value == "true"
		  //. Numeric - Can parse Value into a decimal or double.
		  //. String - Any string
        /// Database field: ModuleType (varchar(255))
        /// </summary>
        public LicenseModuleType ModuleType { get; set; }


        /// <summary>
        /// Clear all the fields
        /// </summary>
		  public void ClearFields() {
			IsNew = true;
			ModuleGuid = Guid.Empty;
			ApplicationGuid = Guid.Empty;
			Code = "";
			Description = "";
			IsActive = true;
			Name = "";
			Value = "";
			// New modules default to the Bool type.
			ModuleType = LicenseModuleType.Bool;
		  }


        /// <summary>
        /// The value of the module ID record
        /// </summary>
        public Guid RecordGuid { get => ModuleGuid; set => ModuleGuid = value; }

        /// <summary>
        /// This is the name of the field in the database that represents the id field.
        /// </summary>
        public string RecordFieldName { get => "ModuleGuid"; }

        /// <summary>
        /// Assign the values in the reader to the member variables
        /// </summary>
        /// <param name="reader"></param>
        public void SetProperties(DbDataReader reader)
        {
			   ModuleGuid = ReaderUtils.ReadGuid(reader, "ModuleGuid");
			   // A row without a ModuleGuid is treated as new, so its next save inserts.
			   isNew = ModuleGuid.Equals(Guid.Empty);
			   ApplicationGuid = ReaderUtils.ReadGuid(reader, "ApplicationGuid");
			   Code = ReaderUtils.ReadString(reader, "Code");
			   Description = ReaderUtils.ReadString(reader, "Description");
			   IsActive = ReaderUtils.ReadLogicalInt(reader, "IsActive");
			   Name = ReaderUtils.ReadString(reader, "Name");
			   Value = ReaderUtils.ReadString(reader, "Value");
            // ModuleType is stored as the enum member name. Null or empty text falls back to Bool.
            string temp = ReaderUtils.ReadString(reader, "ModuleType");
            if (string.IsNullOrEmpty(temp))
                ModuleType = LicenseModuleType.Bool;
            else
                ModuleType = (LicenseModuleType) Enum.Parse(ModuleType.GetType(),temp);
        }
        /// <summary>
        /// Get the SQL to load
        /// </summary>
        public string SelectQuery
        {
            get { 
            string rtn = @"SELECT * FROM Modules";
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
            // The key is assigned on first save and written back to ModuleGuid.
            if (ModuleGuid.Equals(Guid.Empty)) ModuleGuid = Guid.NewGuid();
            ConnectionUtils.AddParameter(command, "ModuleGuid", ModuleGuid);
            ConnectionUtils.AddParameter(command, "ApplicationGuid", ApplicationGuid);
            ConnectionUtils.AddParameter(command, "Code", Code);
            ConnectionUtils.AddParameter(command, "Description", Description);
            ConnectionUtils.AddParameter(command, "IsActive", IsActive);
            ConnectionUtils.AddParameter(command, "Name", Name);
            ConnectionUtils.AddParameter(command, "Value", Value);
            // Saved as the member name, which is what SetProperties parses. Renaming a member
            // makes existing rows fail to load.
            ConnectionUtils.AddParameter(command, "ModuleType", ModuleType.ToString());
        }

        /// <summary>
        /// Insert Query
        /// </summary>
        public string InsertQuery
        {
            get
            {
                return @"
INSERT INTO [dbo].[Modules]
           ([ModuleGuid]
           ,[ApplicationGuid]
           ,[Code]
           ,[Name]
           ,[Description]
           ,[IsActive]
           ,[Value]
           ,[ModuleType])
     VALUES
           (@ModuleGuid
           ,@ApplicationGuid
           ,@Code
           ,@Name
           ,@Description
           ,@IsActive
           ,@Value
           ,@ModuleType
)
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
                // The update also rewrites ApplicationGuid, so a save can move a module to another
                // application.
                return @"
UPDATE [dbo].[Modules]
   SET [ApplicationGuid] = @ApplicationGuid
      ,[Code] = @Code
      ,[Name] = @Name
      ,[Description] = @Description
      ,[IsActive] = @IsActive
      ,[Value] = @Value
      ,[ModuleType] = @ModuleType
 WHERE [ModuleGuid] = @ModuleGuid
";
            }
        }


        /// <summary>
        /// Deletes only the Modules row; LicenseModules rows are not touched. That is why CanDelete
        /// refuses while any exist.
        /// </summary>
        public string GetDeleteQuery(string guidParamName)
        {
            return @"

DELETE [dbo].[Modules] WHERE ModuleGuid =  @" + guidParamName + @"
";
        }

        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            // Any LicenseModules row for this module blocks deletion. With a count of 0 the method
            // returns true.
            string query = "SELECT COUNT(*) as Counter FROM LicenseModules WHERE ModuleGuid = @ModuleGUID";
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms.Add("ModuleGuid", this.ModuleGuid);
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, query, parms))
            {
                while (reader.Read())
                {
                    int counter = ReaderUtils.ReadInt(reader, "Counter");
                    if (counter > 0)
                    {
                        reason = "Can not delete:  There are " + counter.ToString() + " licenses attached to this module";
                        return false;
                    }
                }
            }
            return true;
        }

    }

}
