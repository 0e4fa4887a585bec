/*
 * Keeps login statistics per property: one row per calendar month plus one all-time row where
 * Month and Year are both 0. Rows are read through SetProperties and SelectQuery, and written
 * through SetParameters with InsertQuery or UpdateQuery, which IsNew chooses between. The live
 * counting path is the static IncStats. It creates any missing rows and adds one login event to
 * both the month row and the all-time row in a single SQL batch. That batch runs inside a
 * transaction holding a table lock, so concurrent logins cannot create duplicate rows.
 */
using GalnoBex.Data;
using GalnoBex.Net;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Alravik.VisualCasino.BL.LoginTracking
{
    /// <summary>
    /// Maps one LoginStats row, with PropertyName joined in from Properties, and plugs into the
    /// GalnoBex loader and saver interfaces.
    /// </summary>
    public class LoginStats : ILoaderGuid, ILoader, ISelectQuery, ISaver
    {
        #region Mappings
        public Guid LoginStatGuid { get; set; }
        public DateTime FirstAccess { get; set; }
        public DateTime LastAccess { get; set; }
        public Guid PropertyGuid { get; set; }
        /// <summary>
        /// Month and Year come from UTC time in IncStats; the pair 0/0 marks the all-time totals
        /// row for the property.
        /// </summary>
        public int Month { get; set; }
        public int Year { get; set; }
        public long LoginAttempts { get; set; }
        public long LoginSuccesses { get; set; }
        public long LoginFails { get; set; }
        public long KickCounter { get; set; }
        public long ActiveDirectoryLogins { get; set; }
        public long MaxConcurrentUsers {  get; set; }
        public long TotalConcurrentUsers { get; set; }
        /// <summary>
        /// Integer division, so the result is truncated. For example, TotalConcurrentUsers 23 over
        /// LoginSuccesses 4 gives 5. It returns 0 when there are no successes, which avoids
        /// dividing by zero.
        /// </summary>
        public long AvgConcurrentUsers
        {
            get
            {
                if (LoginSuccesses > 0)
                    return TotalConcurrentUsers / LoginSuccesses;
                return 0;
            }
        }

        #endregion

        #region Ancillary

        /// <summary>
        /// Comes only from the Properties join in the select query; SetParameters never writes it.
        /// </summary>
        public string PropertyName { get; set; }

        #endregion

        //interface support

        #region ILoader Members

        public Guid RecordGuid { get => LoginStatGuid; set => LoginStatGuid = value; }
        public string RecordFieldName
        {
            get
            {
                return "LoginStatGuid";
            }
        }

        /// <summary>
        /// Column names must match the SQL from GetPropertiesSelectFrom, which returns every
        /// LoginStats column plus Properties.PropertyName.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            LoginStatGuid = ReaderUtils.ReadGuid(reader, "LoginStatGuid");
            FirstAccess = ReaderUtils.ReadDateTime(reader, "FirstAccess");
            LastAccess = ReaderUtils.ReadDateTime(reader, "LastAccess");
            PropertyGuid = ReaderUtils.ReadGuid(reader, "PropertyGuid");
            Month = ReaderUtils.ReadInt(reader, "Month");
            Year = ReaderUtils.ReadInt(reader, "Year");
            LoginAttempts = ReaderUtils.ReadInt64(reader, "LoginAttempts");
            LoginSuccesses = ReaderUtils.ReadInt64(reader, "LoginSuccesses");
            LoginFails = ReaderUtils.ReadInt64(reader, "LoginFails");
            KickCounter = ReaderUtils.ReadInt64(reader, "KickCounter");
            ActiveDirectoryLogins = ReaderUtils.ReadInt64(reader, "ActiveDirectoryLogins");
            MaxConcurrentUsers = ReaderUtils.ReadInt64(reader, "MaxConcurrentUsers");
            TotalConcurrentUsers = ReaderUtils.ReadInt64(reader, "TotalConcurrentUsers");
            PropertyName = ReaderUtils.ReadString(reader, "PropertyName");

            // A loaded row already exists, so a later save must take the UPDATE path.
            isNew = false;
        }

        #endregion

        #region ISelectQuery

        public static string GetPropertiesSelectFrom()
        {
                // FULL OUTER JOIN keeps properties that have no stats rows and stats rows whose
                // property is missing, so either side's columns can come back null.
                return @"SELECT LoginStats.*, Properties.PropertyName 
FROM LoginStats
FULL OUTER JOIN Properties 
ON Properties.PropertyGUID = LoginStats.PropertyGuid
";
        }

        public string SelectQuery
        {
            get
            {
                return GetPropertiesSelectFrom();
            }
        }



        #endregion

        #region ISaver

        /// <summary>
        /// Starts true so that a newly constructed object is inserted on its first save;
        /// SetProperties clears it.
        /// </summary>
        private bool isNew = true;
        ///<summary>
        ///Determines if this item should be inserted when saving.  
        ///</summary>
        public bool IsNew
        {
            get
            {
                return isNew;
            }
            set
            {
                isNew = value;
            }
        }

        public void SetParameters(DbCommand command)
        {
            if (isNew)
            {
                // A key is generated only for an unsaved object that has none yet, so the INSERT
                // always gets a non-empty LoginStatGuid and later saves keep the same key.
                if (LoginStatGuid.Equals(Guid.Empty))
                {
                    LoginStatGuid = Guid.NewGuid();
                }
            }

            // FirstAccess and LastAccess are not sent; the SQL sets them from the server's UTC
            // clock instead.
            ConnectionUtils.AddParameter(command, "LoginStatGuid", LoginStatGuid);
            ConnectionUtils.AddParameter(command, "PropertyGuid", PropertyGuid);
            ConnectionUtils.AddParameter(command, "Month", Month);
            ConnectionUtils.AddParameter(command, "Year", Year);
            ConnectionUtils.AddParameter(command, "LoginAttempts", LoginAttempts);
            ConnectionUtils.AddParameter(command, "LoginSuccesses", LoginSuccesses);
            ConnectionUtils.AddParameter(command, "LoginFails", LoginFails);
            ConnectionUtils.AddParameter(command, "KickCounter", KickCounter);
            ConnectionUtils.AddParameter(command, "ActiveDirectoryLogins", ActiveDirectoryLogins);
            ConnectionUtils.AddParameter(command, "MaxConcurrentUsers", MaxConcurrentUsers);
            ConnectionUtils.AddParameter(command, "TotalConcurrentUsers", TotalConcurrentUsers);
        }
        public string InsertQuery
        {
            get
            {
                // Both FirstAccess and LastAccess start at the server's UTC time; every other
                // value comes from SetParameters.
                return @"INSERT INTO [dbo].[LoginStats]
           ([LoginStatGuid]
           ,[FirstAccess]
           ,[LastAccess]
           ,[PropertyGuid]
           ,[Month]
           ,[Year]
           ,[LoginAttempts]
           ,[LoginSuccesses]
           ,[LoginFails]
           ,[KickCounter]
           ,[ActiveDirectoryLogins]
           ,[MaxConcurrentUsers]
           ,[TotalConcurrentUsers])
     VALUES
           (@LoginStatGuid
           ,GetUTCDate()
           ,GetUTCDate()
           ,@PropertyGuid
           ,@Month
           ,@Year
           ,@LoginAttempts
           ,@LoginSuccesses
           ,@LoginFails
           ,@KickCounter
           ,@ActiveDirectoryLogins
           ,@MaxConcurrentUsers
           ,@TotalConcurrentUsers
)";
            }
        }

        public string UpdateQuery
        {
            get
            {
                // FirstAccess is left alone, so it keeps the time of the insert, while LastAccess
                // moves to the current server time.
                return @"UPDATE [dbo].[LoginStats]
   SET [LastAccess] = GetUTCDate()
      ,[PropertyGuid] = @PropertyGuid
      ,[Month] = @Month
      ,[Year] = @Year
      ,[LoginAttempts] = @LoginAttempts
      ,[LoginSuccesses] = @LoginSuccesses
      ,[LoginFails] = @LoginFails
      ,[KickCounter] = @KickCounter
      ,[ActiveDirectoryLogins] = @ActiveDirectoryLogins
      ,[MaxConcurrentUsers] = @MaxConcurrentUsers
      ,[TotalConcurrentUsers] = @TotalConcurrentUsers
 WHERE [LoginStatGuid] = @LoginStatGuid
";
            }
        }

        #endregion

        /// <summary>
        /// Records one login attempt against the current UTC month row and the all-time row of
        /// propertyGuid. kickCount and concurrentUsers are added to the counters as given.
        /// </summary>
        public static void IncStats(DbConnection connection,
            Guid propertyGuid,
            bool isLoggedIn,
            bool isFailed,
            bool isActiveDirectory,
            long kickCount,
            long concurrentUsers
            )
        {
            // Each call counts exactly one attempt. A failure adds 1 to LoginFails, and the SQL
            // adds LoginCount minus FailCount to LoginSuccesses: 1 for a success, 0 for a failure.
            long loginCount = 1;
            long failCount = 1;
            if(!isFailed)
                failCount = 0;
            
            long isActiveDirectoryCount = 1;
            if(!isActiveDirectory)
                isActiveDirectoryCount = 0;

            // The current month's row is keyed by the UTC month and year, not local time.
            var month = DateTime.UtcNow.Month;
            var year = DateTime.UtcNow.Year;
            //Create the record if it doesn't exist
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("LoginCount", loginCount);
            parameters.Add("FailCount", failCount);
            parameters.Add("KickCount", kickCount);
            parameters.Add("ActiveDirectoryLogins", isActiveDirectoryCount);
            parameters.Add("ConcurrentUsers", concurrentUsers);
            parameters.Add("Month", month);
            parameters.Add("Year", year);
            parameters.Add("PropertyGuid", propertyGuid);

            // The whole batch runs only when the LoginTrackers table exists. The SELECT with WHERE
            // 1 = 2 returns no rows but takes a table lock held until COMMIT, so the two NOT
            // EXISTS inserts cannot race and duplicate a row. ISNULL treats the null counters of a
            // fresh row as 0. MAX over the UNION ignores a null MaxConcurrentUsers: with a stored
            // 7 and @ConcurrentUsers 5 the result stays 7, while a fresh row takes 5.
            var command = @"
IF OBJECT_ID('LoginTrackers') IS NOT NULL  
BEGIN
BEGIN TRANSACTION

  --Lock the LoginStats table
  SELECT LoginStatGuid
  FROM LoginStats
  WITH (TABLOCK, HOLDLOCK)
  WHERE 1 = 2
  --Lock the LoginStats table

--This is the overall stats
INSERT INTO LoginStats (LoginStatGuid, FirstAccess, LastAccess, PropertyGuid, Month, Year)
SELECT newID(), GetUTCDate(), GetUTCDate(), @PropertyGuid, 0, 0
WHERE NOT EXISTS (SELECT LoginStatGuid FROM LoginStats WHERE PropertyGuid = @PropertyGuid and Month = 0 and Year = 0)

INSERT INTO LoginStats (LoginStatGuid, FirstAccess, LastAccess, PropertyGuid, Month, Year)
SELECT newID(), GetUTCDate(), GetUTCDate(), @PropertyGuid, @Month, @Year
WHERE NOT EXISTS (SELECT LoginStatGuid FROM LoginStats WHERE PropertyGuid = @PropertyGuid and Month = @Month and Year = @Year)

UPDATE LoginStats SET 
LastAccess = GetUTCDate(),
LoginAttempts = ISNULL(LoginAttempts, 0) + @LoginCount,
LoginSuccesses = ISNULL(LoginSuccesses, 0) + (@LoginCount - @FailCount),
LoginFails = ISNULL(LoginFails, 0) + @FailCount,
KickCounter = ISNULL(KickCounter, 0) + @KickCount,
ActiveDirectoryLogins = ISNULL(ActiveDirectoryLogins, 0) + @ActiveDirectoryLogins,
MaxConcurrentUsers = (SELECT MAX(tempValue) FROM (SELECT MaxConcurrentUsers as tempValue UNION SELECT @ConcurrentUsers as tempValue) AS MaxTable), 
TotalConcurrentUsers = ISNULL(TotalConcurrentUsers, 0) + @ConcurrentUsers
WHERE PropertyGuid = @PropertyGuid
AND Month = @Month
AND Year = @Year

UPDATE LoginStats SET 
LastAccess = GetUTCDate(),
LoginAttempts = ISNULL(LoginAttempts, 0) + @LoginCount,
LoginSuccesses = ISNULL(LoginSuccesses, 0) + (@LoginCount - @FailCount),
LoginFails = ISNULL(LoginFails, 0) + @FailCount,
KickCounter = ISNULL(KickCounter, 0) + @KickCount,
ActiveDirectoryLogins = ISNULL(ActiveDirectoryLogins, 0) + @ActiveDirectoryLogins,
MaxConcurrentUsers = (SELECT MAX(tempValue) FROM (SELECT MaxConcurrentUsers as tempValue UNION SELECT @ConcurrentUsers as tempValue) AS MaxTable), 
TotalConcurrentUsers = ISNULL(TotalConcurrentUsers, 0) + @ConcurrentUsers
WHERE PropertyGuid = @PropertyGuid
AND Month = 0
AND Year = 0

  -- release lock
  COMMIT TRANSACTION
END
";

            // No transaction is passed in; the SQL text opens and commits its own.
            ConnectionUtils.ExecuteNonQuery(connection, null, command, parameters);
        }
    }
}
