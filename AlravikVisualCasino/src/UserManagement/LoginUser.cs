/*
 * Signs a user in, either by comparing hashes of a typed password with the stored passphrase or by
 * checking a domain account, then records the session against a property's licensed seats and
 * caches the user's permission codes. Each login method first clears the login state, sets
 * Username and calls the inherited FetchByUsername. It then checks the account type, whether the
 * account is active and the credentials, optionally calls the static RecordLogin, loads the sorted
 * rights list and finally sets isLoggedIn and loginDate. HasPermission reads that cached list and
 * reloads it once it is older than rightsTimeout minutes. Overloads that take a connection use it
 * and never dispose it; the others create and dispose their own through connectionFactory.
 * RecordLogin and RecordLogout share the static LoginTracker.CurrentLoginTracker, so a logout ends
 * the session begun most recently.
 */
using System.DirectoryServices;
using Renronia.Cryptography;
using Renronia.Data;
using GalnoBex.Data;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.BL.Licensing;
using Alravik.VisualCasino.BL.LoginTracking;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;

namespace UserManagement;

public class LoginUser : User
{
    /// <summary>
    /// Called by RecordLogin when the user has no assigned property, always with isFirstCallback
    /// true there. Returning false fails the login with NoProperySelected; otherwise the out value
    /// becomes the property used for the seat checks.
    /// </summary>
    public delegate bool NeedsProperty(Guid userGuid, out Guid PropertyGuid, bool isFirstCallback);

    /// <summary>
    /// Called by RecordLogin when the property's current logins already fill its seats. kickCount
    /// is how many sessions must go; returning false fails the login with TooManyUsers, and
    /// actualKickCount is passed on to LoginTracker.BeginLogin.
    /// </summary>
    public delegate bool NeedsToKick(Guid userGuid, Guid propertyGuid, List<LoginTracker> currentLogins,
        int kickCount, out int actualKickCount);

    /// <summary>
    /// Random per process unless a subclass replaces it through BackDoorUserGuid. Backdoor logins
    /// are recorded under it, HasPermission skips the rights refresh when RecordID equals it, and
    /// CheckUserPermission grants every permission to a user with this GUID.
    /// </summary>
    private static Guid backDoorUserGuid = Guid.NewGuid();
    /// <summary>
    /// Minutes a fetched rights list stays current before HasPermission reloads it.
    /// </summary>
    private const  int  rightsTimeout    = 5;
    /// <summary>
    /// Used only by the overloads without a connection argument; instances built by
    /// CheckUserPermission pass null here and call only the connection-taking overloads.
    /// </summary>
    private        IDbConnectionFactory connectionFactory;

    /// <summary>
    /// Raised with the username and password before any database lookup in both DoLogin overloads.
    /// A handler takes over the login by setting IsBackDoorProtected to true, and its returned
    /// LoginError becomes the result; with several subscribers, the last one's return value is
    /// used.
    /// </summary>
    private event LoginEventHandler backdoorCheck;

    /// <summary>
    /// Supplied by the constructor and exposed read-only; the login methods do not consult it.
    /// </summary>
    private Permissions permissions;

    /// <summary>
    /// Permission codes of the logged-in user, kept sorted because HasPermission uses BinarySearch;
    /// null from the start of each login until it succeeds.
    /// </summary>
    protected List<string> userRightsList;

    /// <summary>
    /// Time of the last rights fetch; its default DateTime.MinValue makes UserRightsInvalid report
    /// the list as stale.
    /// </summary>
    private DateTime userRightsDateTime;
    private bool     isLoggedIn;
    private bool     isBackDoor;
    private bool     isRenronia;

    private  Guid     loginGUID;
    /// <summary>
    /// DateTime.MinValue while a login is pending or has failed, DateTime.Now once it succeeds.
    /// </summary>
    private  DateTime loginDate;

    /// <summary>
    /// Protected accessors limit subscription to subclasses, which supply the backdoor handler.
    /// </summary>
    protected event LoginEventHandler BackdoorCheck
    {
        add
        {
            backdoorCheck += value;
        }
        remove
        {
            backdoorCheck -= value;
        }
    }

    /// <summary>
    /// Static, so a change applies to every instance and to the static CheckUserPermission.
    /// </summary>
    protected static Guid BackDoorUserGuid
    {
        get
        {
            return backDoorUserGuid;
        }
        set
        {
            backDoorUserGuid = value;
        }
    }

