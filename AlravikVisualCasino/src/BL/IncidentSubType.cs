/*
 * Maps rows of the IncidentSubTypes table, each tied to an incident type through IncidentTypeGUID,
 * onto DbObject-based objects. It also holds the queries that list, check and create those rows.
 * Loading runs through SetPropertiesWithReader and saving through AddFieldValues. The static
 * helpers share one SELECT/FROM text that joins IncidentTypes to bring in the type name. Callers
 * fill combo boxes from a stored procedure, ask the database whether a delete or a name would
 * clash, and can add a numbered default sub type inside a given transaction.
 */
using System;
using System.Collections.Generic;

using Renronia;
using Renronia.Data;
using System.Data.Common;
using System.Windows.Forms;
using GalnoBex.Controls;
using GalnoBex.Data;


namespace Alravik.VisualCasino.BL
{
    public class IncidentSubType : DbObject
    {
        /// <summary>
        /// Passed with IncidentSubTypeName to AddFieldValue as that column's length limit.
        /// </summary>
        public const int FLEN_IncidentSubTypeName = 50;

        private Guid incidentTypeGUID;
        private string incidentSubTypeName;
        private bool isActive;

        public IncidentSubType()
        {
            // Tells the DbObject base which table and key column this class maps to;
            // IncidentSubTypeGUID reads and writes that same RecordID.
            TableName = "IncidentSubTypes";
            RecordIDFieldName = "IncidentSubTypeGUID";
        }

        public Guid IncidentSubTypeGUID
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid IncidentTypeGUID
        {
            get { return incidentTypeGUID; }
            set { incidentTypeGUID = value; }
        }

        public string IncidentSubTypeName
        {
            get { return incidentSubTypeName; }
            set { incidentSubTypeName = value; }
        }

        /// <summary>
        /// Filled only from the joined IncidentTypes column when a reader carries it, and never
        /// written back by AddFieldValues.
        /// </summary>
        public string IncidentTypeName { get; set; }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            IncidentTypeGUID = SQLUtils.ReadGuid(reader, "IncidentTypeGUID");
            IncidentSubTypeName = SQLUtils.ReadString(reader, "IncidentSubTypeName");
            // Any exception while reading IncidentTypeName is swallowed and the property keeps its
            // previous value, so a result set that cannot supply the joined column still loads
            // every other field.
            try
            {
                IncidentTypeName = SQLUtils.ReadString(reader, "IncidentTypeName");
            }
            catch 
            { }

            IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
        }

        public override void Clear()
        {
            base.Clear();

            // A cleared record has an empty parent GUID and empty names, and starts active.
            IncidentTypeGUID = Guid.Empty;
            IncidentSubTypeName = "";
            IncidentTypeName = "";
            IsActive = true;
        }

        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            // Delegates to the static CanDelete with this record's RecordID, so the answer comes
            // from the CanDeleteIncidentSubType procedure.
            return CanDelete(connection, transaction, RecordID, out noDeleteReason);
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            // Only the parent GUID, the name and IsActive are added after the base fields;
            // IncidentTypeName belongs to IncidentTypes and is left out.
            base.AddFieldValues(values);

