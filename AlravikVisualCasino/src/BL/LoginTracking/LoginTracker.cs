/*
 * Tracks single login sessions in the LoginTrackers table and keeps LoginStats counters in step
 * through LoginStats.IncStats. BeginLogin and FailLogin insert a new session row and then add to
 * the statistics. A live session is a LoginTracker instance that RefreshLoginStatus reloads and,
 * while it is still LoggedIn, touches to keep it alive. KickLogin marks another session
 * PendingKick, and EndLogin turns that into Kicked, or into LoggedOut otherwise.
 * UpdateExpiredLogins moves LoggedIn and PendingKick sessions that have been idle for more than
 * five minutes to Expired. GetCurrentLogins runs it before listing the LoggedIn sessions.
 */
using GalnoBex.Data;
using GalnoBex.Net;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Net.Sockets;

namespace Alravik.VisualCasino.BL.LoginTracking
{
    public class LoginTracker : ILoaderGuid, ILoader, ISelectQuery, ISaver
    {
        /// <summary>
        /// A static field shared by the whole process; it starts null.
        /// </summary>
        public static LoginTracker CurrentLoginTracker = null;

        #region Mappings
        public Guid LoginTrackerGuid { get; set; }
        public Guid UserGuid { get; set; }
        public string Username { get; set; }
        public Guid KickedByUserGuid { get; set; }
        /// <summary>
        /// Stored in the database as the enum member name, not as a number.
        /// </summary>
        public LoginStatus LoginStatus { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime LastActivityDateTime { get; set; }
        public string LastActivity { get; set; }
        public string MachineName { get; set; }
        public string WindowsUsername { get; set; }
        public string IP { get; set; }

        #endregion

        #region Ancillary

        /// <summary>
        /// The fields in this region come from joins in SelectQuery; SetParameters never writes
        /// them.
        /// </summary>
        public string KickedByUsername { get; set; }
        public string PropertyName { get; set; }
        public Guid PropertyGuid { get; set; }
        #endregion

        //interface support

        #region ILoader Members

        public Guid RecordGuid { get => LoginTrackerGuid; set => LoginTrackerGuid = value; }
        public string RecordFieldName
        {
            get
            {
                return "LoginTrackerGuid";
            }
        }

        public void SetProperties(DbDataReader reader)
        {
            LoginTrackerGuid = ReaderUtils.ReadGuid(reader, "LoginTrackerGuid");
            UserGuid = ReaderUtils.ReadGuid(reader, "UserGuid");
            Username = ReaderUtils.ReadString(reader, "UserName");
            KickedByUserGuid = ReaderUtils.ReadGuid(reader, "KickedByUserGuid");
            // The status column holds the enum name written by SetParameters. Enum.Parse throws on
            // null or on a name that is not a LoginStatus member.
            LoginStatus = (LoginStatus)System.Enum.Parse(typeof(LoginStatus), ReaderUtils.ReadString(reader, "LoginStatus"));
            CreationDate = ReaderUtils.ReadDateTime(reader, "CreationDate");
            LastActivityDateTime = ReaderUtils.ReadDateTime(reader, "LastActivityDateTime");
            LastActivity = ReaderUtils.ReadString(reader, "LastActivity");
            MachineName = ReaderUtils.ReadString(reader, "MachineName");
            WindowsUsername = ReaderUtils.ReadString(reader, "WindowsUsername");
            IP = ReaderUtils.ReadString(reader, "IP");
            KickedByUsername = ReaderUtils.ReadString(reader, "KickedByUserName");
            PropertyGuid = ReaderUtils.ReadGuid(reader, "PropertyGuid");
            PropertyName = ReaderUtils.ReadString(reader, "PropertyName");

            isNew = false;
        }

        #endregion //ILoader Members


        #region ISelectQuery



        public string SelectQuery
        {
            get
            {
                // The nested join takes the property from the tracked user's PropertyGUID. The
                // second join of Users under the alias KickedByUsers supplies the kicker's name.
                // With LEFT joins, trackers whose user is missing still come back, with null
                // property fields.
                return @"SELECT LoginTrackers.*, KickedByUsers.Username as KickedByUserName
, Properties.PropertyGuid
, Properties.PropertyName
FROM LoginTrackers
LEFT JOIN Users 
    LEFT JOIN Properties
    ON Properties.PropertyGUID = Users.PropertyGUID
ON Users.UserGuid = LoginTrackers.UserGuid
LEFT JOIN Users as KickedByUsers
ON KickedByUsers.UserGuid = LoginTrackers.KickedByUserGuid
";
            }
        }

        #endregion

        #region ISaver

        /// <summary>
        /// Starts true so that the first save inserts; SetProperties and the static factories clear
        /// it after the row exists.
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
                // Gives an unsaved tracker a key before the INSERT. The same key is then used by
                // every later UPDATE and by RefreshLoginStatus's Load.
                if (LoginTrackerGuid.Equals(System.Guid.Empty))
                {
                    LoginTrackerGuid = System.Guid.NewGuid();
                }
            }