    /// <summary>
    /// Publicly settable, so code outside the login methods can change the logged-in state without
    /// any credential check.
    /// </summary>
    public bool IsLoggedIn
    {
        get
        {
            return isLoggedIn;
        }
        set
        {
            isLoggedIn = value;
        }
    }

    public bool IsBackDoor
    {
        get
        {
            return isBackDoor;
        }
    }

    /// <summary>
    /// Write-only for subclasses; a backdoor handler sets it to true during DoLogin to claim the
    /// login.
    /// </summary>
    protected bool IsBackDoorProtected
    {
        set
        {
            isBackDoor = value;
        }
    }

    public bool IsRenronia
    {
        get
        {
            return isRenronia;
        }
    }

    /// <summary>
    /// Write-only for subclasses; nothing in this class reads isRenronia except the IsRenronia
    /// getter.
    /// </summary>
    protected bool IsRenroniaProtected
    {
        set
        {
            isRenronia = value;
        }
    }

    public Permissions Permissions
    {
        get
        {
            return permissions;
        }
    }

    /// <summary>
    /// connectionFactory may be null only if the caller sticks to the overloads that take a
    /// connection.
    /// </summary>
    public LoginUser(IDbConnectionFactory connectionFactory, Permissions permissions)
    {
        this.connectionFactory = connectionFactory;
        this.permissions       = permissions;
    }

    //This version of DoLogin records the login.
    public LoginError DoLogin(string username, string password, string version,
                              LoginUser.NeedsProperty needsPropertyCallback, LoginUser.NeedsToKick needsKickCallback,
                              out Guid propertyGuid)
    {
        // Clearing everything first means any early return below leaves the user logged out, with
        // no rights and an empty property.
        propertyGuid = Guid.Empty;
        isLoggedIn   = false;
        isBackDoor   = false;
        loginDate    = DateTime.MinValue;
        loginGUID    = Guid.Empty;
        userRightsList = null;

        if (backdoorCheck != null)
        {
            // isBackDoor was just set to false, so the handler's result is used only when the
            // handler itself sets it to true.
            LoginError loginError = backdoorCheck.Invoke(username, password);
            if (isBackDoor)
            {
                System.Data.Common.DbConnection connection = connectionFactory.CreateConnection();
                try
                {
                    // The login is recorded under BackDoorUserGuid. RecordLogin's own LoginError
                    // is dropped in favour of the handler's, while an exception from it still
                    // propagates after the connection is disposed. isLoggedIn, loginDate and the
                    // rights list stay as the handler left them.
                    RecordLogin(connection, BackDoorUserGuid, version, 
                                false, needsPropertyCallback, needsKickCallback,
                                out propertyGuid);
                }
                finally
                {
                    //Whatever happens, you have to release the resource.
                    connectionFactory.DisposeConnection(connection);
                }

                return loginError;
            }
        }

        System.Data.Common.DbConnection connection2 = connectionFactory.CreateConnection();
        try
        {
            //Get a User object and try to find the specified username
            Username = username;
            // Username must be set before the lookup; the inherited properties read below
            // (AuthenticationType, IsActive, PassPhrase, UserGUID) are checked only after it
            // succeeds.
            if (FetchByUsername(connection2))
            {
                //What kind of authentication is it?
                if (AuthenticationType != UserManagement.AuthenticationType.Local)
                {
                    // Any non-local account is handed to the LDAP overload with the stored
                    // DomainName. That call opens its own connection while connection2 stays open
                    // until the finally block.
                    return DoDomainLogin(username, password, DomainName, version,
                                         needsPropertyCallback, needsKickCallback,
                                         out propertyGuid);
                }

                //Now check password
                if (!IsActive)
                {
                    return LoginError.Inactive;
                }

                // An empty stored passphrase rejects the login as BlankPassword, whatever was
                // typed.
                if (!PassPhrase.Equals(String.Empty))
                {
                    // Three stored forms are accepted: the hash from ComputePasswordHash, the one
                    // from ComputePasswordHashUpper, and Crypt.HashStr of the uppercased username
                    // and password joined. For example, "bob" with "pw" hashes "BOBPW".
                    string computedPW = ComputePasswordHash(UserGUID, password);
                    string computedPWUpper = ComputePasswordHashUpper(UserGUID, password);
                    string crossTranslationComputedPW = Crypt.HashStr(username.ToUpper() + password.ToUpper());
                    if (computedPW.Equals(PassPhrase) || computedPWUpper.Equals(PassPhrase) ||
                        crossTranslationComputedPW.Equals(PassPhrase))
                    {
                        //If the username and password didn't match then don't record this as a successful login.
                        try
                        {
                            // A returned error such as TooManyUsers ends the login. An exception
                            // is only logged below, and the login still succeeds with no tracked
                            // session.
                            LoginError le = RecordLogin(connection2, UserGUID, version,
                                                        false, needsPropertyCallback,
                                                        needsKickCallback, out propertyGuid);
                            if (le != LoginError.None)
                            {
                                //It was a valid username and password but still got an error.
                                return le;
                            }
                        }
                        catch (Exception err)
                        {
                            ApplicationLogs.AddLog("Login Stats", err.Message + @": " + err.StackTrace, LogLevel.Debug);
                        }

                        // Loads rights through a second connection from connectionFactory while
                        // connection2 is still open.
                        FetchUserRightsList();

                        isLoggedIn = true;
                        isBackDoor = false;
                        loginDate  = DateTime.Now;

                        return LoginError.None;
                    }
                    return LoginError.InvalidPassword;
                }
                else
                {
                    return LoginError.BlankPassword;
                }
            }
            else
            {
                return LoginError.InvalidUsername;
            }
        }
        finally
        {
            //Whatever happens, you have to release the resource.
            connectionFactory.DisposeConnection(connection2);
        }
    }

