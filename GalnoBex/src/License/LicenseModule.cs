/*
 * A record for one row linking a license to a module, holding the module's code, name,
 * description, active flag and type from the joined Modules row. The generic loaders read rows
 * through SelectQuery and SetProperties. They save through SetParameters with InsertQuery or
 * UpdateQuery, which write only the key, module, license and value columns. GetList builds a
 * license's module list from its saved rows, optionally adds the application's modules that have
 * no row for that license, and sorts the result by name.
 */
using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GalnoBex.License
{
    public class LicenseModule : IApplicationModule
    {
        bool isNew;


        #region Constructors
        public LicenseModule()
        {
            ClearFields();
        }

        public LicenseModule(string code, string name, LicenseModuleType moduleType)
        {
            ClearFields();
            this.Code = code;
            this.Name = name;
            this.ModuleType = moduleType;
        }

        #endregion

        public Guid LicenseModuleGuid { get; set; }
        public Guid ModuleGuid { get; set; }
        public Guid LicenseGuid { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public LicenseModuleType ModuleType { get; set; }


        /// <summary>
        /// Resets to a new record: empty Guids and text, IsActive true, ModuleType Bool and IsNew
        /// true.
        /// </summary>
        public void ClearFields()
        {
            this.IsNew = true;
            LicenseModuleGuid = Guid.Empty;
            ModuleGuid = Guid.Empty;
            LicenseGuid = Guid.Empty;
            Code = "";
            Description = "";
            this.IsActive = true;
            this.Name = "";
            this.Value = "";
            this.ModuleType = LicenseModuleType.Bool;
        }

        /// <summary>
        /// RecordGuid and RecordFieldName both point at the LicenseModuleGuid key.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return LicenseModuleGuid;
            }
            set
            {
                LicenseModuleGuid = value;
            }

        }
        public string RecordFieldName
        {
            get { return "LicenseModuleGuid"; }
        }
        public void SetProperties(DbDataReader reader)
        {
            LicenseModuleGuid = ReaderUtils.ReadGuid(reader, "LicenseModuleGuid");
            ModuleGuid = ReaderUtils.ReadGuid(reader, "ModuleGuid");
            LicenseGuid = ReaderUtils.ReadGuid(reader, "LicenseGuid");
            Code = ReaderUtils.ReadString(reader, "Code");
            Description = ReaderUtils.ReadString(reader, "Description");
            IsActive = ReaderUtils.ReadLogicalInt(reader, "IsActive");
            Name = ReaderUtils.ReadString(reader, "Name");
            Value = ReaderUtils.ReadString(reader, "Value");

            // ModuleType is stored as the enum name. Null or empty text gives Bool, and any other
            // text must be an exact member name or Enum.Parse throws.
            string temp = ReaderUtils.ReadString(reader, "ModuleType");
            if (string.IsNullOrEmpty(temp))
            {
                ModuleType = LicenseModuleType.Bool;
            }
            else
            {
                ModuleType = (LicenseModuleType)Enum.Parse(ModuleType.GetType(), temp);
            }
        }

        /// <summary>
        /// When true, SelectQuery returns a query for modules that have no license rows.
        /// </summary>
        public bool SelectEmptyItems = false;
        public string SelectQuery
        {
            get
            {
                if (SelectEmptyItems)
                {
                    // The join condition 1 = 2 never matches, so every LicenseModules column comes
                    // back NULL and each module gives rows holding only its Modules data.
                    return @"
SELECT DISTINCT LicenseModules.LicenseModuleGuid
, LicenseModules.LicenseGuid
, Modules.ModuleGuid
, LicenseModules.Value
, Modules.Code
, Modules.Name
, Modules.Description
, Modules.IsActive
, Modules.ModuleType
FROM Modules
LEFT JOIN LicenseModules
ON 1 = 2
";
                }
                else
                {
                    // Returns only saved license-module rows, each joined to its module.
                    return @"SELECT LicenseModules.*
, Modules.Code
, Modules.Name
, Modules.Description
, Modules.IsActive
, Modules.ModuleType
FROM LicenseModules
INNER JOIN Modules
ON Modules.ModuleGuid = LicenseModules.ModuleGuid
";
                }
            }
        }


        public bool IsNew
        {
            get
            {
                return this.isNew;
            }
            set
            {
                this.isNew = value;
            }
        }

        public void SetParameters(DbCommand command)
        {
            // An empty key gets a new Guid here, so a record saved for the first time has a key
            // and keeps it for later updates.
            if (LicenseModuleGuid.Equals(Guid.Empty))
            {
                LicenseModuleGuid = Guid.NewGuid();
            }

            ConnectionUtils.AddParameter(command, "LicenseModuleGuid", LicenseModuleGuid);
            ConnectionUtils.AddParameter(command, "ModuleGuid", ModuleGuid);
            ConnectionUtils.AddParameter(command, "LicenseGuid", LicenseGuid);
            ConnectionUtils.AddParameter(command, "Code", Code);
            ConnectionUtils.AddParameter(command, "Description", Description);
            ConnectionUtils.AddParameter(command, "IsActive", IsActive);
            ConnectionUtils.AddParameter(command, "Name", Name);
            ConnectionUtils.AddParameter(command, "Value", Value);
            // All nine values are added, though the insert and the update use four of them.
            // ModuleType is sent as its name, which matches how SetProperties reads it back.
            ConnectionUtils.AddParameter(command, "ModuleType", ModuleType.ToString());
        }

        public string InsertQuery
        {
            get
            {
                return @"
INSERT INTO [dbo].[LicenseModules]
           ([LicenseModuleGuid]
           ,[ModuleGuid]
           ,[LicenseGuid]
           ,[Value]
           )
     VALUES
           (@LicenseModuleGuid
           ,@ModuleGuid
           ,@LicenseGuid
           ,@Value           
)
";
            }
        }

        public string UpdateQuery
        {
            get
            {
                return @"
UPDATE [dbo].[LicenseModules]
   SET [ModuleGuid] = @ModuleGuid
      ,[LicenseGuid] = @LicenseGuid
      ,[Value] = @Value      
 WHERE [LicenseModuleGuid] = @LicenseModuleGuid
";
            }
        }

        public string GetDeleteQuery(string guidParamName)
        {
            // The parameter name is pasted into the SQL, so the caller must add a parameter with
            // that name; "Key" gives "@Key".
            return @"

DELETE [dbo].[LicenseModules] WHERE LicenseModuleGuid =  @" + guidParamName + @"
";
        }

        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            // Deletion is never blocked, and the reason is left empty.
            reason = "";
            return true;
        }

        public static void DeleteAll(DbConnection connection, DbTransaction trans, Guid licenseGuid)
        {
            string sql = "DELETE LicenseModules WHERE LicenseGuid = @LicenseGuid";
            Dictionary<string, object> paramList = new Dictionary<string, object>();
            paramList.Add("LicenseGuid", licenseGuid);

            // Removes every LicenseModules row of the given license.
            ConnectionUtils.ExecuteScalar(connection, trans, sql, paramList);
        }

        public static List<LicenseModule> GetList(DbConnection connection, DbTransaction trans, Guid applicationGuid, Guid licenseGuid, bool includeEmpty)
        {
            // This text holds only the WHERE and ORDER BY part handed to GetList. sqlEmptyModules
            // below is a full statement handed to GetListSQL, and both use the same two
            // parameters.
            string sql = @"
WHERE Modules.ApplicationGuid = @ApplicationGuid
AND LicenseModules.LicenseGuid = @LicenseGuid
ORDER BY Modules.Name";



            Dictionary<string, object> paramList = new Dictionary<string, object>();
            paramList.Add("ApplicationGuid", applicationGuid);
            paramList.Add("LicenseGuid", licenseGuid);

            List<LicenseModule> list = LoadableExtensions.GetList<LicenseModule>(connection, trans, sql, paramList);

            
            // Picks the application's modules that have no LicenseModules row for this license.
            // With includeEmpty, modules with no saved row still appear in the result.
            string sqlEmptyModules = new LicenseModule() { SelectEmptyItems = true }.SelectQuery + @"
WHERE Modules.ApplicationGuid = @ApplicationGuid
AND NOT EXISTS (SELECT Top 1 * FROM LicenseModules
    WHERE LicenseModules.ModuleGuid = Modules.ModuleGuid
    AND LicenseModules.LicenseGuid = @LicenseGuid)
ORDER BY Modules.Name";
            if (includeEmpty)
            {
                List<LicenseModule> emptyModuleList = LoadableExtensions.GetListSQL<LicenseModule>(connection, trans, sqlEmptyModules, paramList);

                list.AddRange(emptyModuleList);
            }

            // The two lists are merged by a name sort in code, because each query's ORDER BY only
            // orders its own part.
            list.Sort(new LicenseModuleComparer());

            return list;
        }
    }


    public class LicenseModuleComparer : Comparer<LicenseModule>
    {

        public override int Compare(LicenseModule x, LicenseModule y)
        {
            // string.Compare is culture-sensitive and List.Sort is not stable, so modules with the
            // same name may come out in any order.
            return string.Compare(x.Name, y.Name);
        }
    }
}
