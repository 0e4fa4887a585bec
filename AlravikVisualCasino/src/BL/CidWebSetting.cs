/*
 * Holds the settings for polling and applying CID web updates: whether polling runs and how often,
 * which machine polls, whether it runs as a service, the download preference and the update URL.
 * It stores them in the CidWebSettings table through the DbObject base. Clear sets the defaults,
 * AddFieldValues supplies the column values for saving, and SetPropertiesWithReader fills the
 * fields from a row, with the enum stored as its name and parsed back.
 */
using System;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Settings for polling and applying CID web updates.
    /// </summary>
    public class CidWebSetting : DbObject
    {
        /// <summary>
        /// The identity lives in the base class RecordID; this property only renames it.
        /// </summary>
        public Guid CidWebSettingGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        private bool pollingEnabled;

        public bool PollingEnabled
        {
            get { return pollingEnabled; }
            set { pollingEnabled = value; }
        }

        /// <summary>
        /// Defaults to 60 in Clear; the code does not state the unit.
        /// </summary>
        private int pollingInterval;

        public int PollingInterval
        {
            get { return pollingInterval; }
            set { pollingInterval = value; }
        }

        private string pollingMachine;

        public string PollingMachine
        {
            get { return pollingMachine; }
            set { pollingMachine = value; }
        }

        private bool isService;

        public bool IsService
        {
            get { return isService; }
            set { isService = value; }
        }

        private CidDownloadPreference downloadPreference;

        public CidDownloadPreference DownloadPreferece
        {
            get { return downloadPreference; }
            set { downloadPreference = value; }
        }

        private String cidUpdateUrl;

        public String CidUpdateUrl
        {
            get { return cidUpdateUrl; }
            set { cidUpdateUrl = value; }
        }

        public CidWebSetting()
        {
            Clear();
            // A new object is marked modified and not yet stored, and the base class fields get
            // the table and key column names used for this table.
            IsModified = true;
            InDatabase = false;
            tableName = "CidWebSettings";
            recordIDFieldName = "CidWebSettingGuid";
        }

        public override void Clear()
        {
            // The base class is reset first, then this class's defaults are applied over it.
            base.Clear();
            pollingEnabled = true;
            pollingInterval = 60;
            pollingMachine = "";
            isService = false;
            downloadPreference = CidDownloadPreference.DownloadAndUpdate;
            cidUpdateUrl = "";
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("PollingEnabled", pollingEnabled);

            values.AddFieldValue("PollingInterval", pollingInterval);

            values.AddFieldValue("PollingMachine", pollingMachine);

            values.AddFieldValue("IsService", isService);


            // Written as the enum member's name, which is the form SetPropertiesWithReader parses
            // back.
            values.AddFieldValue("DownloadPreference", downloadPreference.ToString());

            values.AddFieldValue("CidUpdateUrl", cidUpdateUrl);


        }

        public static string GetPropertiesSelectFrom()
        {
            return @"SELECT *
FROM CidWebSettings";
        }

        public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            pollingEnabled = SQLUtils.ReadLogicalInt(reader, "PollingEnabled");
            pollingInterval = SQLUtils.ReadInt(reader, "PollingInterval");
            pollingMachine = SQLUtils.ReadString(reader, "PollingMachine");
            isService = SQLUtils.ReadLogicalInt(reader, "IsService");
            // Enum.Parse is case-sensitive and throws if the stored text is null, empty or not a
            // CidDownloadPreference value, so one bad row stops the load.
            downloadPreference = (CidDownloadPreference)Enum.Parse(typeof(CidDownloadPreference), SQLUtils.ReadString(reader, "DownloadPreference"));
            cidUpdateUrl = SQLUtils.ReadString(reader, "CidUpdateUrl");
        }
    }
}
