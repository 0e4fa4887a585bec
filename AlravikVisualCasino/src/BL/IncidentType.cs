/*
 * Holds an incident type's name and active flag, loaded and saved through the DbObject base class.
 * Static helpers list types, either through the FetchIncidentTypes stored procedure or through
 * inline SQL built from GetPropertiesSelect and GetPropertiesFrom. Other helpers fill a WinForms
 * ComboBox with the types, ask a stored procedure whether a type may be deleted, check names for
 * duplicates, and create a new type with the next numbered default name.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Controls;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    public class IncidentType : DbObject
    {
        /// <summary>
        /// This is passed with the name in AddFieldValues as the column's field length.
        /// </summary>
        public const int FLEN_IncidentTypeName = 50;

        private string incidentTypeName;
        private bool isActive;

        public IncidentType()
        {
            TableName = "IncidentTypes";
            RecordIDFieldName = "IncidentTypeGUID";
        }

        public Guid IncidentTypeGUID
        {
            get
            {
                return RecordID;
            }
            set
            {
                RecordID = value;
            }
        }
        public string IncidentTypeName
        {
            get
            {
                return incidentTypeName;
            }
            set
            {
                incidentTypeName = value;
            }
        }
        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            IncidentTypeName = SQLUtils.ReadString(reader, "IncidentTypeName");
            IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
        }
        public override void Clear()
        {
            base.Clear();
            IncidentTypeName = "";
            // New or cleared types start out active.
            IsActive = true;
        }
        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            // The instance check passes its own RecordID to the static overload.
            return CanDelete(connection, transaction, RecordID, out noDeleteReason);
        }

        /// <summary>
        /// With the default null the query has no TOP clause.
        /// </summary>
        public static string GetPropertiesSelectFrom(Nullable<int> maxResults = null)
        {
            return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
        }
        public static string GetPropertiesSelect(Nullable<int> maxResults)
        {
            string tmpSql;
            if (maxResults.HasValue)
                tmpSql = "SELECT TOP " + maxResults.Value.ToString();
            else
                tmpSql = "SELECT";

            tmpSql = tmpSql + " IncidentTypes.*\n";

            return tmpSql;
        }
        public static string GetPropertiesFrom()
        {
            return "FROM IncidentTypes\n";
        }

        /// <summary>
        /// The flags are passed straight to the stored procedure as parameters, and the procedure
        /// decides which rows come back. Its result columns must include the names
        /// SetPropertiesWithReader reads.
        /// </summary>
        public static List<IncidentType> FetchIncidentTypeList
            (DbConnection connection, DbTransaction tx, bool activeOnly, Guid forceIncludeIncidentTypeGUID)
        {
            List<IncidentType> list = new List<IncidentType>();
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "FetchIncidentTypes";
                SQLUtils.AddParameter(cmd, "@ActiveOnly", activeOnly);
                SQLUtils.AddParameter(cmd, "@ForceIncludeIncidentTypeGUID", forceIncludeIncidentTypeGUID);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        IncidentType type = new IncidentType();
                        type.SetPropertiesWithReader(reader);
                        list.Add(type);
                    }
                }
            }
            return list;
        }
        public static void InitIncidentTypeComboBox(DbConnection connection, System.Windows.Forms.ComboBox cb,
            bool ActiveOnly, Guid forceIncludeIncidentTypeGUID)
        {
            // This overload adds no "All" entry.
            InitIncidentTypeComboBox(connection, cb, ActiveOnly, forceIncludeIncidentTypeGUID, false);
        }
        public static void InitIncidentTypeComboBox(DbConnection connection, System.Windows.Forms.ComboBox cb, 
            bool ActiveOnly, Guid forceIncludeIncidentTypeGUID, bool showAllOption)
        {
            // The member names are set before the list is bound, so the combo box shows
            // IncidentTypeName and returns IncidentTypeGUID as its value.
            cb.DisplayMember = "IncidentTypeName";
            cb.ValueMember = "IncidentTypeGUID";

            List<IncidentType> list = IncidentType.FetchIncidentTypeList(connection, null, ActiveOnly, forceIncludeIncidentTypeGUID);

            // The "All" entry is an unsaved placeholder at index 0 whose value is Guid.Empty.
            // Choosing it therefore yields an empty GUID as the selected value.
            if (showAllOption)
            {
                IncidentType type = new IncidentType();
                type.IncidentTypeGUID = Guid.Empty;
                type.IncidentTypeName = "All";
                list.Insert(0, type);
            }
            cb.DataSource = list;
        }

        /// <summary>
        /// The procedure must return a row with NoDeleteReason and CanDelete columns. Only the
        /// first row is read, and an exception is thrown if there is none.
        /// </summary>
        public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid IncidentTypeGuid, out string noDeleteReason)
        {
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, trans,
                "EXECUTE dbo.CanDeleteIncidentType @IncidentTypeGUID = " + Renronia.Toolkit.GuidToQuotedStr(IncidentTypeGuid)))
            {
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else
                    throw new Exception("No rows returned from CanDeleteIncidentType stored procedure");
            }
        }
        /// <summary>
        /// This returns true when any type with a different GUID already has the trimmed name.
        /// Passing Guid.Empty for a type not yet saved compares the name against every stored type.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid typeGuid)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                
                cmd.CommandText = GetPropertiesSelectFrom(null) + @"
WHERE IncidentTypes.IncidentTypeName = " + SQLUtils.ToQuotedString(name.Trim()) + @"
AND IncidentTypes.IncidentTypeGuid <> " + SQLUtils.ToQuotedString(typeGuid);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }
        /// <summary>
        /// The query picks the longest name starting with the prefix, then the highest text after
        /// it, so "New Incident Type 10" outranks "…Type 9". SUBSTRING is 1-based, so starting
        /// column 18 begins at the space after the 17-character prefix.
        /// </summary>
        public static IncidentType GenerateNew(DbConnection connection, DbTransaction trans)
        {
            string prefix = "New Incident Type";
            int startingColumn = prefix.Length + 1;
            int maxGeneratedNumber = 1;
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;

                cmd.CommandText = @"SELECT Top 1 SUBSTRING(IncidentTypeName, " + startingColumn.ToString() + @", 10) AS TypeNumber
FROM IncidentTypes
WHERE IncidentTypeName LIKE " + SQLUtils.ToQuotedString(prefix + "%") + @"
ORDER BY LEN(IncidentTypeName) DESC, 
SUBSTRING(IncidentTypeName, " + startingColumn.ToString() + @", 10) DESC";

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    // With no matching row, maxGeneratedNumber stays 1, which gives "New Incident
                    // Type 1". A found suffix of "10" parses to 10 and is incremented, giving "New
                    // Incident Type 11".
                    if (reader.Read())
                    {
                        string generatedNumber = (SQLUtils.ReadString(reader, "TypeNumber")).Trim();
                        if (!int.TryParse(generatedNumber, out maxGeneratedNumber))
                        {
                            // A suffix that is not a number, such as "s" from "New Incident
                            // Types", becomes 1 followed by one zero per character, here 10. The
                            // cap of 9 zeros keeps the result at most 1000000000, which still fits
                            // in an int.
                            string high = "1";
                            for (int i = 0; i < generatedNumber.Length && i < 9; i++)
                                high += "0";
                            maxGeneratedNumber = int.Parse(high);
                        }
                        else
                            maxGeneratedNumber++;
                    }
                }
            }
            IncidentType item = new IncidentType();
            item.IncidentTypeName = prefix + " " + maxGeneratedNumber.ToString();
            item.IsActive = true;
            // The generated type is saved before it is returned, inside the caller's transaction.
            item.Save(connection, trans, true);
            return item;
        }

        /// <summary>
        /// Only the name and the active flag are written, along with whatever the base class adds.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("IncidentTypeName", IncidentTypeName, FLEN_IncidentTypeName);
            values.AddFieldValue("IsActive", this.IsActive);
        }
        public static IncidentType GetTypeByName(DbConnection connection, DbTransaction trans, string name)
        {
            Dictionary<string, object> queryParameters = new Dictionary<string, object>();
            queryParameters.Add("typeName", name);

            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans,
                GetPropertiesSelectFrom(null) + " WHERE IncidentTypeName = @typeName", queryParameters))
            {
                if (reader.Read())
                {
                    IncidentType type = new IncidentType();
                    type.SetPropertiesWithReader(reader);
                    return type;
                }
                else
                    return null;
            }
        }
        /// <summary>
        /// The query has no ORDER BY, so the list keeps whatever order the database returns. Each
        /// type is wrapped as an ObjectHolder of its GUID and name.
        /// </summary>
        public static List<ObjectHolder> GetActiveList(DbConnection connection, DbTransaction trans)
        {
            List<ObjectHolder> activeTypeList = new List<ObjectHolder>();
            List<IncidentType> IncidentTypeList = IncidentType.GetList<IncidentType>(connection, trans,
                GetPropertiesSelectFrom(null) + @"
WHERE IncidentTypes.IsActive <> 0");
            foreach (IncidentType type in IncidentTypeList)
            {
                activeTypeList.Add(new ObjectHolder(type.IncidentTypeGUID, type.IncidentTypeName));
            }


            return activeTypeList;
        }
    }
}
