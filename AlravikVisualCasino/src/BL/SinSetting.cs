/*
 * Maps rows of the SinSettings table to objects holding per-property settings for two services,
 * SIN and SSIN, plus a polling machine, a polling interval and a service-mode flag. Every read
 * goes through GetPropertiesSelectFrom, which left-joins Properties to add the property name, and
 * each row is loaded by SetPropertiesWithReader. Writes go through AddFieldValues, which the
 * DbObject base uses together with the TableName and RecordIDFieldName set in the constructor. An
 * empty property guid stands for the setting tied to no property, so the lookups switch to IS NULL
 * for it and PropertyName reports it as Default.
 */
using System;
using System.Collections.Generic;
using Renronia.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Alravik.VisualCasino.BL
{

    public class SinSetting : DbObject
    {
        private Guid propertyGuid;
        private string sinStationId;
        private string sinAccountName;
        private string sinPassword;
        private string sinServer;
        private string? sinPollingInterval;
        private string? sinPollingMachine;
        private bool runAsService;
        
        public static bool UseSSINForm = false;

        /// <summary>
        /// Exposes the base record key under this table's name; Refresh reads whichever row this
        /// value names.
        /// </summary>
        public Guid SinSettingGuid
        {
            get { return this.RecordID; }
            set { this.RecordID = value; }
        }
        public bool UseSSIN
        {
            get { return this.useSSIN; }
            set { this.useSSIN = value; }
        }
        public string SSINServer
        {
            get { return this.ssinServer; }
            set { this.ssinServer = value; }
        }
        public string SSINUserName
        {
            get { return this.ssinUserName; }
            set { this.ssinUserName = value; }
        }
        public string SSINPassword
        {
            get { return this.ssinPassword; }
            set { this.ssinPassword = value; }
        }
        public Guid PropertyGuid
        {
            get { return this.propertyGuid; }
            set { this.propertyGuid = value; }
        }

        public string SinStationId
        {
            get { return this.sinStationId; }
            set { this.sinStationId = value; }
        }

        public string SinAccountName
        {
            get { return this.sinAccountName; }
            set { this.sinAccountName = value; }
        }
        public string SinPassword
        {
            get { return this.sinPassword; }
            set { this.sinPassword = value; }
        }
        public string SinServer
        {
            get { return this.sinServer; }
            set { this.sinServer = value; }
        }
        public string SinPollingInterval
        {
            get { return this.sinPollingInterval; }
            set { this.sinPollingInterval = value; }
        }
        public string SinPollingMachine
        {
            get { return this.sinPollingMachine; }
            set { this.sinPollingMachine = value; }
        }        
        public bool RunAsService
        {
            get { return this.runAsService; }
            set { this.runAsService = value; }
        }
        /// <summary>
        /// The stored interval is a count of minutes kept as text: "5" gives 5 * 60 * 1000 =
        /// 300000. Any text int.Parse rejects, including null, empty or a number too large for an
        /// int, falls back to one minute, 60000.
        /// </summary>
        public int SinPollingIntervalAsMillisecond 
        {
            get
            {
                try
                {
                    return int.Parse(this.SinPollingInterval) * 60 * 1000;
                }
                catch 
                {
                    return 1 * 60 * 1000;
                }
            }
        }
        /// <summary>
        /// Defaults for a new object, which Clear restores; SetPropertiesWithReader turns SSIN off
        /// instead when its columns cannot be read.
        /// </summary>
        private bool useSSIN = true;
        private string ssinServer = "https://ssin-test.example";
        private string ssinUserName = "";
        private string ssinPassword = "";
        private string? propertyName;

        /// <summary>
        /// A setting with an empty property guid has no matching Properties row in the left join,
        /// so a fixed label replaces the missing name; for any other setting the joined name is
        /// returned as read, which may be null.
        /// </summary>
        public string PropertyName
        {
            get 
            {
                if (Guid.Empty.Equals(propertyGuid))
                {
                    return "Default";
                }
                return propertyName; 
            }
            set { propertyName = value; }
        }

        // DbObject properties
        public SinSetting()
        {
            // Tells the DbObject base which table and key column to use; the key is the value
            // behind SinSettingGuid.
            TableName = "SinSettings";
            RecordIDFieldName = "SinSettingGUID";
        }

        /// <summary>
        /// Reloads this object by its own key through the shared joined SELECT, so PropertyName is
        /// refreshed too; SinSettingGuid must already be set.
        /// </summary>
        public void Refresh(DbConnection connection, DbTransaction trans)
        {
            string where = "WHERE SinSettings.SinSettingGuid = " +
                 Renronia.Data.SQLUtils.ToQuotedString(this.SinSettingGuid);
            Fetch(connection, trans,
                SinSetting.GetPropertiesSelectFrom() + @"
" + where);
        }

        /// <summary>
        /// Base fields are read first. The four SSIN columns sit in their own try, so if any of
        /// them fails, for instance when the columns are absent, SSIN is switched off with empty
        /// server and credentials rather than the load failing; the remaining columns have no such
        /// guard.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            try
            {
                this.useSSIN = SQLUtils.ReadLogicalInt(reader, "UseSSIN");
                this.ssinServer = SQLUtils.ReadString(reader, "SSINServer");
                this.ssinUserName = SQLUtils.ReadString(reader, "SSINUsername");
                this.ssinPassword = SQLUtils.ReadString(reader, "SSINPassword");
            }
            catch (Exception)
            {
                this.useSSIN = false;
                this.ssinServer = "";
                this.ssinUserName = "";
                this.ssinPassword = "";
            }
            this.propertyGuid = SQLUtils.ReadGuid(reader, "PropertyGUID");
            this.sinStationId = SQLUtils.ReadString(reader, "SinStationID");
            this.sinAccountName = SQLUtils.ReadString(reader, "SinAccountName");
            this.sinPassword = SQLUtils.ReadString(reader, "SinPassword");
            this.sinServer = SQLUtils.ReadString(reader, "SinServer");
            this.sinPollingMachine = SQLUtils.ReadString(reader, "SinPollingMachine");
            this.sinPollingInterval = SQLUtils.ReadString(reader, "SinPollingInterval");
            this.runAsService = SQLUtils.ReadLogicalInt(reader, "RunAsService");
            // PropertyName comes from the joined Properties table, so it is read here but never
            // written back by AddFieldValues.
            this.propertyName = SQLUtils.ReadString(reader, "PropertyName");
            
        }


        /// <summary>
        /// Resets every field that AddFieldValues writes: SSIN back to its enabled default, strings
        /// to empty and RunAsService off.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            useSSIN = true;
            ssinServer = "https://ssin-test.example";
            ssinUserName = "";
            ssinPassword = "";
            propertyGuid = Guid.Empty;
            sinStationId = "";
            sinAccountName = "";
            sinPassword = "";
            sinServer = "";
            sinPollingInterval = "";
            sinPollingMachine = "";
            runAsService = false;
        }

        /// <summary>
        /// Shared SELECT for every reader in this class; it ends in a newline so callers can append
        /// a WHERE clause directly. The LEFT JOIN keeps settings with a null or unknown property
        /// guid, giving them a null PropertyName.
        /// </summary>
        public static String GetPropertiesSelectFrom()
        {
            return @"SELECT SinSettings.*, Properties.PropertyName
FROM SinSettings
LEFT JOIN Properties
ON Properties.PropertyGUID = SinSettings.PropertyGUID
";
        }

        /// <summary>
        /// Reports whether another SinSettings row already belongs to the same property. The row's
        /// own guid is excluded so an existing record does not match itself; an empty
        /// sinSettingGuid, as for an unsaved record, drops the exclusion so any row counts. Saving
        /// a second setting for a property that already has one returns true, while re-saving that
        /// one row returns false.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, Guid propertyGuid, Guid sinSettingGuid)
        {
            string duplicateClause = "AND SinSettingGUID <> " + Renronia.Data.SQLUtils.ToQuotedString(sinSettingGuid);
            if (Guid.Empty.Equals(sinSettingGuid))
            {
                duplicateClause = "";
            }
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                string where = "WHERE PropertyGUID = " + Renronia.Data.SQLUtils.ToQuotedString(propertyGuid);
                // An empty property guid is looked up as NULL, the same way GetSinSetting finds
                // the property-less setting.
                if (Guid.Empty.Equals(propertyGuid))
                {
                    where = "WHERE PropertyGUID IS NULL";
                }
                cmd.CommandText = @"SELECT * FROM SinSettings
" + where + @"
" + duplicateClause;
                using (DbDataReader rdr = cmd.ExecuteReader())
                {
                    return rdr.Read();
                }
            }
        }

        /// <summary>
        /// Loads the setting for one property into a new object, with the empty guid again
        /// selecting the row whose property is NULL; the object is returned whatever Fetch finds.
        /// </summary>
        public static SinSetting GetSinSetting(DbConnection connection, DbTransaction trans, Guid propertyGuid)
        {
            SinSetting sinSetting = new SinSetting();
            string where = "WHERE SinSettings.PropertyGUID = " + Renronia.Data.SQLUtils.ToQuotedString(propertyGuid);
            if (Guid.Empty.Equals(propertyGuid))
            {
                where = "WHERE SinSettings.PropertyGUID IS NULL";
            }
            sinSetting.Fetch(connection, trans, SinSetting.GetPropertiesSelectFrom() + @"
" + where);
            return sinSetting;
        }

        /// <summary>
        /// Returns the settings assigned to one polling machine, split by mode: isService true
        /// keeps rows with RunAsService = 1, false keeps the rest. Rows whose RunAsService is NULL
        /// match neither, because SQL comparisons with NULL are never true.
        /// </summary>
        public static List<SinSetting> GetList(DbConnection connection, DbTransaction trans, string? machineName, bool isService)
        {
            List<SinSetting> list = new List<SinSetting>();
            using (DbCommand cmd = connection.CreateCommand())
            {
                string where = "AND SinSettings.RunAsService = 1";
                if (!isService)
                {
                    where = "AND SinSettings.RunAsService <> 1";
                }
                cmd.Transaction = trans;
                cmd.CommandText = SinSetting.GetPropertiesSelectFrom() + @"
WHERE SinSettings.SinPollingMachine = " + Renronia.Data.SQLUtils.ToQuotedString(machineName) + @"
" + where;
                using (DbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        SinSetting sinSetting = new SinSetting();
                        // Each row gets its own object, loaded straight from the open reader
                        // rather than through Fetch.
                        sinSetting.SetPropertiesWithReader(rdr);
                        list.Add(sinSetting);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns every setting across all properties and machines, with no filter.
        /// </summary>
        public static List<SinSetting> GetList(DbConnection connection, DbTransaction trans)
        {
            List<SinSetting> list = new List<SinSetting>();
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = SinSetting.GetPropertiesSelectFrom();
                using (DbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        SinSetting sinSetting = new SinSetting();
                        sinSetting.SetPropertiesWithReader(rdr);
                        list.Add(sinSetting);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Runs the same unfiltered query as the two-argument GetList.
        /// </summary>
        public static List<SinSetting> GetAllList(DbConnection connection, DbTransaction trans)
        {
            List<SinSetting> list = new List<SinSetting>();
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = SinSetting.GetPropertiesSelectFrom();
                using (DbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        SinSetting sinSetting = new SinSetting();
                        sinSetting.SetPropertiesWithReader(rdr);
                        list.Add(sinSetting);
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Column list saved after the base fields; the string columns carry a third argument of
        /// 500, or 50 for the interval.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("UseSSIN", this.useSSIN);
            values.AddFieldValue("SSINServer", this.ssinServer);
            values.AddFieldValue("SSINUserName", this.ssinUserName);
            values.AddFieldValue("SSINPassword", this.ssinPassword);
            values.AddFieldValue("PropertyGuid", this.propertyGuid);
            values.AddFieldValue("SinStationID", this.sinStationId, 500);
            values.AddFieldValue("SinAccountName", this.sinAccountName, 500);
            values.AddFieldValue("SinPassword", this.sinPassword, 500);
            values.AddFieldValue("SinServer", this.sinServer, 500);
            values.AddFieldValue("SinPollingMachine", this.sinPollingMachine, 500);
            values.AddFieldValue("SinPollingInterval", this.sinPollingInterval, 50);
            values.AddFieldValue("RunAsService", this.runAsService);
        }
    }
}