    /// <summary>
    /// Overwrites Users.Passphrase with correctHash for the user through a parameterized UPDATE,
    /// only when it differs from the current value; no row is touched when they match.
    /// </summary>
    private void UpdateToNewestHash(System.Data.Common.DbConnection connection, Guid userGuid, string currentPassPhrase,
                                    string correctHash)
    {
        if (!correctHash.Equals(currentPassPhrase))
        {
            //then we want to update it right now because the user just entered the correct password
            using System.Data.Common.DbCommand dbCommand = connection.CreateCommand();

            dbCommand.CommandText = "UPDATE Users SET Passphrase = @Passphrase WHERE Users.UserGuid = @UserGuid";
            System.Data.Common.DbParameter passphraseParameter = dbCommand.CreateParameter();
            passphraseParameter.ParameterName = "@Passphrase";
            passphraseParameter.Value         = correctHash;
            dbCommand.Parameters.Add(passphraseParameter);
            System.Data.Common.DbParameter userGuidParameter = dbCommand.CreateParameter();
            userGuidParameter.ParameterName = "@UserGuid";
            userGuidParameter.Value         = userGuid;
            dbCommand.Parameters.Add(userGuidParameter);
            dbCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Signs in the Windows account running the process: Environment.UserName selects the user. The
    /// only credential check is that Environment.UserDomainName equals the stored DomainName
    /// exactly (case-sensitive), and no password is involved.
    /// </summary>
    public LoginError DoDomainLogin(string version,
                                    LoginUser.NeedsProperty needsPropertyCallback,
                                    LoginUser.NeedsToKick needsKickCallback, out Guid propertyGuid)
    {
        propertyGuid = Guid.Empty;
        isLoggedIn   = false;
        isBackDoor   = false;
        loginDate    = DateTime.MinValue;
        userRightsList = null;

        // Both environment checks return before any connection is created.
        if (Environment.UserName.Equals(String.Empty))
        {
            return LoginError.BlankEnvironmentUserName;
        }

        if (Environment.UserDomainName.Equals(String.Empty))
        {
            return LoginError.BlankEnvironmentUserDomainName;
        }

        System.Data.Common.DbConnection connection = connectionFactory.CreateConnection();
        try
        {
            //Get a User object and try to find the specified username
            Username = Environment.UserName;
            if (FetchByUsername(connection))
            {
                //Make sure this is a domain account
                if (AuthenticationType != UserManagement.AuthenticationType.AD)
                {
                    return LoginError.AuthenticationType;
                }

                //Now check password
                if (!IsActive)
                {
                    return LoginError.Inactive;
                }

                if (Environment.UserDomainName.Equals(DomainName))
                {
                    //If the username and password didn't match then don't record this as a successful login.
                    try
                    {
                        // An exception here is discarded without logging, and the login still
                        // succeeds without a tracked session.
                        LoginError le = RecordLogin(connection, UserGUID, version, true,
                                                    needsPropertyCallback, needsKickCallback,
                                                    out propertyGuid);
                        if (le != LoginError.None)
                        {
                            //It was a valid username and password but still got an error.
                            return le;
                        }
                    }
                    catch
                    {
                    }

                    FetchUserRightsList();

                    isLoggedIn = true;
                    isBackDoor = false;
                    loginDate  = DateTime.Now;

                    return LoginError.None;
                }
                return LoginError.InvalidDomainName;
            }
            return LoginError.InvalidUsername;
        }
        finally
        {
            //Whatever happens, you have to release the resource.
            connectionFactory.DisposeConnection(connection);
        }
    }

    /// <summary>
    /// Checks that the account is an active AD account registered for domainName, validates the
    /// credentials with an LDAP bind, then records the session and loads rights, using its own
    /// connection throughout.
    /// </summary>
    public LoginError DoDomainLogin(string username, string password, string domainName, string version,
                                    LoginUser.NeedsProperty needsPropertyCallback,
                                    LoginUser.NeedsToKick needsKickCallback, out Guid propertyGuid)
    {
        propertyGuid = Guid.Empty;
        isLoggedIn   = false;
        isBackDoor   = false;
        loginDate    = DateTime.MinValue;
        userRightsList = null;

        // Trim makes whitespace-only names count as blank; username and domainName must not be
        // null, or Trim throws.
        if (username.Trim().Equals(String.Empty))
        {
            return LoginError.BlankEnvironmentUserName;
        }

        if (domainName.Trim().Equals(String.Empty))
        {
            return LoginError.BlankEnvironmentUserDomainName;
        }

        System.Data.Common.DbConnection connection = connectionFactory.CreateConnection();
        try
        {
            //Get a User object and try to find the specified username
            Username = username;
            if (FetchByUsername(connection))
            {
                //Make sure this is a domain account
                if (AuthenticationType != UserManagement.AuthenticationType.AD)
                {
                    return LoginError.AuthenticationType;
                }

                //Now check password
                if (!IsActive)
                {
                    return LoginError.Inactive;
                }

                // Only the input is uppercased, so "corp" matches a stored "CORP", but nothing
                // matches a stored "Corp".
                if (domainName.ToUpper().Equals(DomainName))
                {
                    //If the username and password didn't match then don't record this as a successful login.
                    if (String.IsNullOrEmpty(password))
                    {
                        // An empty password is rejected before the directory is contacted.
                        return LoginError.InvalidUsernamePassword;
                    }

                    // DirectoryEntry binds lazily, so the credentials are first used by FindOne
                    // below; Secure requests Windows authentication for the bind.
                    DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://" + domainName, username,
                                                                       password);
                    directoryEntry.AuthenticationType = AuthenticationTypes.Secure;

                    DirectorySearcher search = new DirectorySearcher(directoryEntry);
                    // The search covers only the direct children of the domain root, and only
                    // whether a result exists matters.
                    search.SearchScope = SearchScope.OneLevel;

                    try
                    {
                        // Any bind or search failure, such as a wrong password or an unreachable
                        // server, is reported the same way as no result: InvalidUsernamePassword.
                        SearchResult? result = search.FindOne();
                        if (result == null)
                        {
                            return LoginError.InvalidUsernamePassword;
                        }
                    }
                    catch
                    {
                        return LoginError.InvalidUsernamePassword;
                    }

                    try
                    {
                        // Errors returned by RecordLogin end the login, but an exception is
                        // swallowed and the login still succeeds without a tracked session.
                        LoginError le = RecordLogin(connection, UserGUID, version, true,
                                                    needsPropertyCallback, needsKickCallback,
                                                    out propertyGuid);
                        if (le != LoginError.None)
                        {
                            //It was a valid username and password but still got an error.
                            return le;
                        }
                    }
                    catch
                    {
                    }

                    FetchUserRightsList();

                    isLoggedIn = true;
                    isBackDoor = false;
                    loginDate  = DateTime.Now;

                    return LoginError.None;
                }
                return LoginError.InvalidDomainName;
            }
            return LoginError.InvalidUsername;
        }
        finally
        {
            //Whatever happens, you have to release the resource.
            connectionFactory.DisposeConnection(connection);
        }
    }

    /// <summary>
    /// Ends the static tracked session, ignoring any failure, and clears loginGUID; isLoggedIn,
    /// loginDate and the rights list are left unchanged.
    /// </summary>
    public void DoLogout()
    {
        System.Data.Common.DbConnection connection = connectionFactory.CreateConnection();
        try
        {
            RecordLogout(connection);
        }
        catch
        {
            // ignored
        }
        finally
        {
            loginGUID = Guid.Empty;

            //Whatever happens, you have to release the resource.
            connectionFactory.DisposeConnection(connection);
        }
    }

    public void InvalidateUserRights()
    {
        //Set the time past the timeout so it immediately times out.
        userRightsDateTime = DateTime.Now - new TimeSpan(0, rightsTimeout + 1, 0);
    }

    private bool UserRightsInvalid()
    {
        // The comparison is strict, so a list exactly 5 minutes old still counts as current.
        return (DateTime.Now - userRightsDateTime).TotalMinutes > rightsTimeout;
    }

    //Just check if the audit list contains the passed in audit code.
    public bool HasPermission(Permission permission)
    {
        // Returns false when not logged in. Otherwise it refreshes a stale list (except for the
        // backdoor GUID) and finds permission.Code by BinarySearch, which needs a non-null list
        // sorted as FetchUserRightsList leaves it.
        if (isLoggedIn)
        {
            //Compare on the backdoor UserGuid
            if (!RecordID.Equals(BackDoorUserGuid) && UserRightsInvalid())
            {
                //Check to see if we need to update our rights
                FetchUserRightsList();
            }
            //Check for the audit
            if (userRightsList.BinarySearch(permission.Code) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    private void FetchUserRightsList()
    {
        // Fetches through a new connection from connectionFactory and stamps the time. Sort and
        // BinarySearch both use the default string comparer, so their orders agree.
        var connection = connectionFactory.CreateConnection();
        try
        {
            userRightsList = FetchUserRightsList(connection, UserGUID);
            userRightsDateTime = DateTime.Now;
            //sort it so we can do a binary search on it
            userRightsList?.Sort();
        }
        finally
        {
            //Whatever happens, you have to release the resource.
            connectionFactory.DisposeConnection(connection);
        }
    }

    /// <summary>
    /// Runs the FetchUserRights procedure with the GUID text from Renronia.Toolkit.GuidToQuotedStr
    /// placed directly in the command, and collects the PermissionCode column of each row. The
    /// result is unsorted, and empty rather than null when no rows come back.
    /// </summary>
    public static List<string> FetchUserRightsList(System.Data.Common.DbConnection connection, Guid userGUID)
    {
        List<string> result = new List<string>();
        System.Data.Common.DbCommand      command = connection.CreateCommand();
        command.CommandText = "EXEC FetchUserRights " + Renronia.Toolkit.GuidToQuotedStr(userGUID);
        try
        {
            using System.Data.Common.DbDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string permissionCode = reader.ReadString("PermissionCode");
                result.Add(permissionCode);
            }
        }
        finally
        {
            // The reader is closed by its using declaration when the try block ends, before the
            // command is disposed here.
            command.Dispose();
        }

        return result;
    }

    public static LoginError RecordLogin(System.Data.Common.DbConnection connection, Guid userGUID, string version,
                                         bool isActiveDirectory,
                                         LoginUser.NeedsProperty needsPropertyCallback,
                                         LoginUser.NeedsToKick needsKickCallback,
                                         out Guid propertyGuid)
    {
        // Decides which property the user logs into and whether a seat is free, then starts a
        // LoginTracker session; both callbacks may be invoked, so they must not be null when this
        // runs.
        propertyGuid = Guid.Empty;
        // An empty GUID fails before any licensing or tracking work.
        if (userGUID.CompareTo(Guid.Empty) == 0)
        {
            return LoginError.InvalidUsername;
        }

        //Changes for Multi Property logins.
        bool userIsAssignedToProperty = false;
        string propertyCode           = "";
        // The license is loaded first with propertyGuid still Guid.Empty, before the user's
        // property is known.
        VisualCasinoLicensing.LoadLicenseNoUpdate(connection, propertyGuid, null, null);
        VisualCasinoLicensing.InitPropertySeats(connection, null,
                                                VisualCasinoLicensing.VisualCasinoLicenses);
        propertyGuid = User.GetUserPropertyGuid(connection, null,
                                                userGUID,
                                                out propertyCode,
                                                out userIsAssignedToProperty);
        // A property returned for a user who is not assigned to it is discarded, leaving
        // Guid.Empty.
        if (!userIsAssignedToProperty)
        {
            propertyGuid = Guid.Empty;
        }

        if (propertyGuid.Equals(Guid.Empty))
        {
            if (!needsPropertyCallback(userGUID, out propertyGuid, true))
            {
                // The failure is recorded with whatever property the callback wrote and a login
                // count of 0.
                LoginTracker.FailLogin(connection, propertyGuid, userGUID, propertyCode, version,
                                       isActiveDirectory, 0, "No Property Selected");
                return LoginError.NoProperySelected;
            }
        }

        List<LoginTracker> currentLogins = LoginTracker.GetCurrentLogins(connection, null, propertyGuid);

        int kickCount = 0;

        // Changes for multi-property... need to get a licensing instance for the selected property:
        int maxSeats = 0;
        // Reloads licensing now that the property is known, so PropertySeats holds its seat count.
        // A property missing from it gets 0 seats, which sends even the first login to the kick
        // callback.
        VisualCasinoLicensing.LoadLicenseNoUpdate(connection, propertyGuid, null, null);
        VisualCasinoLicensing.InitPropertySeats(connection, null,
                                                VisualCasinoLicensing.VisualCasinoLicenses);
        if (Alravik.VisualCasino.Property.PropertySeats.ContainsKey(propertyGuid))
        {
            maxSeats = Alravik.VisualCasino.Property.PropertySeats[propertyGuid];
        }

        if (currentLogins.Count >= maxSeats)
        {
            //Then ask the user if it is okay to kick off one of the currentLogins
            int kicksNeeded = (currentLogins.Count + 1) - maxSeats;
            if (!needsKickCallback(userGUID, propertyGuid, currentLogins, kicksNeeded,
                                   out kickCount))
            {
                LoginTracker.FailLogin(connection, propertyGuid, userGUID, propertyCode, version,
                                       isActiveDirectory, currentLogins.Count, "Too many users logged in");
                return LoginError.TooManyUsers;
            }

            // Re-read after kicking so the count passed to BeginLogin reflects the sessions still
            // open.
            currentLogins = LoginTracker.GetCurrentLogins(connection, null, propertyGuid);
        }

        // Replaces any session already held in the static slot, so RecordLogout will end only this
        // one.
        LoginTracker.CurrentLoginTracker = LoginTracker.BeginLogin(connection, propertyGuid,
                                                                   userGUID,
                                                                   propertyCode,
                                                                   version,
                                                                   true, isActiveDirectory, kickCount, currentLogins.Count);
        return LoginError.None;
    }

    public static void RecordLogout(System.Data.Common.DbConnection connection)
    {
        // Nothing to end when no session is tracked, so repeated logouts do nothing.
        if (LoginTracker.CurrentLoginTracker == null)
        {
            return;
        }

        LoginTracker.CurrentLoginTracker.EndLogin(connection, null);
        // Cleared only after EndLogin returns; if EndLogin throws, the slot keeps the session.
        LoginTracker.CurrentLoginTracker = null;
    }

    public static string LoginErrorToString(LoginError loginError)
    {
        switch (loginError)
        {
            case LoginError.AuthenticationType:
                return "Authentication type mismatch";
            case LoginError.BlankEnvironmentUserDomainName:
                return "Unable to get user's domain name";
            case LoginError.BlankEnvironmentUserName:
                return "Unable to get username";
            case LoginError.BlankPassword:
                return "User has a blank password";
            case LoginError.Inactive:
                return "User is inactive";
            case LoginError.InvalidDomainName:
                return "Domain name does not match user settings";
            case LoginError.InvalidPassword:
                return "Invalid password";
            case LoginError.InvalidUsername:
                return "Invalid username";
            case LoginError.InvalidUsernamePassword:
                return "Unknown username or invalid password";
            case LoginError.NotDomainLogin:
                return "User is not logged into a domain";
            case LoginError.None:
                return "No error";
            case LoginError.TooManyUsers:
                return "Too many users logged in";
            case LoginError.NoProperySelected:
                return "No Property Selected";
            // Unmatched values fall through to here, and the message carries the enum value's name
            // or number.
            default:
                return "Unknown error (" + loginError + ")";
        }
    }

    public DateTime LoginDate
    {
        get
        {
            return loginDate;
        }
        set
        {
            loginDate = value;
        }
    }

    //This version of DoLogin let's you specify if you want to record the login.
    public LoginError DoLogin(System.Data.Common.DbConnection connection, string username, string password, string version,
                              bool recordAndCheckLogin,
                              LoginUser.NeedsProperty needsPropertyCallback, LoginUser.NeedsToKick needsKickCallback,
                              out Guid propertyGuid)
    {
        // Unlike the other DoLogin, this uses the caller's connection and never disposes it.
        propertyGuid = Guid.Empty;
        isLoggedIn   = false;
        loginDate    = DateTime.MinValue;
        loginGUID    = Guid.Empty;
        userRightsList = null;

        if (backdoorCheck != null)
        {
            LoginError le = backdoorCheck.Invoke(username, password);
            if (isBackDoor)
            {
                // The backdoor result is returned without recording a session.
                return le;
            }
        }

        //Get a User object and try to find the specified username
        Username = username;
        if (FetchByUsername(connection))
        {
            //Make sure this is a local account
            if (AuthenticationType != UserManagement.AuthenticationType.Local)
            {
                // Non-local accounts are rejected here rather than passed to a domain login.
                return LoginError.AuthenticationType;
            }

            //Now check password
            if (!IsActive)
            {
                return LoginError.Inactive;
            }

            if (!PassPhrase.Equals(String.Empty))
            {
                // Only the ComputePasswordHash form is accepted; the uppercase and
                // cross-translation forms that the other DoLogin checks are not.
                string computedPW = ComputePasswordHash(UserGUID, password);
                if (computedPW.Equals(PassPhrase))
                {
                    //If the username and password didn't match then don't record this as a successful login.

                    try
                    {
                        // When false, RecordLogin and both callbacks are skipped, which lets
                        // CheckUserPermission pass null callbacks.
                        if (recordAndCheckLogin)
                        {
                            LoginError le = RecordLogin(connection, UserGUID, version, false,
                                                        needsPropertyCallback, needsKickCallback,
                                                        out propertyGuid);
                            if (le != LoginError.None)
                            {
                                //It was a valid username and password but still got an error.
                                return le;
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Rights come through the caller's connection, so connectionFactory is not
                    // needed.
                    FetchUserRightsList(connection);

                    isLoggedIn = true;
                    loginDate  = DateTime.Now;
                    return LoginError.None;
                }
                return LoginError.InvalidPassword;
            }
            return LoginError.BlankPassword;
        }
        return LoginError.InvalidUsername;
    }

    /// <summary>
    /// Delegates the whole check to Renronia.Toolkit.CheckADUserCredentials and changes no state on
    /// this instance.
    /// </summary>
    public bool CheckDomainCredentials(string userName, string password, string domainName)
    {
        return Renronia.Toolkit.CheckADUserCredentials(userName, password, domainName);
    }

    public LoginError DoDomainLogin(System.Data.Common.DbConnection connection, string username, string password,
                                    string domainName, string version, bool checkRecordLogin,
                                    LoginUser.NeedsProperty needsPropertyCallback, LoginUser.NeedsToKick needsKickCallback,
                                    out Guid propertyGuid)
    {
        // Same checks as the LDAP overload above, but on the caller's connection, which stays
        // open, and with checkRecordLogin deciding whether RecordLogin runs.
        propertyGuid = Guid.Empty;
        isLoggedIn   = false;

        loginDate = DateTime.MinValue;

        userRightsList  = null;

        if (username.Trim().Equals(String.Empty))
        {
            return LoginError.BlankEnvironmentUserName;
        }

        if (domainName.Trim().Equals(String.Empty))
        {
            return LoginError.BlankEnvironmentUserDomainName;
        }

        //Get a User object and try to find the specified username
        Username = username;
        if (FetchByUsername(connection))
        {
            //Make sure this is a domain account
            if (AuthenticationType != UserManagement.AuthenticationType.AD)
            {
                return LoginError.AuthenticationType;
            }

            //Now check password
            if (!IsActive)
            {
                return LoginError.Inactive;
            }

            if (domainName.ToUpper().Equals(DomainName))
            {
                //If the username and password didn't match then don't record this as a successful login.
                if (String.IsNullOrEmpty(password))
                {
                    return LoginError.InvalidUsernamePassword;
                }

                DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://" + domainName, username,
                                                                   password);
                directoryEntry.AuthenticationType = AuthenticationTypes.Secure;

                DirectorySearcher search = new DirectorySearcher(directoryEntry);
                search.SearchScope = SearchScope.OneLevel;

                try
                {
                    SearchResult? result = search.FindOne();
                    if (result == null)
                    {
                        return LoginError.InvalidUsernamePassword;
                    }
                }
                catch
                {
                    return LoginError.InvalidUsernamePassword;
                }

                try
                {
                    // False skips RecordLogin and both callbacks.
                    if (checkRecordLogin)
                    {
                        LoginError le = RecordLogin(connection, UserGUID, version, true,
                                                    needsPropertyCallback, needsKickCallback,
                                                    out propertyGuid);
                        if (le != LoginError.None)
                        {
                            //It was a valid username and password but still got an error.
                            return le;
                        }
                    }
                }
                catch
                {
                }

                FetchUserRightsList(connection);

                isLoggedIn = true;
                loginDate  = DateTime.Now;

                return LoginError.None;
            }
            return LoginError.InvalidDomainName;
        }
        return LoginError.InvalidUsername;
    }

    private void FetchUserRightsList(System.Data.Common.DbConnection connection)
    {
        // Connection-taking twin of FetchUserRightsList(), used by the overloads that must not
        // depend on connectionFactory.
        userRightsList     = FetchUserRightsList(connection, UserGUID);
        userRightsDateTime = DateTime.Now;
        //sort it so we can do a binary search on it
        userRightsList?.Sort();
    }

    public static bool CheckUserPermission(System.Data.Common.DbConnection connection, string username, string password, 
        string version, Permission permission)
    {
        // Guid.Empty means no user is excluded.
        return CheckUserPermission(connection, username, password, version, permission, Guid.Empty);
    }

    public static bool CheckUserPermission(System.Data.Common.DbConnection connection, string username, string password,
        string version, Permission permission, Guid cannotBeThisUserGUID)
    {
	    // The temporary instance has no connectionFactory or Permissions and only reaches paths
	    // that use the passed connection. Recording is off, so the null callbacks are never
	    // called. No handler is subscribed, so the backdoor path is skipped.
	    LoginUser loginUser = new LoginUser(null, null);
	    LoginError loginError;

	    string domainName = "";
	    string acctName = "";

	    Guid propertyGuid = Guid.Empty;
	    // When Renronia.Toolkit.ParseUserDomainAccount splits the name, the domain overload checks
	    // the account part against that domain; otherwise a local password login is tried.
	    if (Renronia.Toolkit.ParseUserDomainAccount(username, out domainName, out acctName))
		    loginError = loginUser.DoDomainLogin(connection, acctName, password, domainName, version, false, null, null, out propertyGuid);
	    else
		    loginError = loginUser.DoLogin(connection, username, password, version, false, null, null, out propertyGuid);
	    
	    if (loginError != LoginError.None)
		    return false;

	    // Valid credentials of the excluded user still count as a failure, unless the excluded
	    // GUID is null per IsNullGuid.
	    if (!Renronia.Toolkit.IsNullGuid(cannotBeThisUserGUID) && loginUser.UserGUID == cannotBeThisUserGUID)
	    {
		    return false;
	    }

	    // A user record whose GUID equals the static backdoor GUID passes every permission.
	    if (loginUser.UserGUID == backDoorUserGuid)
		    return true;

	    //Check to see if the permission is in the list
	    List<string> permissions = FetchUserRightsList(connection, loginUser.UserGUID);
	    if (!permissions.Contains(permission.Code))
		    return false;

	    return true;
    }
}