            // KickedByUserGuid, CreationDate and LastActivityDateTime are not sent. The kicker is
            // written only by KickLogin, and both dates come from GetUTCDate in the SQL.
            ConnectionUtils.AddParameter(command, "LoginTrackerGuid", LoginTrackerGuid);
            ConnectionUtils.AddParameter(command, "UserGuid", UserGuid);
            ConnectionUtils.AddParameter(command, "Username", Username);
            ConnectionUtils.AddParameter(command, "LoginStatus", LoginStatus.ToString());
            ConnectionUtils.AddParameter(command, "LastActivity", LastActivity);
            ConnectionUtils.AddParameter(command, "MachineName", MachineName);
            ConnectionUtils.AddParameter(command, "WindowsUsername", WindowsUsername);
            ConnectionUtils.AddParameter(command, "IP", IP);
        }
        public string InsertQuery
        {
            get
            {
                // When the LoginTrackers table does not exist, the statement does nothing and no
                // error is raised.
                return @"
IF OBJECT_ID('LoginTrackers') IS NOT NULL  
BEGIN
INSERT INTO [dbo].[LoginTrackers]
           ([LoginTrackerGuid]
           ,[UserGuid]
           ,[Username]           
           ,[LoginStatus]
           ,[CreationDate]
           ,[LastActivityDateTime]
           ,[LastActivity]
           ,[MachineName]
           ,[WindowsUsername]
           ,[IP])
     VALUES
           (@LoginTrackerGuid
           ,@UserGuid
           ,@Username           
           ,@LoginStatus
           ,GetUTCDate()
           ,GetUTCDate()
           ,@LastActivity
           ,@MachineName
           ,@WindowsUsername
           ,@IP
)
END
";
            }
        }

