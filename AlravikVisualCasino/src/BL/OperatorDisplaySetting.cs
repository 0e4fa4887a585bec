#region

using System;
using System.Data.Common;
using System.Linq;
using Renronia.Data;
using GalnoBex.Data;
using GalnoBex.Json;

#endregion

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// This is used by the administrative interface to customize the Daily Log, Incident Editor and Alert Logs
    /// so that they display Operator's Username, Employee Number, and full name in whatever combination the
    /// casino wants it to be displayed.  In addition, there is a 'demo mode' that hides Operator user info if there is
    /// no prospect of worrying the casino about privacy.
    /// </summary>
    public class OperatorDisplaySetting
    {
        public string ModuleName { get; set; }
        public bool DisplayEmployeeNumber { get; set; }
        public bool DisplayFullName { get; set; }
        public bool DisplayUserName { get; set; }

        /// <summary>
        /// The parts are joined in a fixed order. With all three flags set the result is "E1 - Full
        /// Name (user)", and with only the name and user flags set it is "Full Name (user)". An
        /// empty employee number counts as absent, so the next part starts the string. With no
        /// flags set the result is "".
        /// </summary>
        public string GetDisplay(string employeeNumber, string fullName, string userName)
        {
            string result = "";
            if (DisplayEmployeeNumber)
            {
                result = employeeNumber;
            }
            if (DisplayFullName)
            {
                if (string.IsNullOrEmpty(result)) result = fullName;
                else result = result + " - " + fullName;
            }
            if (DisplayUserName)
            {
                if (string.IsNullOrEmpty(result)) result = userName;
                else result = result + " (" + userName + ")";
            }
            return result;
        }

        /// <summary>
        /// This is true only when all three flags are off, which is also when GetDisplay returns an
        /// empty string.
        /// </summary>
        public bool HideOperator()
        {
            if (DisplayEmployeeNumber) return false;
            if (DisplayFullName) return false;
            if (DisplayUserName) return false;
            return true;
        }

        public void LoadDisplaySetting(DbConnection connection, DbTransaction trans, string moduleName)
        {
            ModuleName = moduleName;
            // These defaults remain when the stored value deserializes to null. The stored JSON
            // replaces them, ModuleName included.
            DisplayEmployeeNumber = false;
            DisplayFullName = true;
            DisplayUserName = true;

            string operatorDisplaySetting = "";
            string configKey = moduleName + "OperatorDisplay";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, configKey, ref operatorDisplaySetting);


            FromConfigString(operatorDisplaySetting);
        }

        public bool DemoModeEnabled { get; set; }

        public void SaveDisplaySetting(DbConnection connection, DbTransaction trans)
        {
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, ModuleName + "OperatorDisplay", ToConfigString());
        }

        string ToConfigString()
        {
            // The whole object is serialized, and the key is built from ModuleName, so ModuleName
            // must be set before saving.
            return Json.ToString(this);
        }

        void FromConfigString(string configString)
        {
            // If the stored value cannot be read, defaults are chosen by module name. The
            // ModuleName passed to LoadDisplaySetting is used, "DailyLog" is checked before
            // "Incident", and Contains is case-sensitive.
            try
            {
                var setting = Json.ToObject<OperatorDisplaySetting>(configString);
                if (setting != null)
                {
                    ModuleName = setting.ModuleName;
                    DisplayUserName = setting.DisplayUserName;
                    DisplayEmployeeNumber = setting.DisplayEmployeeNumber;
                    DisplayFullName = setting.DisplayFullName;
                }
            }
            catch
            {
                // this is a bit of a Kluge:
                // try to keep sanity between old and new values primarily for the Daily Log and Incident manager display settings
                // in the future, account for additional defaults as they arise.
                if (ModuleName.Contains("DailyLog"))
                {
                    // DailyLogOperatorDisplay
                    DisplayEmployeeNumber = false;
                    DisplayFullName = false;
                    DisplayUserName = true;
                }
                else
                {
                    if (ModuleName.Contains("Incident"))
                    {
                        // IncidentOperatorDisplay
                        DisplayEmployeeNumber = true;
                        DisplayFullName = false;
                        DisplayUserName = false;
                    }
                    else
                    {
                        DisplayEmployeeNumber = false;
                        DisplayFullName = true;
                        DisplayUserName = true;
                    }
                }
            }
        }
    }
}
