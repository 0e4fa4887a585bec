/*
 * Maps rows of the GeneralLocations table onto DbObject-based objects, with static helpers that
 * list, look up, check and create locations. These helpers build on a shared SELECT/FROM text or
 * on stored procedures. Reading goes through SetPropertiesWithReader and writing through
 * AddFieldValues. The Random Support region fills a location with random values and saves it
 * together with a few SpecificLocation children. It also picks a random active location GUID along
 * with one of its specific locations, opening and disposing its own connection through an
 * IDbConnectionFactory each time.
 */
using System;
using System.Collections.Generic;

using Renronia.Data;
using System.Data.Common;
using System.Windows.Forms;
using GalnoBex.Data;
using GalnoBex.Controls;
using GalnoBex.RandomHelper;

namespace Alravik.VisualCasino.BL
{
    public class GeneralLocation : DbObject, IRandom, IRandomSave
    {
        /// <summary>
        /// Passed with GeneralLocationName to AddFieldValue as that column's length limit.
        /// </summary>
        public const int FLEN_GeneralLocationName = 50;

        private string generalLocationName;
        private bool isActive;

        public GeneralLocation()
        {
            // Tells the DbObject base which table and key column this class maps to;
            // GeneralLocationGUID reads and writes that same RecordID.
            TableName = "GeneralLocations";
            RecordIDFieldName = "GeneralLocationGUID";
        }

        public Guid GeneralLocationGUID
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public string GeneralLocationName
        {
            get { return generalLocationName; }
            set { generalLocationName = value; }
        }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            GeneralLocationName = SQLUtils.ReadString(reader, "GeneralLocationName");
            IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
        }

        public override void Clear()
        {
            base.Clear();

            // A cleared record has an empty name and starts active.
            GeneralLocationName = "";
            IsActive = true;
        }

        public override bool CanDelete(DbConnection connection, DbTransaction trans, out string noDeleteReason) 
        {
            return CanDelete(connection, trans, RecordID, out noDeleteReason);
        }

        public override string ToString()
        {
            // Returns "" rather than null when the name is unset.
            if (string.IsNullOrEmpty(generalLocationName))
                return "";

            return generalLocationName;
        }