        public string UpdateQuery
        {
            get
            {
                // LastActivityDateTime always becomes the server's UTC time, whatever the
                // in-memory value is, and CreationDate never changes.
                return @"IF OBJECT_ID('LoginTrackers') IS NOT NULL  
BEGIN
UPDATE [dbo].[LoginTrackers]
   SET [UserGuid] = @UserGuid
      ,[Username] = @Username      
      ,[LoginStatus] = @LoginStatus
      ,[LastActivityDateTime] = GetUTCDate()
      ,[LastActivity] = @LastActivity
      ,[MachineName] = @MachineName
      ,[WindowsUsername] = @WindowsUsername
      ,[IP] = @IP
 WHERE [LoginTrackerGuid] = @LoginTrackerGuid
END
";
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Inserts a session row for an attempt, then counts it in LoginStats. isSuccess chooses
        /// LoggedIn or Failed and is also passed as the negated isFailed flag. It returns the
        /// tracker, already switched to update mode, so the caller can keep refreshing and later
        /// end it.
        /// </summary>
        public static LoginTracker BeginLogin(DbConnection connection, 
            Guid propertyGuid,
            Guid userGuid,
            string username,
            string version,
            bool isSuccess,
            bool isActiveDirectory,
            long kickCount,
            long concurrentUsers
            )
        {
            LoginTracker loginTracker = new LoginTracker();
            loginTracker.UserGuid = userGuid;
            loginTracker.Username = username;
            if (isSuccess)
            {
                loginTracker.LoginStatus = LoginStatus.LoggedIn;
            }
            else
            {
                loginTracker.LoginStatus = LoginStatus.Failed;
            }
            loginTracker.CreationDate = DateTime.UtcNow;
            loginTracker.LastActivityDateTime = DateTime.UtcNow;
            loginTracker.LastActivity = "Login";
            loginTracker.MachineName = System.Environment.MachineName;
            // Holds the operating-system identity in the form domain, backslash, user name.
            loginTracker.WindowsUsername = System.Environment.UserDomainName + @"\" + System.Environment.UserName;
            // Despite its name, IP holds the local IPv4 address followed by " - " and the client
            // version string.
            loginTracker.IP = IPHelper.GetLocalIPAddressV4() + " - " + version;
            loginTracker.IsNew = true;
            loginTracker.Save(connection, null);
            // Set after the insert so that any later Save on this object updates the same row.
            loginTracker.IsNew = false;
            LoginStats.IncStats(connection, propertyGuid, isSuccess, !isSuccess, isActiveDirectory, kickCount, concurrentUsers);
            return loginTracker;
        }

        /// <summary>
        /// Records a rejected login with the reason kept in LastActivity. It counts a failure with
        /// no kicks in LoginStats and returns nothing, because no session continues.
        /// </summary>
        public static void FailLogin(DbConnection connection, 
            Guid propertyGuid,
            Guid userGuid,
            string username,
            string version,
            bool isActiveDirectory,
            long concurrentUsers,
            string failReason)
        {
            LoginTracker loginTracker = new LoginTracker();
            loginTracker.UserGuid = userGuid;
            loginTracker.Username = username;            
            loginTracker.LoginStatus = LoginStatus.Failed;
            loginTracker.CreationDate = DateTime.UtcNow;
            loginTracker.LastActivityDateTime = DateTime.UtcNow;
            loginTracker.LastActivity = failReason;
            loginTracker.MachineName = System.Environment.MachineName;
            loginTracker.WindowsUsername = System.Environment.UserDomainName + @"\" + System.Environment.UserName;
            loginTracker.IP = IPHelper.GetLocalIPAddressV4() + " - " + version;            
            loginTracker.IsNew = true;
            loginTracker.Save(connection, null);
            loginTracker.IsNew = false;            

            LoginStats.IncStats(connection, propertyGuid, false, true, isActiveDirectory, 0, concurrentUsers);
        }

        public void EndLogin(DbConnection connection, DbTransaction trans)
        {
            LastActivity = "Logout";
            LastActivityDateTime = DateTime.UtcNow;
            // Decides from the in-memory status, which is current only as of the last Load (for
            // example in RefreshLoginStatus). A pending kick closes as Kicked; any other status
            // closes as LoggedOut.
            if (LoginStatus == LoginStatus.PendingKick)
            {
                LoginStatus = LoginStatus.Kicked;
            }
            else
            {
                LoginStatus = LoginStatus.LoggedOut;
            }
            this.Save(connection, trans);
        }

        /// <summary>
        /// Uses only its arguments, not this instance. It marks the target session PendingKick and
        /// records who kicked it. The kicked client sees this on its next RefreshLoginStatus, which
        /// stops saving once the status is no longer LoggedIn.
        /// </summary>
        public void KickLogin(DbConnection connection, DbTransaction trans, Guid kickedByUserGuid, Guid LoginTrackerGuidToKick)
        {
            string command = @"UPDATE LoginTrackers SET KickedByUserGuid = @KickedByUserGuid, LoginStatus = @LoginStatus
WHERE LoginTrackerGuid = @LoginTrackerGuid";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("KickedByUserGuid", kickedByUserGuid);
            parameters.Add("LoginStatus", LoginStatus.PendingKick.ToString());
            parameters.Add("LoginTrackerGuid", LoginTrackerGuidToKick);
            ConnectionUtils.ExecuteNonQuery(connection, trans, command, parameters);
        }

        public void RefreshLoginStatus(DbConnection connection, DbTransaction trans)
        {
            // With no connection it does nothing, so the in-memory status is left as it was.
            if (connection == null) return;
            // Reloads this row so that a kick or expiry made elsewhere shows up in LoginStatus for
            // the caller to check.
            this.Load(connection, trans, this.LoginTrackerGuid);
            // Only a session that is still LoggedIn is touched. Saving a PendingKick or Expired
            // session would overwrite that status with the reloaded value anyway, but it would
            // also refresh the activity time, which the expiry check in UpdateExpiredLogins relies
            // on.
            if (this.LoginStatus == LoginStatus.LoggedIn)
            {
                LastActivityDateTime = DateTime.UtcNow;
                this.Save(connection, trans);                
            }
        }

        public void RefreshLoginStatus(DbConnection connection, DbTransaction trans, string lastActivity)
        {
            // Same as the overload above, but it also records lastActivity; it has no null check
            // on connection.
            this.Load(connection, trans, this.LoginTrackerGuid);
            if (this.LoginStatus == LoginStatus.LoggedIn)
            {
                LastActivity = lastActivity;
                LastActivityDateTime = DateTime.UtcNow;
                this.Save(connection, trans);
            }
        }

        public void RefreshLoginStatus(Renronia.Data.IDbConnectionFactory factory, string lastActivity)
        {
            // The connection belongs to this method, and the finally block returns it to the
            // factory even if the refresh throws.
            var connection = factory.CreateConnection();
            try
            {
                RefreshLoginStatus(connection, null, lastActivity);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        public static List<LoginTracker> GetCurrentLogins(DbConnection connection, DbTransaction trans, Guid propertyGuid)
        {
            // Stale sessions are expired first so that the list below includes only sessions
            // active within the timeout.
            UpdateExpiredLogins(connection, trans);

            // Newest sessions come first.
            string whereClause = @"WHERE LoginTrackers.LoginStatus IN (@LoggedIn)
ORDER BY LoginTrackers.CreationDate DESC";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("LoggedIn", LoginStatus.LoggedIn.ToString());
            return GalnoBex.Data.LoadableExtensions.GetList<LoginTracker>(connection, trans, whereClause, parameters);
        }

        public static void UpdateExpiredLogins(DbConnection connection, DbTransaction trans)
        {
            // DATEDIFF in minutes counts minute boundaries crossed, so greater than 5 means at
            // least 6 boundaries. For example, 10:00:59 to 10:06:00 counts 6 and expires, so the
            // real idle time is somewhere between 5 and 7 minutes.
            string command = @"UPDATE LoginTrackers SET LoginStatus = @Expired
WHERE LoginStatus IN (@LoggedIn, @PendingKick)
AND DATEDIFF(minute, LoginTrackers.LastActivityDateTime, GetUTCDate()) > 5
";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("LoggedIn", LoginStatus.LoggedIn.ToString());
            parameters.Add("PendingKick", LoginStatus.PendingKick.ToString());
            parameters.Add("Expired", LoginStatus.Expired.ToString());

            ConnectionUtils.ExecuteNonQuery(connection, trans, command, parameters);
        }

        #endregion //methods

    }

}
