/*
 * Keeps the sub types of daily log types. Each record belongs to one type through
 * DailyLogTypeGuid, has a name and an active flag, and is saved through the DbObject base using
 * the fields from AddFieldValues. Static helpers build select text joined to DailyLogTypes and
 * fetch a type's sub types to fill a WinForms combo box. Others check whether a sub type may be
 * deleted or would duplicate a name, create one with the next numbered default name, list active
 * type and sub type pairs, and pick a random sub type of a type. The query methods use the
 * caller's connection and transaction, except the random helpers, which get their own through a
 * connection factory.
 */
using System;
using System.Collections.Generic;
using Alravik;
using System.Data.Common;
using System.Windows.Forms;
using System.Diagnostics;

using Renronia;
using Renronia.Data;
using GalnoBex.Logging;
using GalnoBex.Controls;
using Microsoft.Extensions.Logging;
namespace Alravik.VisualCasino.BL
{    
    public class DailyLogSubType : DbObject
    {
        #region "Field"
        //SQL DailyLogSubTypes Field Name        
        public const int FLEN_DailyLogSubTypeName = 50;

        /// <summary>
        /// Starts as Guid.Empty, so a new sub type belongs to no type until one is assigned.
        /// </summary>
        private Guid dailyLogTypeGuid = new Guid();
        private string dailyLogSubTypeName;
        /// <summary>
        /// False until Clear or a reader sets it; Clear makes it true.
        /// </summary>
        private bool isActive = false;
        #endregion

        #region "Public Properties"
        public DailyLogSubType()
        {
            // Table and key column the base class uses for saving and loading; the key is exposed
            // as DailyLogSubTypeGUID.
            base.TableName = "DailyLogSubTypes";
            base.RecordIDFieldName = "DailyLogSubTypeGUID";
        }    

        public Guid DailyLogSubTypeGUID
        {
            get { return base.RecordID; }
            set { base.RecordID = value; }
        }


        public Guid DailyLogTypeGuid
        {
            get { return dailyLogTypeGuid; }
            set { dailyLogTypeGuid = value; }
        }


        public string DailyLogSubTypeName
        {
            get { return dailyLogSubTypeName; }
            set { dailyLogSubTypeName = value; }
        }



        /// <summary>
        /// For those that need it
        /// </summary>
        public string DailyLogTypeName { get; set; }


        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }
        #endregion

        #region "Retriving From Database Methods"

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            DailyLogTypeGuid = GalnoBex.Data.ReaderUtils.ReadGuid(reader, "DailyLogTypeGuid");
            DailyLogSubTypeName = SQLUtils.ReadString(reader, "DailyLogSubTypeName");

            //A few queries may want DailyLogTypeName included in the result set
            try
            {
                // When the column is absent the exception is swallowed and DailyLogTypeName keeps
                // its earlier value, for example the empty string from Clear.
                DailyLogTypeName = SQLUtils.ReadString(reader, "DailyLogTypeName");
            }
            catch { }