            values.AddFieldValue("IncidentTypeGUID", IncidentTypeGUID);
            values.AddFieldValue("IncidentSubTypeName", IncidentSubTypeName, FLEN_IncidentSubTypeName);
            values.AddFieldValue("IsActive", IsActive);
        }

        /// <summary>
        /// Joins the SELECT and FROM parts with a newline, and callers append their own WHERE. For
        /// example, maxResults 5 gives "SELECT TOP 5 IncidentSubTypes.*,
        /// IncidentTypes.IncidentTypeName" followed by the join.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults = null)
        {
            string s = GetPropertiesSelect(maxResults);
            s += "\n" + GetPropertiesFrom();
            return s;
        }

        public static string GetPropertiesSelect(int? maxResults)
        {
            string s;
            if (maxResults != null)
                s = "SELECT TOP " + maxResults.Value.ToString();
            else
                s = "SELECT";
            s += " IncidentSubTypes.*, IncidentTypes.IncidentTypeName\r\n";

            return s;
        }

        public static string GetPropertiesFrom()
        {
            // Because of the INNER JOIN, a sub type whose IncidentTypeGUID matches no
            // IncidentTypes row is left out of every query built on this text.
            return "FROM IncidentSubTypes\r\n" +
            "            INNER JOIN IncidentTypes\r\n" +
            "            ON IncidentSubTypes.IncidentTypeGUID = IncidentTypes.IncidentTypeGUID\r\n";

        }

        /// <summary>
        /// Runs FetchIncidentSubTypes with the type, the active filter and a GUID to force into the
        /// result. It builds one object per returned row, in the order the procedure gives them,
        /// and returns an empty list when no rows come back.
        /// </summary>
        public static List<IncidentSubType> FetchIncidentSubTypeList(DbConnection connection, DbTransaction tx,
            Guid incidentTypeGUID,
            bool activeOnly, Guid forceIncludeIncidentSubTypeGUID)
        {
            List<IncidentSubType> list = new List<IncidentSubType>();
            DbCommand cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "FetchIncidentSubTypes";
            SQLUtils.AddParameter(cmd, "@IncidentTypeGUID", incidentTypeGUID);
            SQLUtils.AddParameter(cmd, "@ActiveOnly", activeOnly);
            SQLUtils.AddParameter(cmd, "@ForceIncludeIncidentSubTypeGUID", forceIncludeIncidentSubTypeGUID);

            // The command is created above this block, and using(cmd) still disposes it once the
            // reader is finished.
            using (cmd)
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        IncidentSubType IncidentSubType = new IncidentSubType();
                        IncidentSubType.SetPropertiesWithReader(reader);
                        list.Add(IncidentSubType);
                    }
                }
            }
            return list;
        }

        public static void InitIncidentSubTypeComboBox(DbConnection connection, ComboBox cb, Guid incidentTypeGUID, bool ActiveOnly, Guid forceIncludeIncidentSubTypeGUID)
        {
            // Display and value members are set before DataSource, so the box shows names and its
            // SelectedValue is IncidentSubTypeGUID. The list is fetched with no transaction.
            cb.DisplayMember = "IncidentSubTypeName";
            cb.ValueMember = "IncidentSubTypeGUID";
            List<IncidentSubType>items = FetchIncidentSubTypeList(connection, null, incidentTypeGUID, ActiveOnly, forceIncludeIncidentSubTypeGUID);
            cb.DataSource = items;

            ComboBoxAutoComplete.InitAutoComplete(cb, false);
            ComboBoxAutoComplete.ValidateText(cb);
        }

        /// <summary>
        /// Determine if deleting this record will fail
        /// </summary>
        public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid IncidentSubTypeGuid, out string noDeleteReason)
        {
            // The GUID is placed into the EXECUTE text as a quoted string. One row carrying
            // CanDelete and NoDeleteReason is read, and an empty result throws instead of
            // returning an answer.
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, trans, "EXECUTE dbo.CanDeleteIncidentSubType @IncidentSubTypeGUID = " + Renronia.Toolkit.GuidToQuotedStr(IncidentSubTypeGuid)))
            {
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else
                    throw new Exception("No rows returned from CanDeleteIncidentSubType stored procedure");
            }

        }

        /// <summary>
        /// Returns true when another row under the same incident type already has the trimmed name.
        /// The row whose GUID is subTypeGuid is excluded, so a record being edited does not match
        /// itself. Names under other types never count.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, 
            Guid typeGuid,
            Guid subTypeGuid)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = GetPropertiesSelectFrom(null) + "\r\n" +
                    "WHERE IncidentSubTypes.IncidentSubTypeName = @IncidentSubTypeName\r\n" +
                    "AND IncidentSubTypes.IncidentTypeGUID = " + SQLUtils.ToQuotedString(typeGuid) + "\r\n" +
                    "AND IncidentSubTypes.IncidentSubTypeGuid <> " + SQLUtils.ToQuotedString(subTypeGuid);
                // The name is trimmed before being sent as a parameter, so " Cash " is compared as
                // "Cash".
                SQLUtils.AddParameter(cmd, "@IncidentSubTypeName", (object)name.Trim());
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }

        /// <summary>
        /// Creates, saves and returns an active sub type under typeGuid, named "New Incident Sub
        /// Type N", where N follows the highest existing default name. The lookup scans
        /// default-named rows of all incident types, not only typeGuid.
        /// </summary>
        public static IncidentSubType GenerateNew(DbConnection connection, DbTransaction trans, Guid typeGuid)
        {
            const string defaultName = "New Incident Sub Type";
            // defaultName has 21 characters, so SQL's 1-based SUBSTRING from 22 starts at the
            // space before the number. For example, "New Incident Sub Type 7" yields " 7", which
            // is trimmed to "7".
            int defaultNameNumberIndex = defaultName.Length + 1;
            // Stays 1 when no row starts with the default name, because the reader then returns
            // nothing.
            int defaultNameNumber = 1;
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                // Ordering by length first makes "... 10" outrank "... 9", which plain text
                // ordering would place lower; among names of equal length, text order matches
                // numeric order.
                cmd.CommandText = "SELECT Top 1 SUBSTRING(IncidentSubTypeName, " + defaultNameNumberIndex.ToString() + ", 10) AS TypeNumber\r\n" +
                    "FROM IncidentSubTypes\r\n" +
                    "WHERE IncidentSubTypeName LIKE " + SQLUtils.ToQuotedString(defaultName + "%") + "\r\n" +
                    "ORDER BY LEN(IncidentSubTypeName) DESC, \r\n" +
                    "SUBSTRING(IncidentSubTypeName, " + defaultNameNumberIndex.ToString() + ", 10) DESC";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string s = SQLUtils.ReadString(reader, "TypeNumber").Trim();
                        // When parsing succeeds, the number found is raised by one, so 7 becomes
                        // 8. When the text is not a number, such as the empty text left by a name
                        // that is exactly the prefix, the fallback below applies.
                        if (!int.TryParse(s, out defaultNameNumber))
                        {
                            //The value must still fit into 
                            //an Int32, so keep making the text a 1 but keep adding the number of zeros that
                            //we see in the last name, up to the digits an Int32 holds
                            string zeros = "1";
                            // int.MaxValue has 10 digits, so at most nine zeros are added and the
                            // result fits an Int32. For example, "abc" gives "1000", and empty
                            // text leaves "1".
                            for (int i = 0; i < s.Length && zeros.Length < int.MaxValue.ToString().Length; ++i)
                                zeros += "0";
                            defaultNameNumber = int.Parse(zeros);
                        }
                        else
                            ++defaultNameNumber;
                    }
                }
            }

            //Just make something up.
            IncidentSubType IncidentSubType = new IncidentSubType();
            IncidentSubType.IncidentSubTypeName = defaultName + " " + defaultNameNumber;
            IncidentSubType.IncidentTypeGUID = typeGuid;
            IncidentSubType.IsActive = true;
            // Saved on the caller's connection and transaction before being returned.
            IncidentSubType.Save(connection, trans, true);
            return IncidentSubType;
        }

        /// <summary>
        /// Lists only sub types whose own row and parent incident type are both active. Each
        /// becomes an ObjectHolder of its GUID and the text "TypeName - SubTypeName".
        /// </summary>
        public static List<ObjectHolder> GetActiveList(DbConnection connection, DbTransaction trans)
        {
            List<ObjectHolder> strList = new List<ObjectHolder>();
            string sql = GetPropertiesSelectFrom(null) + "\r\n" +
            "WHERE IncidentTypes.IsActive <> 0 AND IncidentSubTypes.IsActive <> 0";
            List<IncidentSubType> list = DbObject.GetList<IncidentSubType>(connection, trans, sql);
            foreach (IncidentSubType ist in list)
            {
                strList.Add(new ObjectHolder(ist.IncidentSubTypeGUID, ist.IncidentTypeName + " - " + ist.IncidentSubTypeName));
            }
            return strList;
        }


    }
}
