/*
 * Represents one row of the DailyLogTypes table through the DbObject base, holding a name and an
 * active flag, and gathers the static queries around that table. Instances are filled from readers
 * by SetPropertiesWithReader, either row by row in FetchDailyLogTypeList and GetTypeByName or
 * through the base GetList, and AddFieldValues hands the two columns to the base class for saving.
 * CanDelete asks the CanDeleteDailyLogType procedure, and DeleteChildren removes the type's
 * DailyLogSubTypes rows. Other helpers fill a combo box, check for duplicate names, create a
 * numbered new type, and create or pick random types through a connection factory that opens and
 * disposes a connection in each call.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Controls;
using System.Windows.Forms;

using GalnoBex.RandomHelper;
using Renronia;
using GalnoBex.Data;


namespace Alravik.VisualCasino.BL
{
    public class DailyLogType : DbObject, IRandom, IRandomSave
    {

        /// <summary>
        /// Length passed to AddFieldValue with DailyLogTypeName when field values are built for
        /// saving.
        /// </summary>
        public const int FLEN_DailyLogTypeName = 50;

        string dailyLogTypeName;
        bool isActive;

        /// <summary>
        /// Default constructor for DailyLogType.
        /// Sets default values on specific properties.
        /// </summary>
        public DailyLogType()
        {
            // Table and key column that the DbObject base uses for this type. DailyLogTypeGUID
            // maps onto the base RecordID.
            this.TableName = "DailyLogTypes";
            this.RecordIDFieldName = "DailyLogTypeGUID";
        }

        /// <summary>
        ///Holds the database id for the DailyLogType object
        /// </summary>
        public Guid DailyLogTypeGUID { get { return this.RecordID; } set { this.RecordID = value; } }

        public string DailyLogTypeName
        {
            get { return this.dailyLogTypeName; }

            set { this.dailyLogTypeName = value; }
        }

        public bool IsActive
        {
            get { return this.isActive; }

            set { this.isActive = value; }
        }

        /// <summary>
        /// This procedure initializes the properties of the class using the returned results that are obtained via a DataReader.
        /// </summary>
        /// <param name="reader">A DbDataReader positioned on the current row.</param>		
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            this.DailyLogTypeName = SQLUtils.ReadString(reader, "DailyLogTypeName");
            // IsActive is stored as a number and read back as a bool through ReadLogicalInt.
            this.IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");

        }

        /// <summary>
        /// This procedure clears the properties of the class and sets the default values that are specified in the declaration.
        /// </summary>
        public override void Clear()
        {
            // A cleared type starts active, unlike a bool's default of false.
            base.Clear();
            this.DailyLogTypeName = "";
            this.IsActive = true;

        }

        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            // Passes this record's id to the static overload, so both go through the
            // CanDeleteDailyLogType procedure.
            return CanDelete(connection, transaction, this.RecordID, out noDeleteReason);
        }

        /// <summary>
        /// Removes every sub type of this type inside the caller's transaction, so a rollback
        /// restores them too.
        /// </summary>
        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            //children of DailyLogType: DailyLogSubType
            using (DbCommand Cmd = con.CreateCommand())
            {
                Cmd.Transaction = tx;
                Cmd.CommandText = "DELETE DailyLogSubTypes\r\n" +
                                  "WHERE DailyLogSubTypes.DailyLogTypeGuid = @DailyLogTypeGuid\r\n";
                ConnectionUtils.AddParameter(Cmd, "DailyLogTypeGuid", this.DailyLogTypeGUID);
                Cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Example: maxResults 5 gives "SELECT TOP 5 DailyLogTypes.*" and then "FROM DailyLogTypes"
        /// on its own line. Callers append their WHERE clause after it.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults = null)
        {
            return GetPropertiesSelect(maxResults)
                + "\n" + GetPropertiesFrom();
        }

        public static string GetPropertiesSelect(int? maxResults)
        {
            string sql;
            if (maxResults.HasValue)
                sql = "SELECT TOP " + maxResults.Value.ToString();
            else
                sql = "SELECT";
            sql += " DailyLogTypes.*\n";
            return sql;
        }

        public static string GetPropertiesFrom()
        {
            string sql = "FROM DailyLogTypes\n";
            return sql;
        }

        /// <summary>
        /// Rows come from the FetchDailyLogTypes procedure, which receives activeOnly and
        /// forceIncludeDailyLogTypeGUID as parameters. The list keeps the order the procedure
        /// returns.
        /// </summary>
        public static List<DailyLogType> FetchDailyLogTypeList(DbConnection connection, DbTransaction tx, bool activeOnly, Guid forceIncludeDailyLogTypeGUID)
        {
            List<DailyLogType> retval = new List<DailyLogType>();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "FetchDailyLogTypes";

                SQLUtils.AddParameter(command, "@ActiveOnly", activeOnly);
                SQLUtils.AddParameter(command, "@ForceIncludeDailyLogTypeGUID", forceIncludeDailyLogTypeGUID);

                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DailyLogType rec = new DailyLogType();
                        rec.SetPropertiesWithReader(reader);
                        retval.Add(rec);
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Runs without a transaction. DisplayMember and ValueMember are set before DataSource so
        /// the binding uses the name and GUID properties. With includeBlank, a fresh DailyLogType
        /// is put first in the list as an extra choice.
        /// </summary>
        public static void InitDailyLogTypeComboBox(DbConnection connection, ComboBox cb, Boolean ActiveOnly, Guid forceIncludeDailyLogTypeGUID, Boolean includeBlank)
        {
            cb.DisplayMember = "DailyLogTypeName";        // Setting the 'Name' of the DailyLogType object
            cb.ValueMember = "DailyLogTypeGUID";          // Setting the value as 'DailyLogTypeGUID' of the DailyLogType

            List<DailyLogType> dailyLogTypeList = FetchDailyLogTypeList(connection, null, ActiveOnly, forceIncludeDailyLogTypeGUID);
            if (includeBlank)
            {
                DailyLogType dailyLogType = new DailyLogType();
                dailyLogTypeList.Insert(0, dailyLogType);
            }

            cb.DataSource = dailyLogTypeList;            // Setting the datasource as the fetched list of daily log types
            // Auto-complete is set up only after the list is bound.
            GalnoBex.Controls.ComboBoxAutoComplete.InitAutoComplete(cb, false);
            ComboBoxAutoComplete.ValidateText(cb);
        }

        public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid dailyLogTypeGuid, out string noDeleteReason)
        {
            // The GUID is written into the SQL text as a quoted string rather than passed as a
            // parameter. The procedure must return a row with CanDelete and NoDeleteReason; with
            // no row, the method throws.
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, trans, "EXECUTE dbo.CanDeleteDailyLogType " +
                  "@DailyLogTypeGUID = " + Toolkit.GuidToQuotedStr(dailyLogTypeGuid)))
            {
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else
                {
                    throw new Exception("No rows returned from CanDeleteDailyLogType stored procedure");
                }
            }
        }

        /// <summary>
        /// The name is trimmed before comparing, and a null name throws. typeGuid excludes the
        /// record being edited, so a type keeping its own name is not a duplicate. Any matching row
        /// returns true.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid typeGuid)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = DailyLogType.GetPropertiesSelectFrom(null) + "\r\n" +
                  "WHERE DailyLogTypes.DailyLogTypeName = @DailyLogTypeName\r\n" +
                  "AND DailyLogTypes.DailyLogTypeGuid <> @DailyLogTypeGuid";
                ConnectionUtils.AddParameter(command, "DailyLogTypeName", name.Trim());
                ConnectionUtils.AddParameter(command, "DailyLogTypeGuid", typeGuid);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }

        /// <summary>
        /// Builds the next name of the form "New Daily Log Type N" and saves it within trans.
        /// sqlPos is 19 because the prefix has 18 characters and SUBSTRING counts from 1. The ten
        /// characters taken therefore start at the space before the number, which the Trim below
        /// removes.
        /// </summary>
        public static DailyLogType GenerateNew(DbConnection connection, DbTransaction trans)
        {
            string prefix = "New Daily Log Type";
            int sqlPos = prefix.Length + 1;
            int typeNum = 1;
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                // Ordering by length first makes longer numbers win. "New Daily Log Type 10" (21
                // characters) comes before "New Daily Log Type 9", which a plain text sort would
                // rank higher, so the result is 11. With no matching row, typeNum stays 1.
                command.CommandText = "SELECT Top 1 SUBSTRING(DailyLogTypeName, " + sqlPos.ToString() + ", 10) AS TypeNumber\r\n" +
                  "FROM DailyLogTypes\r\n" +
                  "WHERE DailyLogTypeName LIKE " + SQLUtils.ToQuotedString(prefix + "%") + "\r\n" +
                  "ORDER BY LEN(DailyLogTypeName) DESC, \r\n" +
                  "SUBSTRING(DailyLogTypeName, " + sqlPos.ToString() + ", 10) DESC";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string s = SQLUtils.ReadString(reader, "TypeNumber");
                        s = s.Trim();
                        // Example: "12" gives 13. When the suffix is not a number, the next power
                        // of ten above its length is used: "X" gives 10, and "abc" gives 1000,
                        // with at most nine zeros so the number stays within int.
                        if (!int.TryParse(s, out typeNum))
                        {
                            string t = "1";
                            for (int i = 0; i < s.Length && i < 9; i++)
                            {
                                t += "0";
                            }
                            typeNum = int.Parse(t);
                        }
                        else
                            typeNum++;
                    }
                }
            }

            DailyLogType dailyLogType = new DailyLogType();
            dailyLogType.DailyLogTypeName = prefix + " " + typeNum.ToString();
            dailyLogType.IsActive = true;
            // Saved before returning, inside the caller's transaction.
            dailyLogType.Save(connection, trans, true);
            return dailyLogType;
        }

        /// <summary>
        /// Only types with a non-zero IsActive are kept, each wrapped as a GUID and name pair.
        /// </summary>
        public static List<ObjectHolder> GetActiveList(DbConnection connection, DbTransaction trans)
        {
            List<ObjectHolder> retval = new List<ObjectHolder>();
            List<object> items = (List<object>)DbObject.GetList<DailyLogType>(connection, trans, DailyLogType.GetPropertiesSelectFrom(null) + "\r\n" +
              "WHERE DailyLogTypes.IsActive <> 0");
            foreach (DailyLogType item in items)
            {
                retval.Add(new ObjectHolder(item.DailyLogTypeGUID, item.DailyLogTypeName));
            }
            return retval;
        }

        #region DbObject overrides

        /// <summary>
        /// Adds this class's two columns after the base fields, passing the name with
        /// FLEN_DailyLogTypeName.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("DailyLogTypeName", this.DailyLogTypeName, FLEN_DailyLogTypeName);
            values.AddFieldValue("IsActive", this.IsActive);
        }

        #endregion

        #region IRandom Members

        /// <summary>
        /// The name is random text built with the " DL Rand Type" marker, which SaveRandom later
        /// replaces to name the sub types. Only draws above 5 make the type active, so most random
        /// types are active. SetModifiedFlag marks the object as modified.
        /// </summary>
        public void SetRandomValues(object connectionFactory)
        {
            this.DailyLogTypeName = GalnoBex.RandomHelper.RandomExtension.GetRandomText(" DL Rand Type");
            this.IsActive = GalnoBex.RandomHelper.RandomExtension.GetRandomInt(1, 100) > 5;
            SetModifiedFlag();
        }

        /// <summary>
        /// Opens its own connection from the factory and disposes it in the finally block, even
        /// when a save throws. A type whose name already exists is skipped without saving, and then
        /// no sub types are made.
        /// </summary>
        public void SaveRandom(object connectionFactory)
        {
            IDbConnectionFactory factory = (IDbConnectionFactory)connectionFactory;
            DbConnection connection = factory.CreateConnection();
            try
            {
                if (IsDuplicate(connection, null, this.DailyLogTypeName, this.DailyLogTypeGUID))
                    return;
                this.Save(connection);


                int subTypeCount = GalnoBex.RandomHelper.RandomExtension.GetRandomInt(2, 5);
                for (int index = 0; index < subTypeCount; index++)
                {
                    DailyLogSubType logSubType = new DailyLogSubType();
                    // Each sub type name swaps the marker for " Sub Type " plus its index,
                    // starting at 0, and links to this type's GUID.
                    logSubType.DailyLogSubTypeName = DailyLogTypeName.Replace(" DL Rand Type", " Sub Type " + index.ToString());
                    logSubType.IsActive = true;
                    logSubType.DailyLogTypeGuid = this.DailyLogTypeGUID;
                    logSubType.SetModifiedFlag();
                    logSubType.Save(connection);
                }
            }
            finally
            {
                factory.DisposeConnection(connection);
            }

        }
        #endregion



        /// <summary>
        /// Matches the name exactly as given, without trimming. Returns the first matching row, or
        /// null when none match.
        /// </summary>
        public static DailyLogType GetTypeByName(DbConnection connection, DbTransaction trans, string name)
        {

            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms.Add("typeName", name);


            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, GetPropertiesSelectFrom(null) + " WHERE DailyLogTypeName = @typeName", parms))
            {
                if (reader.Read())
                {
                    DailyLogType rec = new DailyLogType();
                    rec.SetPropertiesWithReader(reader);
                    return rec;
                }
                return null;
            }
        }

        /// <summary>
        /// Comparing NEWID() with each GUID keeps a random subset of active types, and ORDER BY
        /// NEWID() shuffles it. The first row is returned, or Guid.Empty when the subset comes out
        /// empty even though active types exist. foward only flips the direction of the comparison.
        /// </summary>
        private static Guid GetRandomGuid(IDbConnectionFactory factory, string name, bool foward)
        {
            string function = ">";
            if (foward)
                function = "<";
            string sql =@"SELECT DailyLogTypeGuid
            FROM DailyLogTypes
WHERE newID() " + function + @" DailyLogTypeGuid            
            AND DailyLogTypes.IsActive <> 0
ORDER BY newID()
            ";
            DbConnection connection = factory.CreateConnection();
            try
            {
                Dictionary<string, object> parms = new Dictionary<string, object>();
                using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, null, sql, parms))
                {
                    if (reader.Read())
                        return ReaderUtils.ReadGuid(reader, "DailyLogTypeGuid");
                    else
                        return Guid.Empty;
                }
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// The random filter can return no row while active types exist, so HasActiveTypes decides
        /// between giving up and calling this method again. With no active type, both results are
        /// Guid.Empty. The sub type is then picked for whichever type was found, overwriting any
        /// value the recursive call set.
        /// </summary>
        internal static Guid GetRandomGuid(IDbConnectionFactory factory, out Guid dailyLogSubTypeGuid)
        {
            string name = GalnoBex.RandomHelper.RandomExtension.GetRandomText("");
            Guid typeGuid = GetRandomGuid(factory, name, true);
            if (typeGuid == Guid.Empty)
            {
                if (!HasActiveTypes(factory))
                {
                    dailyLogSubTypeGuid = Guid.Empty;
                    return Guid.Empty;
                }
                typeGuid = GetRandomGuid(factory, out dailyLogSubTypeGuid);
            }
            dailyLogSubTypeGuid = DailyLogSubType.GetRandomGuid(factory, typeGuid);
            return typeGuid;
        }

        /// <summary>
        /// Reports whether at least one active type exists, using a connection of its own.
        /// </summary>
        private static bool HasActiveTypes(IDbConnectionFactory factory)
        {
            DbConnection connection = factory.CreateConnection();
            try
            {
                Dictionary<string, object> parms = new Dictionary<string, object>();
                using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, null,
                    "SELECT TOP 1 DailyLogTypeGuid FROM DailyLogTypes WHERE DailyLogTypes.IsActive <> 0", parms))
                {
                    return reader.Read();
                }
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }
    }
}