            // The flag is stored as an integer and read as a bool.
            IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
		}

        /// <summary>
        /// Reset all fields to there default value.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            DailyLogTypeGuid = Guid.Empty;
            DailyLogSubTypeName = "";
            DailyLogTypeName = "";

            // A cleared record is active by default, unlike a freshly constructed one, whose field
            // starts false.
            IsActive = true;
        }



        /// <summary>
        /// Can delete the selected DailyLogSubType?        
        /// </summary>
        /// <returns>False when nothing to delete or when item still in use.</returns>
        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {            
            // Checks this record's own key through the static overload.
            return CanDelete(connection, transaction, RecordID, out noDeleteReason);
        }


        /// <summary>
        /// Contains the properties that must be included in select statement with properties and any joins.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults = null)
        {
            // maxResults defaults to null here, so callers can omit it to get every row.
            return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
        }
        /// <summary>
        /// Select String List of Properties.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults)
        {
            string s = "";
            if (maxResults != null)
            {
                s = "SELECT TOP " + maxResults.Value.ToString();
            }
            else
            {
                s = "SELECT";
            }

            // DailyLogTypeName comes from the join in GetPropertiesFrom, which is why
            // SetPropertiesWithReader tries to read it.
            s +=
     " DailyLogSubTypes.*, DailyLogTypes.DailyLogTypeName\r\n";
            return s;            
        }


        /// <summary>
        /// Select From String List
        /// </summary>
        public static string GetPropertiesFrom()
        {
            // Inner join, so queries built on this text skip any sub type whose type row is
            // missing.
            return
@"FROM DailyLogSubTypes
INNER JOIN DailyLogTypes
ON DailyLogTypes.DailyLogTypeGUID = DailyLogSubTypes.DailyLogTypeGUID                
";
        }


        /// <summary>
        /// Returns one type's sub types sorted by name. With activeOnly, inactive ones are left out
        /// except the one whose GUID equals forceIncludeDailyLogSubTypeGUID, which stays even when
        /// inactive. The forced sub type is matched only within the same type.
        /// </summary>
        public static List<DailyLogSubType> FetchDailyLogSubTypeList(DbConnection connection, DbTransaction tx, bool activeOnly, Guid dailyLogTypeGuid, Guid forceIncludeDailyLogSubTypeGUID)
		{
			List<DailyLogSubType> list = new List<DailyLogSubType>();

			try
			{
				DbCommand command = connection.CreateCommand();
				command.Transaction = tx;
				// The opening parenthesis closes after the optional IsActive test, so the
				// forced-GUID condition is ORed with the whole type-and-active condition.
				command.CommandText = @"SELECT * FROM DailyLogSubTypes WHERE (DailyLogTypeGuid = @DailyLogTypeGuid";
                if (activeOnly)
                {
                    command.CommandText += @"
AND DailyLogSubTypes.IsActive = 1";
                }

                command.CommandText += @")
OR (DailyLogTypeGuid = @DailyLogTypeGuid AND DailyLogSubTypes.DailyLogSubTypeGUID = @DailyLogSubTypeGuid)";

                command.CommandText += " ORDER BY DailyLogSubTypes.DailyLogSubTypeName";
                // Both GUIDs are passed as parameters, not as SQL text.
                GalnoBex.Data.ConnectionUtils.AddParameter(command, "DailyLogTypeGuid", dailyLogTypeGuid);
                GalnoBex.Data.ConnectionUtils.AddParameter(command, "DailyLogSubTypeGuid", forceIncludeDailyLogSubTypeGUID);
                try
				{										
					using (DbDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							DailyLogSubType dailyLogSubType = new DailyLogSubType();
                            dailyLogSubType.SetPropertiesWithReader(reader);
							list.Add(dailyLogSubType);
						}
					}
				}
                finally
				{
					command.Dispose();
				}
			}
			catch (Exception ex)
			{
                // Any failure, such as a broken connection or bad SQL, is logged at Debug level
                // and swallowed. The caller gets whatever rows were read before it, often an empty
                // list.
                ApplicationLogs.AddLog("DailyLogSubType", "FetchDailyLogSubTypeList: "+ex.Message + ":" + ex.StackTrace, LogLevel.Debug);
			}
			return list;
		}

        /// <summary>
        /// Initializes the combo box with DailyLogSubType and sets filter to list only Active DailyLogSubTypes
        /// </summary>
        public static void InitDailyLogSubTypeComboBox(DbConnection connection, ComboBox cb, 
            bool ActiveOnly, Guid dailyLogTypeGuid, Guid forceIncludeDailyLogSubTypeGUID, bool includeBlank)
        {            
            // The box shows each sub type's name and reports its GUID as the selected value.
            cb.DisplayMember = "DailyLogSubTypeName";
            cb.ValueMember = "DailyLogSubTypeGUID";

            // Passing null runs the query outside any transaction.
            List<DailyLogSubType> filled = FetchDailyLogSubTypeList(connection, null, ActiveOnly, dailyLogTypeGuid, forceIncludeDailyLogSubTypeGUID);
            if (includeBlank)
            {
                // An unsaved instance with default values, inserted at index 0 so it heads the
                // list.
                DailyLogSubType blank = new DailyLogSubType();
                filled.Insert(0, blank);
            }

            cb.DataSource = filled;
            ComboBoxAutoComplete.InitAutoComplete(cb, false);
            ComboBoxAutoComplete.ValidateText(cb);
        }

        #endregion


        //---------------------------------
        #region "Database Crud"
        /// <summary>
        /// Can Delete the selected DailyLogSubType?
        /// </summary>
        public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid dailyLogSubTypeGuid, out string noDeleteReason)
        {
            // The query returns a row only when some DailyLogsExt row references the sub type; in
            // that case its fixed reason text comes back and deletion is refused.
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = @"SELECT 
	                    0 as CanDelete
	                    ,'Daily Log Sub Type in use by Daily Logs' as NoDeleteReason
                    WHERE
                    EXISTS (
	                    SELECT * 
	                    FROM DailyLogsExt
	                    WHERE DailyLogsExt.DailyLogSubTypeGuid = @DailyLogSubTypeGuid
                    )";
                GalnoBex.Data.ConnectionUtils.AddParameter(command, "DailyLogSubTypeGuid", dailyLogSubTypeGuid);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        noDeleteReason = GalnoBex.Data.ReaderUtils.ReadString(reader, "NoDeleteReason");
                        return false;
                    }
                }
            }


            // No referencing row means the sub type can be deleted, and the reason is empty.
            noDeleteReason = "";
            return true;
        }

        /// <summary>
        /// True when another sub type of the same type already has this name after trimming.
        /// subTypeGuid is excluded so a record being edited does not match itself. The name is a
        /// parameter, while both GUIDs are inlined as quoted strings.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid typeGuid, Guid subTypeGuid)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                command.CommandText = GetPropertiesSelectFrom(null)
                    + @"
