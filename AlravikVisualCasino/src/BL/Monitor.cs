#region

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Forms;
using Renronia.Data;
using GalnoBex.Data;

#endregion

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    ///     Represents a monitor in a Visual Casino system.
    ///     A monitor is a physical screen that is connected to a 
    ///     computer running a VisualCasino system.
    /// </summary>
    public class Monitor : DbObject, IValue
    {
        #region Constructor

        /// <summary>
        /// The inherited TableName and RecordIDFieldName are pointed at the Monitors table and its
        /// MonitorGUID key column.
        /// </summary>
        public Monitor()
        {
            TableName = "Monitors";
            RecordIDFieldName = "MonitorGUID";
        }

        #endregion

        #region Fields

        /// <summary>
        /// Maximum length of MonitorName, passed with the value when field values are built for
        /// insert or update.
        /// </summary>
        public const int FLEN_MonitorName = 50;

        /// <summary>
        /// Backing field for the MonitorName property
        /// </summary>
        private string monitorName;

        /// <summary>
        /// Backing field for the IsActive property
        /// </summary>
        private bool isActive;

        #endregion

        #region Properties

        /// <summary>
        /// Gets / Sets the record ID.
        /// Represents the unique Identifier for the monitor in the Monitors Database table.
        /// </summary>
        public Guid MonitorGUID
        {
            // MonitorGUID is only another name for the inherited RecordID, so setting either one
            // changes both.
            get { return RecordID; }
            set { RecordID = value; }
        }

        /// <summary>
        /// Gets / Sets the backing field.
        /// Represents the name of the monitor.
        /// </summary>
        public string MonitorName
        {
            get { return monitorName; }
            set { monitorName = value; }
        }


        /// <summary>
        /// Returns the name of this monitor as the string 
        ///     representation of this object.
        /// </summary>
        /// <returns>The MonitorName value</returns>

        public override string ToString()
        {
            return MonitorName;
        }

        /// <summary>
        /// Gets / Sets the backing field.
        /// Represents whether this monitor is Deleted or in active use
        /// </summary>
        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }


        #endregion

        #region Methods


        /// <summary>
        /// Populates the properties of this monitor with the attributes of the current row in the result set of a database reader
        /// </summary>
        /// <param name="reader"></param>

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            MonitorName = SQLUtils.ReadString(reader, "MonitorName");
            // IsActive is stored as an integer column and read back as a bool.
            IsActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
        }


        /// <summary>
        ///     Resets this monitor, all of its properties to empty/default values.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            MonitorName = "";
            // A cleared monitor has an empty name but counts as active.
            IsActive = true;
        }

        public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
        {
            // Checks the record this instance currently holds. If RecordID has not been set, the
            // check runs against whatever value it holds.
            return CanDelete(connection, transaction, RecordID, out noDeleteReason);
        }

        /// <summary>
        /// Updates the properties of this monitor with the latest values stored in the database for the current MonitorGUID
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="trans"></param>
        /// <returns>True == monitor found in db </returns>
        public bool Refresh(DbConnection connection, DbTransaction trans)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                // Only the first matching row is read. When no row matches, this returns false and
                // the properties keep their current values.
                cmd.CommandText = GetPropertiesSelectFrom(null) + "\r\nWHERE Monitors.MonitorGuid = @MonitorGuid";
                cmd.Transaction = trans;
                ConnectionUtils.AddParameter(cmd, "MonitorGuid", RecordID);

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        SetPropertiesWithReader(reader);
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Updates the properties of this monitor with the latest values stored in the database for the current Name
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="trans"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool Refresh(DbConnection connection, DbTransaction trans, string name)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                // The name must match exactly as given; it is not trimmed here, unlike in
                // IsDuplicate. If several monitors share the name, only the first row the server
                // returns is loaded.
                cmd.CommandText = GetPropertiesSelectFrom(null) + "\r\nWHERE Monitors.MonitorName = @MonitorName";
                cmd.Transaction = trans;
                ConnectionUtils.AddParameter(cmd, "MonitorName", name);

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        SetPropertiesWithReader(reader);
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the SELECT and FROM portions for a query suitable for retrieving information about 
        /// a monitor or multiple monitors.
        /// </summary>
        /// <param name="maxResults"></param>
        /// <returns></returns>
        public static string GetPropertiesSelectFrom(int? maxResults = null)
        {
            // With maxResults 5 this gives "SELECT TOP 5 Monitors.*\nFROM Monitors\n", and callers
            // append their own WHERE clause. Null leaves out the TOP clause.
            return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
        }


        /// <summary>
        /// Typical reader SELECT ... columns query portion
        /// </summary>
        /// <returns></returns>
        public static string GetPropertiesSelect(int? maxResults)
        {
            string result;
            if (maxResults.HasValue)
            {
                result = "SELECT TOP " + maxResults.Value.ToString();
            }
            else
            {
                result = "SELECT";
            }
            result += " Monitors.*\n";
            return result;
        }

        /// <summary>
        /// Typical reader SELECT ... FROM ... table(s) query portion
        /// </summary>
        /// <returns></returns>
        public static string GetPropertiesFrom()
        {
            return "FROM Monitors\n";
        }


        /// <summary>
        /// Retrieves a list of monitor objects from the database.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tx"></param>
        /// <param name="activeOnly"></param>
        /// <param name="forceIncludeMonitorGUID"></param>
        /// <returns>List of monitors</returns>
        public static List<Monitor> FetchMonitorList(DbConnection connection, DbTransaction tx, bool activeOnly, Guid forceIncludeMonitorGUID) 
        {
            List<Monitor> monitorList = new List<Monitor>(); // list that will be returned, of monitors instances, refreshed from the database

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // When activeOnly is false there is no WHERE or ORDER BY, so inactive monitors are
                // returned too.
                cmd.CommandText = @"SELECT * FROM Monitors ";

                if (activeOnly)
                {
                    // The OR keeps the forced monitor in the list even when it is inactive.
                    cmd.CommandText += @"
WHERE Monitors.MonitorGUID = @MonitorGUID OR Monitors.IsActive = 1
ORDER BY Monitors.MonitorName
";
                }

                ConnectionUtils.AddParameter(cmd, "MonitorGUID", forceIncludeMonitorGUID);

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Monitor monitor = new Monitor();
                        monitor.SetPropertiesWithReader(reader);
                        monitorList.Add(monitor);
                    }
                }
            }
            // The list is sorted in memory after the read, so the SQL ORDER BY does not decide the
            // final order.
            monitorList.Sort(new ValueComparer<Monitor>());

            return monitorList;
        }


        public static void InitMonitorComboBox(DbConnection connection, ComboBox cb, bool ActiveOnly, Guid forceIncludeMonitorGUID, bool includeBlank)
        {
            // These strings must match the MonitorName and MonitorGUID property names, or the
            // binding cannot find the values.
            cb.DisplayMember = "MonitorName";
            cb.ValueMember = "MonitorGUID";

            List<Monitor> monitorList = FetchMonitorList(connection, null, ActiveOnly, forceIncludeMonitorGUID);

            if (includeBlank)
            {
                var BlankMonitor = new Monitor();
                // The blank entry is inserted after FetchMonitorList has sorted, so it stays at
                // index 0.
                monitorList.Insert(0, BlankMonitor);
            }

            cb.DataSource = monitorList;
        }


        /// <summary>
        /// 	Determines whether the current monitor can be deleted from the database.
        /// 	Returns a 'no delete reason' string if false
        /// </summary>
        public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid monitorGuid, out string noDeleteReason)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                // A row comes back only when some DailyLogMonitors row references this monitor. No
                // row means the monitor can be deleted, and the reason text comes from the literal
                // in this query.
                cmd.CommandText = @"SELECT 
	                    0 as CanDelete
	                    ,'Monitor in use by Daily Logs' as NoDeleteReason
                    WHERE
                    EXISTS (
	                    SELECT * 
	                    FROM DailyLogMonitors
	                    WHERE DailyLogMonitors.MonitorGuid = @MonitorGuid
                    )";

                ConnectionUtils.AddParameter(cmd, "MonitorGuid", monitorGuid);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        noDeleteReason = GalnoBex.Data.ReaderUtils.ReadString(reader, "NoDeleteReason");
                        return false;
                    }
                }
            }

            // The out parameter must be set on every path. An empty string goes with a true
            // result.
            noDeleteReason = "";
            return true;
        }

        /// <summary>
        /// Determine if there is already a monitor with the prospective new name and if so
        /// returns true.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="trans"></param>
        /// <param name="name"></param>
        /// <param name="monitorGuid"></param>
        /// <returns></returns>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid monitorGuid)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {


                cmd.Transaction = trans;
                // The monitor's own row is excluded, so saving a monitor under its current name is
                // not reported as a duplicate. Whether the name comparison ignores case depends on
                // the database collation.
                cmd.CommandText = GetPropertiesSelectFrom(null) + @"
