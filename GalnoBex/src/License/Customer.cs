/*
 * Maps customer records to the Customers table through the data framework, and stores monthly
 * usage statistics sent as XML. A Customer is filled from a reader row by SetProperties. Before a
 * save, BeforeSave assigns a CustomerId, then SetParameters binds the fields for InsertQuery or
 * UpdateQuery. CanDelete refuses removal while Licenses or FRLicenses rows still point at the
 * customer's guid. SaveStats builds one CustomerStats per Stat node, and InsertUpdate replaces the
 * matching row by deleting it and then inserting the new one.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;

namespace GalnoBex.License;

public class Customer : ILoaderGuid, IDeleterGuid, ISaverEvents
{
    /// <summary>
    /// Backing field for IsNew, false for every new instance; nothing else in this class reads or
    /// sets it.
    /// </summary>
    bool isNew = false;
    public string Code { get; set; }
    public Guid CustomerGuid { get; set; }
    public int CustomerId { get; set; }
    public string Description { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Derived only from IsActive and never bound in SetParameters, so it is display text and is
    /// not stored.
    /// </summary>
    public string IsActiveDisplay { get { return IsActive ? "Active" : "Inactive"; } }
    public string Name { get; set; }
    public string CorporateGroup { get; set; }

    public Customer()
    {
        // Starts every instance from the ClearFields defaults, so the string fields are empty
        // rather than null when the object is bound for a save.
        ClearFields();
    }

    ///<summary>
    ///Reset all properties
    ///</summary>
    public void ClearFields()
    {
        Code = "";
        CustomerGuid = Guid.Empty;
        CustomerId = 0;
        Description = "";
        // A customer built in code is active unless the caller turns this off.
        IsActive = true;
        Name = "";
        CorporateGroup = "";
    }

    /// <summary>
    /// This property is used in the generic data framework.
    /// Interface to set the record guid of this loader.
    /// </summary>
    public Guid RecordGuid
    {
        get { return CustomerGuid; }
        set { CustomerGuid = value; }
    }

    /// <summary>
    /// This property is used in the generic data framework.
    /// Interface to set the record guid of this loader.
    /// </summary>
    public string RecordFieldName
    {
        // Column name that goes with RecordGuid, so the framework can locate a row by
        // CustomerGuid.
        get { return "CustomerGuid"; }
    }

    /// <summary>
    /// This property is used in the generic data framework.
    /// Implementation for ILoader.SetProperies.
    /// </summary>
    public void SetProperties(DbDataReader reader)
    {
        CustomerGuid = ReaderUtils.ReadGuid(reader, "CustomerGuid");
        CustomerId = ReaderUtils.ReadInt(reader, "CustomerId");
        Code = ReaderUtils.ReadString(reader, "Code");
        Name = ReaderUtils.ReadString(reader, "Name");
        Description = ReaderUtils.ReadString(reader, "Description");
        // The column is read through ReadLogicalInt and kept as a bool, while SetParameters writes
        // the bool back directly.
        IsActive = ReaderUtils.ReadLogicalInt(reader, "IsActive");
        CorporateGroup = ReaderUtils.ReadString(reader, "CorporateGroup");
    }

    /// <summary>
    /// This property is used in the generic data framework.
    /// Implementation for ISelectQuery.SelectQuery
    /// </summary>
    public string SelectQuery
    {
        get
        {
            // Has no WHERE clause; GetCorporateList supplies a filter that names
            // Customers.CorporateGroup, which matches this FROM table.
            return @"SELECT * FROM Customers";
        }
    }



    /// <summary>
    /// This property is used in the generic data framework.
    /// Interface to have implementing class set command parameters from loaded values of this class.
    /// Implement to support ISaver.SetParameters 
    /// </summary>
    public bool IsNew
    {
        get { return isNew; }
        set { isNew = value; }
    }

    public void SetParameters(DbCommand command)
    {
        // A customer with no guid gets a new one while its parameters are bound, so the key exists
        // before the insert runs and stays on the object afterwards.
        if (CustomerGuid.Equals(Guid.Empty))
        {
            CustomerGuid = Guid.NewGuid();
        }
        ConnectionUtils.AddParameter(command, "CustomerGuid", CustomerGuid);
        ConnectionUtils.AddParameter(command, "CustomerId", CustomerId);
        ConnectionUtils.AddParameter(command, "Code", Code);
        ConnectionUtils.AddParameter(command, "Description", Description);
        ConnectionUtils.AddParameter(command, "IsActive", IsActive);
        ConnectionUtils.AddParameter(command, "Name", Name);
        ConnectionUtils.AddParameter(command, "CorporateGroup", CorporateGroup);
    }


    /// <summary>
    /// This property is used in the generic data framework.
    /// </summary>
    public string InsertQuery
    {
        get
        {
            // The column list covers the same seven fields that SetParameters binds, so every
            // parameter is used.
            return
@"
INSERT INTO [dbo].[Customers]
           ([CustomerGUID]
           ,[CustomerID]
           ,[Code]
           ,[Name]
           ,[Description]
           ,[IsActive]
           ,[CorporateGroup])
     VALUES
           (@CustomerGUID
           ,@CustomerID
           ,@Code
           ,@Name
           ,@Description
           ,@IsActive
           ,@CorporateGroup
)
";
        }
    }

    /// <summary>
    /// This property is used in the generic data framework.
    /// </summary>
    public string UpdateQuery
    {
        get
        {
            // Rows are matched by CustomerGUID, so an update can change every field except the
            // guid itself.
            return
@"
UPDATE [dbo].[Customers]
   SET [CustomerID] = @CustomerID
      ,[Code] = @Code
      ,[Name] = @Name
      ,[Description] = @Description
      ,[IsActive] = @IsActive
      ,[CorporateGroup] = @CorporateGroup
 WHERE [CustomerGUID] = @CustomerGUID
";
        }
    }

    public string GetDeleteQuery(string guidParamName)
    {
        return
            @"

DELETE [dbo].[Customers] WHERE CustomerGuid =  @" + guidParamName;
    }

    /// <summary>
    /// Checks Licenses first and FRLicenses second, and stops at the first table with a nonzero
    /// count. For example, 3 licence rows give "Can not delete:  There are 3 licenses attached to
    /// this customer" and false. Both counts at zero give true with an empty reason.
    /// </summary>
    public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
    {
        reason = "";
        string sql = @"SELECT COUNT(*) as Counter FROM Licenses WHERE CustomerGuid = @CustomerGuid";
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        // The same dictionary is passed to both queries, because both filter on @CustomerGuid.
        parameters.Add("CustomerGuid", this.CustomerGuid);
        using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, sql, parameters))
        {
            // COUNT(*) without GROUP BY always returns one row, so this loop body runs once.
            while (reader.Read())
            {
                int count = reader.ReadInt("Counter");
                if (count > 0)
                {
                    reason = "Can not delete:  There are " + count.ToString() + " licenses attached to this customer";
                    return false;
                }
            }
        }

        // Reached only when no Licenses rows refer to this customer.
        sql = @"SELECT COUNT(*) as Counter FROM FRLicenses WHERE CustomerGuid = @CustomerGuid";
        using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, sql, parameters))
        {
            while (reader.Read())
            {
                int count = reader.ReadInt("Counter");
                if (count > 0)
                {
                    reason = "Can not delete:  There are " + count.ToString() + " FR Licenses attached to this customer";
                    return false;
                }

            }
        }


        return true;
    }

    /// <summary>
    /// This function is called by the savable base class, just before saving.
    /// </summary>
    /// <param name="connection">Current open database connection</param>
    /// <param name="trans">The current database transaction, null if none is required. </param>
    public void BeforeSave(DbConnection connection, DbTransaction trans)
    {
        // Only a customer without a positive id gets one here, so an id that was set explicitly is
        // kept. The query runs on the caller's connection and transaction.
        if (CustomerId <= 0)
        {
            // HAVING removes the single row when MAX is null, which happens when the table is
            // empty, so Read fails and the else branch applies.
            string sql = @"SELECT MAX(CustomerID) + 1 AS NextCustomerID FROM Customers HAVING MAX(CustomerID) IS NOT NULL";
            var parameters = new Dictionary<string, object>();
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, sql, parameters))
            {
                if (reader.Read())
                {
                    // The next id is one past the current largest; for example, a largest
                    // CustomerID of 1042 gives 1043.
                    CustomerId = reader.ReadInt("NextCustomerID");
                }
                else
                {
                    // The first customer in an empty table starts at 1000.
                    CustomerId = 1000;
                }
            }
        }

    }

    /// <summary>
    /// This function is called by the savable base class, just after saving.
    /// </summary>
    /// <param name="connection">Current open database connection</param>
    /// <param name="trans">The current database transaction, null if none is required</param>
    public void AfterSave(DbConnection connection, DbTransaction trans)
    {
    }


    #region Exsiting Getters.

    /// <summary>
    /// Returns every customer whose CorporateGroup equals the argument. The filter is passed as a
    /// parameter rather than placed into the SQL text.
    /// </summary>
    public static List<Customer> GetCorporateList(DbConnection connection,
                                           DbTransaction trans, string corpoarteGroup)
    {
        var parameters = new Dictionary<string, object>();
        parameters.Add("CorporateGroup", corpoarteGroup);

        return connection.GetList<Customer>(trans, "WHERE Customers.CorporateGroup = @CorporateGroup", parameters);
    }



    #endregion


}




/// <summary>
/// Holds usage counters for one property in one period. InsertUpdate treats corporate group, month,
/// year and property name as the key of a row; CustomerGuid is stored but is not part of that key.
/// </summary>
public class CustomerStats : ILoader
{
    public Guid CustomerGuid { get; set; }
    public string CorporateGroup { get; set; }

    //Date of Month year where this record pertains to
    public DateTime FirstAccess { get; set; }
    //Last date data was entered into this record
    public DateTime LastAccess { get; set; }

    public string PropertyName { get; set; }
    public int Month { get; set; }
    public int Year { get; set; }

    public long LoginAttempts { get; set; }
    public long LoginSuccesses { get; set; }
    public long LoginFails { get; set; }

    public long KickCounter { get; set; }

    public long ActiveDirectoryLogins { get; set; }
    /// <summary>
    /// This is an int, while the other counters are long; SetProperties reads it with ReadInt to
    /// match.
    /// </summary>
    public int MaxConcurrentUsers { get; set; }
    public long TotalConcurrentUsers { get; set; }

    //database creation date
    public DateTime CreationDate { get; set; }
    public CustomerStats()
    {


    }

    /// <summary>
    /// Year and Month both 0 mean "All Time". Any other pair is formatted from the first day of
    /// that month. An invalid pair, such as month 13 or month 0 with a nonzero year, makes the
    /// DateTime constructor throw and returns "Unknown".
    /// </summary>
    public string DisplayPeriod()
    {
        if (Year == 0 && Month == 0)
        {
            return "All Time";
        }
        try
        {
            DateTime d = new DateTime(Year, Month, 1);
            return d.ToString("MMMM yyyy");
        }
        catch
        {
            return "Unknown";
        }
    }

    //saves the stats XML blob for a customer into the database
    public static void SaveStats(DbConnection connection, DbTransaction trans, Guid customerGuid, string corporateGroup, System.Xml.XmlDocument requestDoc)
    {
        // "//Stat" matches Stat elements at any depth. Each one is saved at once, inside the
        // caller's transaction. Numeric children that are absent fall back to the 0 passed as the
        // default.
        foreach (System.Xml.XmlNode node in requestDoc.SelectNodes(@"//Stat"))
        {
            CustomerStats stat = new CustomerStats();
            stat.CustomerGuid = customerGuid;
            stat.CorporateGroup = corporateGroup;
            stat.FirstAccess = GalnoBex.Xml.XmlHelper.NodeDate(node.SelectSingleNode("FirstAccess"));
            stat.LastAccess = GalnoBex.Xml.XmlHelper.NodeDate(node.SelectSingleNode("LastAccess"));
            stat.PropertyName = GalnoBex.Xml.XmlHelper.NodeValue(node.SelectSingleNode("PropertyName"));
            stat.Month = GalnoBex.Xml.XmlHelper.NodeInt(node.SelectSingleNode("Month"), 0);
            stat.Year = GalnoBex.Xml.XmlHelper.NodeInt(node.SelectSingleNode("Year"), 0);
            stat.LoginAttempts = GalnoBex.Xml.XmlHelper.NodeLong(node.SelectSingleNode("LoginAttempts"), 0);
            stat.LoginSuccesses = GalnoBex.Xml.XmlHelper.NodeLong(node.SelectSingleNode("LoginSuccesses"), 0);
            stat.LoginFails = GalnoBex.Xml.XmlHelper.NodeLong(node.SelectSingleNode("LoginFails"), 0);
            stat.KickCounter = GalnoBex.Xml.XmlHelper.NodeLong(node.SelectSingleNode("KickCounter"), 0);
            stat.ActiveDirectoryLogins = GalnoBex.Xml.XmlHelper.NodeLong(node.SelectSingleNode("ActiveDirectoryLogins"), 0);
            stat.MaxConcurrentUsers = GalnoBex.Xml.XmlHelper.NodeInt(node.SelectSingleNode("MaxConcurrentUsers"), 0);
            stat.TotalConcurrentUsers = GalnoBex.Xml.XmlHelper.NodeLong(node.SelectSingleNode("TotalConcurrentUsers"), 0);
            // The insert SQL writes GetUTCDate() and binds no CreationDate, so the stored value
            // comes from the database server, not from this assignment.
            stat.CreationDate = DateTime.UtcNow;
            stat.InsertUpdate(connection, trans);
        }

    }

    //replaces the stats record of this period and property in the database
    private void InsertUpdate(DbConnection connection, DbTransaction trans)
    {
        // Runs the delete and the insert as one batch, so sending the same group, period and
        // property again replaces the row instead of duplicating it. The delete does not filter on
        // CustomerGuid.
        string sql = @"
DELETE CustomerStats
WHERE CustomerStats.CorporateGroup = @CorporateGroup 
AND CustomerStats.Month = @Month
AND CustomerStats.Year = @Year
AND CustomerStats.PropertyName = @PropertyName

INSERT INTO CustomerStats
(CustomerGuid, CorporateGroup, FirstAccess, LastAccess, 
PropertyName, Month, Year, 
LoginAttempts, LoginSuccesses, LoginFails, 
KickCounter, ActiveDirectoryLogins, 
MaxConcurrentUsers, TotalConcurrentUsers, CreationDate)
VALUES (@CustomerGuid, @CorporateGroup, @FirstAccess, @LastAccess, 
@PropertyName, @Month, @Year, 
@LoginAttempts, @LoginSuccesses, @LoginFails, 
@KickCounter, @ActiveDirectoryLogins, 
@MaxConcurrentUsers, @TotalConcurrentUsers, GetUTCDate())
";

        // There is no CreationDate entry, because the SQL fills that column itself.
        var parameters = new Dictionary<string, object>();
        parameters.Add("CustomerGuid", CustomerGuid);
        parameters.Add("CorporateGroup", CorporateGroup);
        parameters.Add("FirstAccess", FirstAccess);
        parameters.Add("LastAccess", LastAccess);
        parameters.Add("PropertyName", PropertyName);
        parameters.Add("Month", Month);
        parameters.Add("Year", Year);
        parameters.Add("LoginAttempts", LoginAttempts);
        parameters.Add("LoginSuccesses", LoginSuccesses);
        parameters.Add("LoginFails", LoginFails);
        parameters.Add("KickCounter", KickCounter);
        parameters.Add("ActiveDirectoryLogins", ActiveDirectoryLogins);
        parameters.Add("MaxConcurrentUsers", MaxConcurrentUsers);
        parameters.Add("TotalConcurrentUsers", TotalConcurrentUsers);

        connection.ExecuteNonQuery(trans, sql, parameters);
    }

    #region Database Mapping Overrides

    /// <summary>
    /// Reads back the columns that InsertUpdate writes. The counters are read as Int64, except
    /// Month, Year and MaxConcurrentUsers.
    /// </summary>
    public void SetProperties(DbDataReader reader)
    {
        this.CustomerGuid = reader.ReadGuid("CustomerGuid");
        this.CorporateGroup = reader.ReadString("CorporateGroup");

        this.FirstAccess = reader.ReadDateTime("FirstAccess");
        this.LastAccess = reader.ReadDateTime("LastAccess");

        this.PropertyName = reader.ReadString("PropertyName");
        this.Month = reader.ReadInt("Month");
        this.Year = reader.ReadInt("Year");
        this.LoginAttempts = reader.ReadInt64("LoginAttempts");
        this.LoginSuccesses = reader.ReadInt64("LoginSuccesses");
        this.LoginFails = reader.ReadInt64("LoginFails");
        this.KickCounter = reader.ReadInt64("KickCounter");
        this.ActiveDirectoryLogins = reader.ReadInt64("ActiveDirectoryLogins");
        this.MaxConcurrentUsers = reader.ReadInt("MaxConcurrentUsers");
        this.TotalConcurrentUsers = reader.ReadInt64("TotalConcurrentUsers");

        this.CreationDate = reader.ReadDateTime("CreationDate");
    }

    public string SelectQuery
    {
        get
        {
            return @"SELECT * FROM CustomerStats";
        }
    }
    #endregion
}
