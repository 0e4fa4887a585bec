/*
 * Keeps per-module search-date options and stores them as JSON in a system configuration value
 * whose key is the module name followed by "OperatorDisplay". Loading sets defaults, reads the
 * stored string and overlays whatever parses. Saving writes the current object under the key built
 * from ModuleName, so ModuleName must be set, by loading or directly, before saving.
 */
namespace Alravik.VisualCasino.BL
{
    using GalnoBex.Json;
    using System;
    using System.Data.Common;
    using Renronia.Data;

    public class SinAlertSearchCriteriaSettings
    {
        public string ModuleName { get; set; }
        public Boolean SearchLast90Days { get; set; }
        public Boolean SearchLast30Days { get; set; }

        /// <summary>
        /// For example, moduleName "Alerts" reads the key "AlertsOperatorDisplay". If the stored
        /// JSON holds a different ModuleName, that value replaces the argument and so changes the
        /// key that SaveDisplaySetting writes to.
        /// </summary>
        public void LoadDisplaySetting(DbConnection connection, DbTransaction trans, string moduleName)
        {
            // Set Defaults
            this.ModuleName = moduleName;

            this.SearchLast90Days = true;
            this.SearchLast30Days = false;

            // Get Settings from ConfigAlravik
            string modOperatorDsp = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, moduleName + "OperatorDisplay", ref modOperatorDsp);
            this.FromConfigString(modOperatorDsp);
        }

        public void SaveDisplaySetting(DbConnection connection, DbTransaction trans)
        {
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, this.ModuleName + "OperatorDisplay", this.ToConfigString());
        }

        private string ToConfigString()
        {
            return Json.ToString(this);
        }

        /// <summary>
        /// A successful parse overwrites all three properties, and a null result keeps the current
        /// values. Any exception resets only the two date flags to their defaults and leaves
        /// ModuleName as it was.
        /// </summary>
        private void FromConfigString(string configString)
        {
            try
            {
                SinAlertSearchCriteriaSettings oSearchCriteriaSettings = Json.ToObject<SinAlertSearchCriteriaSettings>(configString);
                if (oSearchCriteriaSettings != null)
                {
                    this.ModuleName = oSearchCriteriaSettings.ModuleName;
                    this.SearchLast90Days = oSearchCriteriaSettings.SearchLast90Days;
                    this.SearchLast30Days = oSearchCriteriaSettings.SearchLast30Days;
                }
            }
            catch
            {
                this.SearchLast90Days = true;
                this.SearchLast30Days = false;
            }
        }
    }
}
