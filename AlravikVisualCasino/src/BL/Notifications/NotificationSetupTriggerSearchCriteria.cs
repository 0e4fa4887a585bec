/*
 * Builds the search for notification setup triggers. It reuses the trigger's SelectQuery and adds
 * a WHERE clause with named parameters for the chosen module and for the statuses of both trigger
 * and parent setup. Each result row becomes a NotificationSetupTrigger. Null filters are left out
 * of the clause, and of the options text where it covers them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;
using System.Data.SqlClient;
using GalnoBex.Security;
using Alravik.VisualCasino.BL.Modules;

namespace Alravik.VisualCasino.BL.Notifications;

//класс критерия поиска
public class NotificationSetupTriggerSearchCriteria : ISearchCriteria
{
    //поля для заполнения опций поиска
    public SavableStatus? ParentSavableStatus { get; set; }
    /// <summary>
    /// Null means no filter on that status. ParentSavableStatus filters the joined
    /// NotificationSetups row, and SavableStatus filters the trigger row.
    /// </summary>
    public SavableStatus? SavableStatus { get; set; }
    public Module? Module { get; set; }


    /// <summary>
    /// By default only Normal triggers of Normal setups in the Incident module are found. A caller
    /// must set a property to null to widen the search.
    /// </summary>
    public NotificationSetupTriggerSearchCriteria()
    {
        SavableStatus = GalnoBex.Data.SavableStatus.Normal;
        ParentSavableStatus = GalnoBex.Data.SavableStatus.Normal;
        Module = BL.Modules.Module.Incident;
    }

    string title = "Notification Setup Triggers";

    #region ISearchCriteria Members

    public String Title
    {
        get { return title; }
        set { title = value; }
    }

    public bool ForAutoRefresh { get; set; }

    public Guid SearchGuid { get; set; }

    public IDatabaseConnectionFactory Factory { get; set; }

    //формирует текст SQL запроса
    public String GetSQL()
    {
        // A blank trigger is built only to read its SelectQuery, whose join to NotificationSetups
        // lets the WHERE clause name that table's columns.
        NotificationSetupTrigger _obj = new NotificationSetupTrigger();
        return _obj.SelectQuery;
    }

    //формирует строку WHERE SQL запроса

    public String GetWhereClause(out Dictionary<String, object> parameters)
    {
        // The first condition added is prefixed with WHERE and each later one with a new line and
        // AND. With all three set this gives Module, then ParentSavableStatus, then SavableStatus.
        // Parameter keys omit '@' and hold enum names as strings, and with all three null the
        // result is an empty string.
        parameters = new Dictionary<string, object>();
        String whereClause = "";
        String opperator = "WHERE ";
        String and = "\r\nAND ";

        if (this.Module != null)
        {
            whereClause += opperator + "NotificationSetups.Module = @Module";
            opperator = and;

            parameters.Add("Module", this.Module.Value.ToString());
        }

        if (ParentSavableStatus != null)
        {
            whereClause += opperator + "NotificationSetups.SavableStatus = @ParentSavableStatus";
            opperator = and;

            parameters.Add("ParentSavableStatus", ParentSavableStatus.Value.ToString());
        }

        if (this.SavableStatus != null)
        {
            whereClause += opperator + "NotificationSetupTriggers.SavableStatus = @SavableStatus";
            opperator = and;

            parameters.Add("SavableStatus", SavableStatus.Value.ToString());
        }

        return whereClause;
    }

    //отображает вабранные настройки
    public String GetOptionsDisplay()
    {
        // ParentSavableStatus is not shown. With Module DailyLog and SavableStatus Normal the text
        // is "Module: Daily Log,  Normal", with an extra space before the status.
        String whereClause = "";
        String opperator = "";
        String and = ", ";

        if (this.Module != null)
        {
            whereClause += opperator + "Module: " + Modules.ModuleEnums.ToDisplay(Module.Value);
            opperator = and;
        }

        if (this.SavableStatus != null)
        {
            whereClause += opperator + " " + this.SavableStatus.ToString();
            opperator = and;
        }

        return whereClause;
    }

    public ILoader GetObjectFromReader(DbDataReader reader)
    {
        NotificationSetupTrigger obj = new NotificationSetupTrigger();
        obj.SetProperties(reader);
        return obj;
    }

    //метод определения двух одинаковых объектов - для программиста, для UI не нужен
    public bool IsEqual(object obj1, object obj2)
    {
        // Two nulls count as equal. Otherwise both must be NotificationSetupTrigger or the casts
        // throw, and only their record Guids are compared.
        if (obj1 == null && obj2 == null)
            return true;
        if (obj1 == null || obj2 == null)
            return false;

        NotificationSetupTrigger _obj1 = (NotificationSetupTrigger)obj1;
        NotificationSetupTrigger _obj2 = (NotificationSetupTrigger)obj2;

        return _obj1.NotificationSetupTriggerGuid.Equals(_obj2.NotificationSetupTriggerGuid);
    }
    #endregion
}