        public static GeneralLocation GetLocationByName(DbConnection connection, DbTransaction trans, string name)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("locationName", name);
            // Filters the shared SELECT on the name, which is passed as a parameter under the key
            // "locationName". The first matching row becomes a new object, or null is returned
            // when nothing matches.
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, GetPropertiesSelectFrom(null) + " WHERE GeneralLocationName = @locationName", param))
            {
                if (reader.Read())
                {
                    GeneralLocation result = new GeneralLocation();
                    result.SetPropertiesWithReader(reader);
                    return result;
                }
                return null;
            }
        }

        /// <summary>
        /// Joins the SELECT and FROM parts with a newline; for example, maxResults 3 gives "SELECT
        /// TOP 3 GeneralLocations.*" then "FROM GeneralLocations".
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
            s += " GeneralLocations.*\n";

            return s;
        }

        public static string GetPropertiesFrom()
        {
            return "FROM GeneralLocations\n";
        }

        /// <summary>
        /// Runs FetchGeneralLocations with the active filter and a GUID to force into the result.
        /// It builds one object per returned row, and returns an empty list when no rows come back.
        /// </summary>
        public static List<GeneralLocation> FetchGeneralLocationList(DbConnection connection, DbTransaction tx,
            bool activeOnly, Guid forceIncludeGeneralLocationGUID)
        {
            List<GeneralLocation> list = new List<GeneralLocation>();
            DbCommand cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            cmd.CommandText = "FetchGeneralLocations";
            SQLUtils.AddParameter(cmd, "@ActiveOnly", activeOnly);
            SQLUtils.AddParameter(cmd, "@ForceIncludeGeneralLocationGUID", forceIncludeGeneralLocationGUID);

            // The command is created above this block, and using(cmd) still disposes it after the
            // reader is done.
            using (cmd)
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        GeneralLocation GeneralLocation = new GeneralLocation();
                        GeneralLocation.SetPropertiesWithReader(reader);
                        list.Add(GeneralLocation);
                    }
                }
            }
            return list;
        }

        public static void InitGeneralLocationComboBox(DbConnection connection, ComboBox cb, bool ActiveOnly, 
            Guid forceIncludeGeneralLocationGUID, bool includeBlank)
        {
            // Display and value members are set before DataSource, so the box shows names and its
            // SelectedValue is GeneralLocationGUID. The list is fetched with no transaction.
            cb.DisplayMember = "GeneralLocationName";
            cb.ValueMember = "GeneralLocationGUID";
            List<GeneralLocation>items = FetchGeneralLocationList(connection, null, ActiveOnly, forceIncludeGeneralLocationGUID);
            // Sorting happens before the blank entry is inserted, so the blank stays at index 0
            // and is never moved by the comparer.
            items.Sort(new GalnoBex.Utils.NumericObjectComparer<GeneralLocation>());
            if (includeBlank)
            {
                GeneralLocation blank = new GeneralLocation();
                items.Insert(0, blank);
            }
            cb.DataSource = items;

            ComboBoxAutoComplete.InitAutoComplete(cb, false);
            ComboBoxAutoComplete.ValidateText(cb);
        }

        /// <summary>
        /// Determine if deleting this record will fail
        /// </summary>
        public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid GeneralLocationGuid, out string noDeleteReason)
        {
            // The GUID is placed into the EXECUTE text as a quoted string. One row carrying
            // CanDelete and NoDeleteReason is read, and an empty result throws.
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, trans, "EXECUTE dbo.CanDeleteGeneralLocation @GeneralLocationGUID = " + Renronia.Toolkit.GuidToQuotedStr(GeneralLocationGuid)))
            {
                if (reader.Read())
                {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else
                    throw new Exception("No rows returned from CanDeleteGeneralLocation stored procedure");
            }

        }

        /// <summary>
        /// Returns true when some other row already has the trimmed name; the row with
        /// generalLocationGuid is excluded. Unlike sub types, this check spans the whole table.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid generalLocationGuid)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = GetPropertiesSelectFrom(null) + "\r\n" +
                    "WHERE GeneralLocations.GeneralLocationName = @GeneralLocationName\r\n" +
                    "AND GeneralLocations.GeneralLocationGUID <> " + SQLUtils.ToQuotedString(generalLocationGuid);
                SQLUtils.AddParameter(cmd, "@GeneralLocationName", (object)name.Trim());
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }

        /// <summary>
        /// Creates, saves and returns an active location named "New General Location N", where N
        /// follows the highest existing default name. N is 1 when no such name exists.
        /// </summary>
        public static GeneralLocation GenerateNew(DbConnection connection, DbTransaction trans)
        {
            const string defaultName = "New General Location";
            // defaultName has 20 characters, so SUBSTRING from 21 starts at the space before the
            // number. For example, "New General Location 12" gives " 12", trimmed to "12", and the
            // new name becomes "New General Location 13".
            int defaultNameNumberIndex = defaultName.Length + 1;
            int defaultNameNumber = 1;
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                // Ordering by length first lets "... 10" outrank "... 9"; names of equal length
                // then sort by their number text.
                cmd.CommandText = "SELECT Top 1 SUBSTRING(GeneralLocationName, " + defaultNameNumberIndex.ToString() + ", 10) AS GeneralNumber\r\n" +
                    "FROM GeneralLocations\r\n" +
                    "WHERE GeneralLocationName LIKE " + SQLUtils.ToQuotedString(defaultName + "%") + "\r\n" +
                    "ORDER BY LEN(GeneralLocationName) DESC, \r\n" +
                    "SUBSTRING(GeneralLocationName, " + defaultNameNumberIndex.ToString() + ", 10) DESC";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string s = SQLUtils.ReadString(reader, "GeneralNumber").Trim();
                        if (!int.TryParse(s, out defaultNameNumber))
                        {
                            //The value must still fit into 
                            //an Int32, so keep making the text a 1 but keep adding the number of zeros that
                            //we see in the last name, at most nine so the value still fits
                            string zeros = "1";
                            // The i < 9 limit caps the zeros at nine, so the largest fallback is
                            // 1000000000, which fits an Int32. For example, "x5" gives 100, and
                            // empty text gives 1.
                            for (int i = 0; i < s.Length && i < 9; ++i)
                                zeros += "0";
                            defaultNameNumber = int.Parse(zeros);
                        }
                        else
                            ++defaultNameNumber;
                    }
                }
            }

            //Just make something up.
            GeneralLocation GeneralLocation = new GeneralLocation();
            // Assigns the backing field directly; the property setter would store the same value
            // with no extra work.
            GeneralLocation.generalLocationName = defaultName + " " + defaultNameNumber;
            GeneralLocation.IsActive = true;
            // Saved on the caller's connection and transaction before being returned.
            GeneralLocation.Save(connection, trans, true);
            return GeneralLocation;
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            // Only the name, with its length limit, and IsActive are added after the base fields.
            values.AddFieldValue("GeneralLocationName", GeneralLocationName, FLEN_GeneralLocationName);
            values.AddFieldValue("IsActive", IsActive);
        }

        #region Random Support
        public void SetRandomValues(object connectionFactory)
        {
            // Passes " GL" to GetRandomText. SaveRandom later replaces any " GL" in the name to
            // build the children's names.
            GeneralLocationName = RandomExtension.GetRandomText(" GL");
            // The location is active unless the draw from GetRandomInt(1, 100) is 5 or less.
            IsActive = RandomExtension.GetRandomInt(1, 100) > 5;
            SetModifiedFlag();
        }

        public void SaveRandom(object connectionFactory)
        {
            // The argument must be an IDbConnectionFactory, or the cast throws. The connection
            // goes back through DisposeConnection in finally, even if a save fails.
            IDbConnectionFactory factory = (IDbConnectionFactory)connectionFactory;
            DbConnection conn = factory.CreateConnection();
            try
            {
                // A name already held by another row skips both the save and the children.
                if (!IsDuplicate(conn, null, GeneralLocationName, GeneralLocationGUID))
                {
                    Save(conn);

                    // GetRandomInt(2, 5) sets the child count. Each child's name replaces " GL" in
                    // the parent's name with " SPL" and its index, such as "... SPL0" or "...
                    // SPL1". Each child is linked through GeneralLocationGUID, read after the
                    // parent's Save.
                    int count = RandomExtension.GetRandomInt(2, 5);
                    for (int j = 0; j < count; ++j)
                    {
                        SpecificLocation SpecificLocation = new SpecificLocation();
                        SpecificLocation.SpecificLocationName = GeneralLocationName.Replace(" GL", " SPL" + j.ToString());
                        SpecificLocation.IsActive = true;
                        SpecificLocation.GeneralLocationGUID = GeneralLocationGUID;

                        SpecificLocation.SetModifiedFlag();
                        SpecificLocation.Save(conn);
                    }
                }

            }
            finally
            {
                factory.DisposeConnection(conn);
            }
        }

        static private Guid GetRandomGuid(IDbConnectionFactory factory, string name, bool foward)
        {
            // Forward mode keeps rows where a fresh newID() is less than the GUID, and the other
            // mode keeps rows where it is greater. Rows are then ordered by newID(), and only
            // active locations qualify.
            string compare = ">";
            if (foward)
                compare = "<";
            string sql = "SELECT GeneralLocationGuid\r\n" +
            "            FROM GeneralLocations\r\n" +
            "            WHERE newID() " + compare + " GeneralLocationGuid            \r\n" +
            "            AND GeneralLocations.IsActive <> 0\r\n" +
            "ORDER BY newID()";
            // A separate connection is opened and always returned to the factory in finally.
            DbConnection conn = factory.CreateConnection();
            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, null, sql, parameters))
                {
                    // Only the first row is used; Guid.Empty comes back when no row passes the
                    // filter.
                    if (reader.Read())
                        return ReaderUtils.ReadGuid(reader, "GeneralLocationGuid");
                    else
                        return Guid.Empty;
                }
            }
            finally
            {
                factory.DisposeConnection(conn);
            }
        }

        /// <summary>
        /// Returns a random general location
        /// </summary>
        static internal Guid GetRandomGuid(IDbConnectionFactory factory, out Guid specificLocationGuid)
        {
            // Tries the forward comparison first and the reverse one only when it finds nothing.
            // It then asks SpecificLocation for a random specific location of the chosen GUID,
            // which is Guid.Empty if both attempts fail.
            string name = RandomExtension.GetRandomText("");
            Guid ret = GetRandomGuid(factory, name, true);
            if (ret == Guid.Empty)
                ret = GetRandomGuid(factory, name, false);
            specificLocationGuid = SpecificLocation.GetRandomGuid(factory, ret);
            return ret;
        }

        #endregion
    }
}