WHERE Monitors.MonitorName = @MonitorName
AND Monitors.MonitorGuid <> @MonitorGuid";
                // name must not be null, because Trim is called on it.
                ConnectionUtils.AddParameter(cmd, "MonitorName", name.Trim());
                ConnectionUtils.AddParameter(cmd, "MonitorGuid", monitorGuid);

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    bool duplicateFound = reader.Read();
                    return duplicateFound;
                }
            }
        }


        /// <summary>
        /// Generates a new Monitor with a default name and adds it to the database.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="trans"></param>
        public static Monitor GenerateNew(DbConnection connection, DbTransaction trans)
        {
            string defaultName = "New Monitor";

            // "New Monitor" is 11 characters, so SUBSTRING starts at position 12. For "New Monitor
            // 12" it returns " 12", and the Trim below turns that into "12".
            int defaultNameLength = defaultName.Length + 1; // +1 for space separator that is appended to 'defaultName'

            int newNum = 1;

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                // Sorting by length first makes "New Monitor 10" come before "New Monitor 9",
                // which a plain string sort would not do. At most 10 characters of the suffix are
                // read.
                cmd.CommandText = @"SELECT Top 1 SUBSTRING(MonitorName, " + defaultNameLength.ToString() + @", 10) AS TypeNumber
FROM Monitors
WHERE MonitorName LIKE " + SQLUtils.ToQuotedString(defaultName + "%") + @"
ORDER BY LEN(MonitorName) DESC, 
SUBSTRING(MonitorName, " + defaultNameLength.ToString() + ", 10) DESC";

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string lastCountString = SQLUtils.ReadString(reader, "TypeNumber").Trim();
                        // A suffix that is not a number gives 1 followed by one zero per
                        // character. For example "New Monitors" has the suffix "s", which gives
                        // 10, and a bare "New Monitor" has an empty suffix, which gives 1.
                        if (!int.TryParse(lastCountString, out newNum))
                        {
                            string zeroString = "1";
                            for (var i = 0; i < lastCountString.Length && i < 9; i++)
                            {
                                zeroString += "0";
                            }
                            newNum = int.Parse(zeroString);
                        }
                        else
                        {
                            // If the highest existing name is "New Monitor 9", the new monitor is
                            // "New Monitor 10".
                            newNum += 1;
                        }
                    }
                }
            }

            string fullNewMonitorName = defaultName + " " + newNum;
            var newMonitor = new Monitor {MonitorName = fullNewMonitorName, IsActive = true};
            // The save runs in the same transaction as the lookup above.
            newMonitor.Save(connection, trans, true);

            return newMonitor;
        }


        /// <summary>
        /// Adds the properties for this monitor to the specified list of field values. Can be used to insert / update any table that represents this object.
        /// </summary>
        /// <param name="values"></param>

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            // The length limit goes along with the name.
            values.AddFieldValue("MonitorName", MonitorName, FLEN_MonitorName);
            values.AddFieldValue("IsActive", IsActive);
        }

        /// <summary>
        /// IValue exposes the name, so setting Value renames the monitor.
        /// </summary>
        public string Value
        {
            get { return MonitorName; }
            set { MonitorName = value; }
        }

        #endregion
    }
}
