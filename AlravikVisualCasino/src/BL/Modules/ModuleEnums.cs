/*
 * Turns Module values into display labels. The instance ToDisplay sends Module objects to the
 * static switch, which spells out two multi-word names and falls back to the enum's own name for
 * every other value.
 */
using System.Data.SqlClient;
using GalnoBex.Controls;

namespace Alravik.VisualCasino.BL.Modules
{
    public class ModuleEnums : IToDisplay
    {
        #region IToDisplay Members

        public string ToDisplay(object obj)
        {
            if (obj is Module)
                return ToDisplay((Module)obj);
            return obj.ToString();
        }

        #endregion

        public static string ToDisplay(Module module)
        {
            switch (module)
            {
                case Module.DailyLog:
                    return "Daily Log";
                case Module.CustomForm:
                    return "Custom Form";
            }
            return module.ToString();
        }
    }
}