WHERE DailyLogSubTypes.DailyLogSubTypeName = @DailyLogSubTypeName"
+ @"
AND DailyLogSubTypes.DailyLogTypeGuid = " + SQLUtils.ToQuotedString(typeGuid)
+ @"
AND DailyLogSubTypes.DailyLogSubTypeGuid <> " + SQLUtils.ToQuotedString(subTypeGuid);                
                GalnoBex.Data.ConnectionUtils.AddParameter(command, "DailyLogSubTypeName", name.Trim());

                using (DbDataReader reader = command.ExecuteReader())
                {
                    // Any row means a duplicate; the rest of the result is not read.
                    return  reader.Read();                    
                }
            }
        }


        /// <summary>
        /// Creates and saves a sub type under typeGuid named "New Daily Log Sub Type N". N is one
        /// above the highest numbered default name found among all sub types, regardless of type.
        /// </summary>
        public static DailyLogSubType GenerateNew(DbConnection connection, DbTransaction trans, Guid typeGuid)
        {
            string asking = "New Daily Log Sub Type";
            // The prefix is 22 characters, so trunc is 23, the 1-based position of the space after
            // "Type"; SUBSTRING takes up to 10 characters from there.
            int trunc = asking.Length + 1;

            int num = 1;
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                // Sorting by total length first makes longer suffixes rank higher, so "... Type
                // 10" comes before "... Type 9", which a text sort alone would put first. If the
                // top row is "New Daily Log Sub Type 9", its suffix " 9" trims to "9" and the new
                // name ends in 10.
                command.CommandText = @"SELECT Top 1 SUBSTRING(DailyLogSubTypeName, " + trunc.ToString() + @", 10) AS TypeNumber
FROM DailyLogSubTypes
WHERE DailyLogSubTypeName LIKE " + SQLUtils.ToQuotedString(asking + "%")
+ @"
ORDER BY LEN(DailyLogSubTypeName) DESC, 
SUBSTRING(DailyLogSubTypeName, " + trunc.ToString() + @", 10) DESC";

                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string val = SQLUtils.ReadString(reader, "TypeNumber").Trim();
                        // A suffix that is not an int becomes 1 followed by one zero per
                        // character, at most nine zeros, e.g. "x" from "New Daily Log Sub Types" gives 10. A numeric
                        // suffix of 10 gives 11. With no matching rows num stays 1.
                        if (!int.TryParse(val, out num))
                        {
                            //If its obscenely large, just make the next bigger more safeley.
                            string zeros = "1";
                            for (int i = 0; i < Math.Min(val.Length, 9); i++)
                            {
                                zeros += "0";
                            }

                            num = int.Parse(zeros);
                        }
                        else
                        {
                            num++;
                        }
                    }
                }
            }


            DailyLogSubType dailyLogSubType = new DailyLogSubType()
            {
                DailyLogSubTypeName = asking + " " + num.ToString()               
                , DailyLogTypeGuid = typeGuid
                , IsActive = true

            };

            // Saved in the caller's transaction before it is returned, so a later call in that
            // transaction sees it and picks the next number.
            dailyLogSubType.Save(connection, trans, true);
            return dailyLogSubType;
        }
		
		
        public static List<ObjectHolder> GetActiveList(DbConnection connection, DbTransaction trans)
        {
            List<ObjectHolder> holders = new List<ObjectHolder>();

            // where holds the full select text, not just a filter; only rows whose sub type flag
            // and type flag are both nonzero are kept.
            string where = GetPropertiesSelectFrom(null) + @"
WHERE DailyLogTypes.IsActive <> 0 AND DailyLogSubtypes.IsActive <> 0";
            
            List<DailyLogSubType> list = DbObject.GetList<DailyLogSubType>(connection, trans, where);
            foreach (DailyLogSubType type in list)
            {
                // Each holder pairs the sub type GUID with a label of the form "TypeName -
                // SubTypeName", using the joined type name.
                holders.Add(new ObjectHolder(type.DailyLogSubTypeGUID, type.DailyLogTypeName + " - " + type.dailyLogSubTypeName));
            }

            return holders;
        }

        /// <summary>
        /// This is the order of all the fields needed for a insert statement. 
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("DailyLogTypeGuid", DailyLogTypeGuid);
            // The name is capped at 50 characters through FLEN_DailyLogSubTypeName.
            values.AddFieldValue("DailyLogSubTypeName", DailyLogSubTypeName, FLEN_DailyLogSubTypeName);
            values.AddFieldValue("IsActive", IsActive);
		}
        #endregion

        #region Random Tools
        /// <summary>
        /// We do two, forward & back.         
        /// </summary>
        private static Guid GetRandomGuid(IDbConnectionFactory factory, string name, bool foward, Guid dailyLogTypeGuid)
        {
            // With foward true the condition becomes newID() < DailyLogSubTypeGuid; otherwise it
            // is newID() > DailyLogSubTypeGuid.
            string less = ">";
            if (foward == true)
            {
                less = "<";
            }

            //If we are to far up or down the list then we will not get a random retrun.  
            //So we will put the other dirction as a backup and search our way up.
            string query = @"SELECT DailyLogSubTypeGuid
            FROM DailyLogSubTypes
            WHERE newID() " + less + @" DailyLogSubTypeGuid            
            AND DailyLogSubTypes.DailyLogTypeGuid = @DailyLogTypeGuid
            ORDER BY newID()
            ";

            // The connection comes from the factory and goes back to it in finally, whether or not
            // a row is found.
            DbConnection conn = factory.CreateConnection();
            Dictionary<string, object> dict = new Dictionary<string, object>();
            // Only the type GUID is a parameter; the comparison direction is part of the SQL text.
            dict.Add("DailyLogTypeGuid", dailyLogTypeGuid);
            try
            {                
                using (DbDataReader reader = GalnoBex.Data.ConnectionUtils.ExecuteDataReader(conn, null, query, dict))
                {
                    // The first row of the shuffled result is the random pick; no row gives
                    // Guid.Empty.
                    if(reader.Read())
                    {
                        return GalnoBex.Data.ReaderUtils.ReadGuid(reader, "DailyLogSubTypeGuid");
                    }
                    else
                    {
                        return Guid.Empty;
                    }
                }
            }
            finally
            {
                factory.DisposeConnection(conn);
            }
        }


        /// <summary>
        /// Tries the forward comparison first and uses the other direction only when that finds no
        /// row. Guid.Empty comes back only when both miss, for example when the type has no sub
        /// types. The Guid argument is used as the DailyLogTypeGuid filter.
        /// </summary>
        internal static Guid GetRandomGuid(IDbConnectionFactory factory, Guid dailyLogGuid)
        {
            string name = GalnoBex.RandomHelper.RandomExtension.GetRandomText(""); 

            Guid guid = GetRandomGuid(factory, name, true, dailyLogGuid);
            if (guid == Guid.Empty)
            {
                guid = GetRandomGuid(factory, name, false, dailyLogGuid);
            }
                        
            return guid;
        }


        #endregion
    }
}
