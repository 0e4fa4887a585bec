/*
 * Maps a row of the Users table onto a DbObject subclass and gathers the static database helpers
 * around it. These helpers fetch single users and lists through stored procedures, check and
 * perform deletion, create the built-in Administrator and Guest accounts, salt password hashes
 * with the user's GUID, and fill a ComboBox with users. Instance methods mostly forward to static
 * overloads, passing RecordID or the object itself. Loading runs through SetPropertiesWithReader
 * and saving through AddFieldValues, and both tie the domain name to Windows authentication. The
 * built-in accounts are identified by two fixed GUIDs that both delete paths refuse before
 * reaching the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;

using Renronia.Data;
using Renronia.Cryptography;


namespace UserManagement
{
    public class User : DbObject
    {
	/// <summary>
	/// Handed to the base class by the parameterless constructor. recordIDFieldName also becomes
	/// the ComboBox ValueMember, where it resolves to the UserGUID property.
	/// </summary>
	private const string  tableName       = "Users";
	private const string  recordIDFieldName = "UserGUID";

	/// <summary>
	/// Fixed record IDs of the built-in accounts. IsAdministrator, IsGuest, CanDeleteUser and
	/// DeleteUser compare RecordID against them, and the creation methods build those accounts with
	/// exactly these IDs.
	/// </summary>
	public static readonly Guid AdministratorGUID = new Guid("{DE44EEA0-6712-11D4-ADD4-0006295717DA}");
	public static readonly Guid GuestGUID         = new Guid("{DE44EEA2-6712-11D4-ADD4-0006295717DA}");

        // Fields
	public const int    UsernameMaxLength       = 35;
	/// <summary>
	/// Length limits passed with the value to AddFieldValue for the matching columns, in the same
	/// way UsernameMaxLength is passed for Username.
	/// </summary>
	public const int    FullNameMaxLength       = 70;
	public const int    EmailMaxLength          = 255;
	public const int    DescriptionMaxLength    = 100;
	public const int    PassPhraseMaxLength     = 100;
	public const int    AssociateNumberMaxLength = 50;
	public const int    DomainNameMaxLength     = 255;

	public const int   MinimumPasswordLength    = 4;

	public const string AdministratorUsername    = "Administrator";
	public const string AdministratorDescription = "Built-in account for administering the software";
	/// <summary>
	/// Copied as it stands into passPhrase by CreateAdministratorUser, without going through
	/// ComputePasswordHash.
	/// </summary>
	private const string administratorHash        = "RdAdk8LCAz5McPg6H471PF8qhVDL0U194PJJPPZke+A=";

	public const string GuestUsername             = "Guest";
	public const string GuestDescription          = "Built-in account for guest access to the software";
	/// <summary>
	/// Copied as it stands into passPhrase by CreateGuestUser.
	/// </summary>
	private const string guestHash                = "5+vXKtfW3Qamg1FcGGFRPCXrwh4G7Li9z+1ieXUNXGk=";

        /// <summary>
        /// username and passPhrase are protected, and the static methods here write username
        /// directly on fresh instances before fetching by name.
        /// </summary>
        protected string username;
	private string   fullName;
        private string   email;
        private string   description;
        protected string passPhrase;

        private bool   isActive;
        private bool   cannotChange;
        /// <summary>
        /// The CannotChange and MustChange setters keep these two flags from both being true.
        /// AddFieldValues clears both for Windows accounts.
        /// </summary>
        private bool   mustChange;

        private string associateNumber;

        /// <summary>
        /// domainName is kept through saving and loading only for Windows authentication.
        /// domainStatus and memberOfGroupName are never written by AddFieldValues, and
        /// memberOfGroupName is filled only from query results.
        /// </summary>
        private AuthenticationType authenticationType;
        private string             domainName;
        private string             domainStatus;
        private string             memberOfGroupName;

        #region Constructor Methods

        /// <summary>
        /// Chains to the parameterless constructor so the table and key names are set, then assigns
        /// RecordID. Fetch must be called afterwards to load the row.
        /// </summary>
        public User(Guid userGUID) : this()
	{
            base.RecordID = userGUID;
	}

        #endregion

        #region Clear SetPropertiesWithReader AddFieldValues Methods

        /// <summary>
        /// Builds the column list for saving and changes the object as it goes, so the saved row
        /// and this instance agree. A Windows user gets cannotChange and mustChange cleared, and
        /// any other type gets domainName emptied. AuthenticationType is stored as the enum name,
        /// which SetPropertiesWithReader parses back.
        /// </summary>
        protected override void AddFieldValues( FieldValuesList values )
        {
            base.AddFieldValues( values );
            values.AddFieldValue( "Username",  username,  UsernameMaxLength );
            values.AddFieldValue( "AuthenticationType",  authenticationType.ToString() );
            if( authenticationType == AuthenticationType.Windows )
	    {
		cannotChange = false;
		mustChange   = false;
	    }
	    else
		domainName   = string.Empty;

            values.AddFieldValue( "DomainName",  domainName,  DomainNameMaxLength );
            values.AddFieldValue( "FullName",  fullName,  FullNameMaxLength );
            values.AddFieldValue( "Email", email, EmailMaxLength );
            values.AddFieldValue( "Description", description, DescriptionMaxLength );
            values.AddFieldValue( "Passphrase", passPhrase, PassPhraseMaxLength );
            values.AddFieldValue( "IsActive",  isActive );
            values.AddFieldValue( "CannotChange",  cannotChange );
            values.AddFieldValue( "MustChange",  mustChange );
            values.AddFieldValue( "AssociateNumber", associateNumber );
        }

        /// <summary>
        /// Defaults a blank user to Windows authentication, inactive, with cannotChange set and
        /// mustChange clear. The fields are assigned directly, so the setters' pairing rule is not
        /// applied, but the chosen values already satisfy it.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            username            = string.Empty;
            domainName          = string.Empty;
            authenticationType  = AuthenticationType.Windows;
            fullName            = string.Empty;
            email               = string.Empty;
            description         = string.Empty;
            passPhrase          = string.Empty;
            isActive            = false;
            cannotChange        = true;
            mustChange          = false;

            associateNumber     = string.Empty;
            memberOfGroupName   = string.Empty;
	    domainStatus        = string.Empty;
        }

        /// <summary>
        /// The AuthenticationType column must hold an enum name, because Enum.Parse throws on any
        /// other text. DomainName is read only for Windows accounts, mirroring AddFieldValues.
        /// Username and PassPhrase are read with no fallback, while the optional text columns fall
        /// back to an empty string.
        /// </summary>
        public override void SetPropertiesWithReader( DbDataReader reader )
        {
            base.SetPropertiesWithReader( reader );

            username = SQLUtils.ReadString( reader, "Username" );
            authenticationType = (AuthenticationType) Enum.Parse( typeof( AuthenticationType ), SQLUtils.ReadString( reader, "AuthenticationType" ) );
	    if( authenticationType == AuthenticationType.Windows )
                domainName = Renronia.Toolkit.ReadString( reader, "DomainName", string.Empty );
	    else
		domainName = string.Empty;

            fullName     = Renronia.Toolkit.ReadString( reader, "FullName", string.Empty );
            email        = Renronia.Toolkit.ReadString( reader, "Email", string.Empty );
            description  = Renronia.Toolkit.ReadString( reader, "Description", string.Empty );
            passPhrase   = SQLUtils.ReadString( reader, "PassPhrase" );
            isActive     = SQLUtils.ReadLogicalInt( reader, "IsActive" );
            cannotChange = SQLUtils.ReadLogicalInt( reader, "CannotChange" );
            mustChange   = SQLUtils.ReadLogicalInt( reader, "MustChange" );

            associateNumber = Renronia.Toolkit.ReadString( reader, "AssociateNumber", string.Empty );
            memberOfGroupName = Renronia.Toolkit.ReadString( reader, "MemberOfGroupName", string.Empty );
	}

        #endregion

        #region FetchByUserGUID FetchByUsername DeleteUser Methods

        /// <summary>
        /// Loads this user by the RecordID already set and returns the base Fetch result.
        /// </summary>
        public bool Fetch( DbConnection connection )
        {
            return Fetch( connection, this );
        }

        /// <summary>
        /// Loads the row matching the Username already set on this instance.
        /// </summary>
        public bool FetchByUsername( DbConnection connection )
        {
            return FetchByUsername( connection, this );
        }

        /// <summary>
        /// Only a stored user (InDatabase) is checked against the database. An unsaved object
        /// returns false without running a query.
        /// </summary>
        public bool CanDeleteUser( DbConnection connection )
        {
            return InDatabase ? CanDeleteUser( connection, RecordID ) : false ;
        }

        /// <summary>
        /// Like CanDeleteUser, an unsaved object returns false without running a command. Otherwise
        /// the user is deleted inside the caller's transaction.
        /// </summary>
        public bool DeleteUser( DbConnection connection, DbTransaction transaction )
        {
            return InDatabase ? DeleteUser( connection, transaction , RecordID ) : false ;
        }

        #endregion

        #region Hashing

        /// <summary>
        /// Uses this user's RecordID as the salt, so RecordID must be set first; the static
        /// overload throws on Guid.Empty.
        /// </summary>
        public string ComputePasswordHash( string password )
        {
            return ComputePasswordHash( RecordID, password );
        }

        public string ComputePasswordHashUpper( string password )
        {
            return ComputePasswordHashUpper( RecordID, password );
        }

        #endregion

        #region Static Methods

        #region Fetch Methods

        /// <summary>
        /// Reads from SearchUsers under the alias Users, so clauses appended by callers can refer
        /// to Users columns.
        /// </summary>
        public static string GetSelectFrom()
        {
	    return "SELECT *\r\n" +
		   "FROM SearchUsers AS Users";
        }

        /// <summary>
        /// Runs FetchUser with the GUID inlined as a quoted string, and the base Fetch fills the
        /// given user from the result.
        /// </summary>
        public static bool Fetch( DbConnection connection, User user )
        {
            return user.Fetch( connection, "EXEC FetchUser " + Renronia.Toolkit.GuidToQuotedStr( user.RecordID ) );
        }

        /// <summary>
        /// Runs inside the given transaction, which may be null. It looks the user up by the
        /// Username already set on the object.
        /// </summary>
        public static bool FetchByUsername( DbConnection connection, DbTransaction trans, User user )
	{
            return user.Fetch( connection, trans, "EXEC FetchUserByUsername " + Renronia.Toolkit.QuotedStr( user.Username ) );
	}

        public static bool FetchByUsername( DbConnection connection, User user )
        {
            return FetchByUsername( connection, null, user );
        }

        /// <summary>
        /// Builds a throwaway User whose username field FetchByUsername then reads. Returns
        /// Guid.Empty when no row matches.
        /// </summary>
        public static Guid GetUserGuid(DbConnection connection, DbTransaction trans, string userName) 
        {
            User user = new User();
            user.username = userName;            

            if (FetchByUsername(connection, trans, user)) 
            {
                return user.UserGUID;
            }

            return Guid.Empty;
	}

        /// <summary>
        /// Reads the user's PropertyGuid and Username through a parameterized query. The LEFT JOIN
        /// keeps users with no matching property row, and ISNULL turns that missing IsActive into
        /// 0, so isPropertyActive comes out false. A user that is not found and any exception both
        /// give the same result: Guid.Empty, an empty name and false.
        /// </summary>
        public static Guid GetUserPropertyGuid(DbConnection connection, DbTransaction trans, Guid userGuid, out string userName, out bool isPropertyActive) 
        {
            const string propertyQuery = "SELECT Users.PropertyGuid, Users.Username, ISNULL(Properties.IsActive, 0) as IsActive\r\n" +
                                         "FROM Users\r\n" +
                                         "LEFT JOIN Properties\r\n" +
                                         "ON Properties.PropertyGuid = Users.PropertyGuid\r\n" +
                                         "WHERE UserGuid = @UserGuid";
            var parameters = new Dictionary<string, object>();
            parameters.Add("UserGuid", userGuid);
            try 
            {
                using(DbDataReader reader = GalnoBex.Data.ConnectionUtils.ExecuteDataReader(connection, trans, propertyQuery, parameters)) 
                {
                    // Only the first row is used; a second row would be ignored.
                    if(reader.Read()) 
                    {
                        userName =  GalnoBex.Data.ReaderUtils.ReadString(reader, "Username");
                        isPropertyActive = GalnoBex.Data.ReaderUtils.ReadLogicalInt(reader, "IsActive");

                        return GalnoBex.Data.ReaderUtils.ReadGuid(reader, "PropertyGuid");
                    }
                }

                userName = "";
                isPropertyActive = false;
                return Guid.Empty;
            } 
            catch
            {
                userName = "";
                isPropertyActive = false;
                return Guid.Empty;
            } 
        }

        /// <summary>
        /// Errors are passed on to the caller, and whether any row matched is not reported.
        /// </summary>
        public static void SetPropertyGuid(DbConnection connection, DbTransaction trans, Guid userGuid, Guid propertyGuid) 
        {
            // Both GUIDs are bound as named parameters rather than inlined into the text.
            const string query = @"UPDATE Users SET PropertyGuid = @PropertyGuid WHERE UserGuid = @UserGuid";
            var parameters = new Dictionary<string, object>();
            parameters.Add("UserGuid", userGuid);
            parameters.Add("PropertyGuid", propertyGuid);
            try 
            {
                GalnoBex.Data.ConnectionUtils.ExecuteNonQuery(connection, trans, query, parameters);
            } 
            catch
            {
                throw;
            }
        }

        #endregion

        #region CanDeleteUser DeleteUser Methods

        /// <summary>
        /// Returns the logical indicating whether the specified user can be deleted.
        /// </summary>

        public static bool CanDeleteUser( DbConnection connection, Guid userGUID )
        {
            // The built-in accounts are refused before any database call.
            if( userGUID.Equals( AdministratorGUID ) || userGUID.Equals( GuestGUID ) )
                return false;

            // Calls the CanDeleteUser stored procedure. Its integer result arrives through the
            // ReturnValue parameter, which has to be added to the command for the provider to fill
            // it.
            DbCommand command = connection.CreateCommand();
            try
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "CanDeleteUser" ;

                DbParameter aParameter = command.CreateParameter();
                aParameter.Direction = ParameterDirection.ReturnValue;
                aParameter.ParameterName = "@ReturnValue";
                aParameter.DbType = DbType.Int32;
                command.Parameters.Add( aParameter );

                aParameter = command.CreateParameter();
                aParameter.Direction = ParameterDirection.Input;
                aParameter.ParameterName = "@UserGUID";
                aParameter.Value = userGUID;
                command.Parameters.Add( aParameter );

                command.ExecuteNonQuery();

                // Compares the boxed Int32 with 1. Only exactly 1 allows deletion; any other value
                // falls through to false.
                if( command.Parameters[ "@ReturnValue" ].Value.Equals( 1 ) )
                    return true;
            }
            finally
            {
                command.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Deletes the specified user guid
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="userGUID"></param>
        /// <returns></returns>
        public static bool DeleteUser( DbConnection connection, DbTransaction transaction, Guid userGUID )
        {
            // Record cannot be deleted if its GUID is == to AdministratorGUID or GuestGUID
            if( userGUID.Equals( AdministratorGUID ) || userGUID.Equals( GuestGUID ) )
                return false;

            // Runs in the caller's transaction. A database error escapes as an exception, so true
            // means only that the command ran; it does not report how many rows were deleted.
            DbCommand command = connection.CreateCommand();
            try
            {
                command.Transaction = transaction;
                command.CommandText = "EXEC DeleteUser " + Renronia.Toolkit.GuidToQuotedStr( userGUID ) ;

                command.ExecuteNonQuery();
            }
            finally
            {
                command.Dispose();
            }

            // If the code makes it all the way to here, then return True (meaning delete was successful)
            return true;
        }

        #endregion

        #region Database User Existance Methods

        /// <summary>
        /// Asks the UserExists procedure, with the username bound as a parameter. A return value of
        /// boxed 0 means absent, and any other value counts as existing.
        /// </summary>
        public static bool UserExists( DbConnection connection, string username )
        {
            DbCommand command = connection.CreateCommand();
            try
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "UserExists" ;

                DbParameter aParameter = command.CreateParameter();
                aParameter.Direction = ParameterDirection.ReturnValue;
                aParameter.ParameterName = "@ReturnValue";
                aParameter.DbType = DbType.Int32;
                command.Parameters.Add( aParameter );

                aParameter = command.CreateParameter();
                aParameter.Direction = ParameterDirection.Input;
                aParameter.ParameterName = "@Username";
                aParameter.Value = username;
                command.Parameters.Add( aParameter );

                command.ExecuteNonQuery();

                if( command.Parameters[ "@ReturnValue" ].Value.Equals( 0 ) )
                    return false;
            }
            finally
            {
                command.Dispose();
            }

            return true;
        }

        #endregion

        #region Administrator User and Guest User Creation Methods

        /// <summary>
        /// Does nothing if an active user already has the administrator GUID. Otherwise it creates
        /// the administrator group, loads any stored administrator row (the Fetch result is
        /// ignored) and overwrites every field. It then deletes the account's memberships, saves
        /// the user and finally saves a single Administrators membership. DeleteUserGroups is given
        /// a null transaction.
        /// </summary>
        public static void CreateAdministratorUser(DbConnection connection, Permissions permissions)
        {           
            // Nothing to do if the administrator user already exists
            if( AdministratorUserExist( connection ) == true )
                return;

            // Create the administrator group
            Group.CreateAdministratorGroup( connection, permissions );          

            User adminUser  = new User( AdministratorGUID );
            adminUser.Fetch( connection );

            // Set the administrator properties
            adminUser.username = AdministratorUsername;
            adminUser.fullName = string.Empty ;
            adminUser.email    = string.Empty ;
            adminUser.description = AdministratorDescription ;
            adminUser.authenticationType = AuthenticationType.Local;
            adminUser.domainName = string.Empty;
            // The fields are set directly, so the setters' pairing rule is not applied. The
            // administrator ends up active, with mustChange true and cannotChange false.
            adminUser.passPhrase = administratorHash;
            adminUser.cannotChange = false;
            adminUser.mustChange = true ;
            adminUser.isActive = true  ;
            adminUser.associateNumber = string.Empty ;
            adminUser.SetModifiedFlag();

            // Delete any administrator group records
            UserGroup.DeleteUserGroups( connection, null, adminUser.RecordID );

            // Create administrator group records and save to database
            var userGroupList = new List<UserGroup>();

            // The single Administrators membership for this account. It is saved through SaveList
            // only after adminUser.Save.
            UserGroup adminUserGroup  = new UserGroup( adminUser.RecordID , Group.AdministratorsGUID );
            adminUserGroup.SetModifiedFlag();

            userGroupList.Add( adminUserGroup );

            adminUser.Save( connection);

            DbObject.SaveList( connection, userGroupList );
        }

        // Determines if the administrative user exists among the active users
        private static bool AdministratorUserExist(DbConnection connection)
        {
            // Only active users are scanned, so an inactive administrator row does not count. In
            // that case CreateAdministratorUser rewrites it with isActive true.
            foreach( User user in FetchUserList( connection, true ) )
            {
                if( user.IsAdministrator )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike the administrator path, there is no existence check. Each call recreates the
        /// guest group, reloads and overwrites the guest row, and replaces its group memberships
        /// with one Guests membership. The guest is left inactive with cannotChange set.
        /// </summary>
        public static void CreateGuestUser(DbConnection connection, Permissions permissions)
        {           
            // Create the guest group
            Group.CreateGuestGroup(connection, permissions );
               
            User guestUser  = new User( GuestGUID );
            guestUser.Fetch( connection );

            // Set the guest properties
            guestUser.username = GuestUsername ;
            guestUser.fullName = string.Empty  ;
            guestUser.email = string.Empty ;
            guestUser.description = GuestDescription  ;
            guestUser.authenticationType = AuthenticationType.Local;
            guestUser.domainName = string.Empty;
            guestUser.passPhrase = guestHash;
            guestUser.cannotChange = true ;
            guestUser.mustChange = false  ;
            guestUser.isActive = false  ;
            guestUser.associateNumber = string.Empty;
            guestUser.SetModifiedFlag();

            // Delete any guest group records
            UserGroup.DeleteUserGroups( connection, null, guestUser.RecordID );

            // Create guest group records and save to database
            var userGroupList = new List<UserGroup>();

            UserGroup guestUserGroup  = new UserGroup( guestUser.RecordID , Group.GuestsGUID );
            guestUserGroup.SetModifiedFlag();

            userGroupList.Add( guestUserGroup );

            guestUser.Save( connection );

            DbObject.SaveList( connection, userGroupList );
        }

        #endregion

        #region Fetch Lists

        public static List<User> FetchUserList( DbConnection connection, bool ExcludeInactive )
        {
            return FetchUserList( connection, null, ExcludeInactive );
        }

        /// <summary>
        /// ExcludeInactive chooses between two stored procedures: FetchActiveUsers when true,
        /// FetchUsers when false.
        /// </summary>
        public static List<User> FetchUserList( DbConnection connection, DbTransaction trans, bool ExcludeInactive )
        {
            string newExec;

            if( ExcludeInactive )
                newExec = "EXEC FetchActiveUsers";
            else
                newExec = "EXEC FetchUsers";

            return FetchUserList( connection, trans, newExec );
        }

        public static List<User> FetchUserList( DbConnection connection, string query )
	{
	    return FetchUserList( connection, null, query );
	}

        /// <summary>
        /// Runs any query text and builds one User per row through SetPropertiesWithReader, so the
        /// query must return the columns that method reads. The reader is disposed before the
        /// command. A query with no rows gives an empty list.
        /// </summary>
        public static List<User> FetchUserList( DbConnection connection, DbTransaction trans, string query )
        {
            List<User> list = new List<User>();

            DbCommand command = connection.CreateCommand();
	    command.Transaction = trans;
            try
            {
                command.CommandText = query;

                DbDataReader reader = command.ExecuteReader();
                try
                {
                    while( reader.Read() )
                    {
                        User user = new User();
                        user.SetPropertiesWithReader( reader );

                        list.Add( user );
                    }   // end of while loop
                }
                finally
                {
                    reader.Dispose();
                }
            }
            finally
            {
                command.Dispose();
            }
            return list ;
	}

        /// <summary>
        /// Inlines the group GUID into a FetchGroupUsers call. Rows are mapped the same way as in
        /// FetchUserList.
        /// </summary>
        public static List<User> FetchGroupUserList( DbConnection connection, Guid groupGUID )
        {
            return FetchGroupUserList( connection, "EXEC FetchGroupUsers " + Renronia.Toolkit.GuidToQuotedStr( groupGUID ) );
        }

        /// <summary>
        /// The same mapping as FetchUserList, but no transaction is ever attached to the command.
        /// </summary>
        public static List<User> FetchGroupUserList( DbConnection connection, string query )
        {
            List<User> list = new List<User>();

            DbCommand command = connection.CreateCommand();
            try
            {
                command.CommandText = query;

                DbDataReader reader = command.ExecuteReader();
                try
                {
                    while( reader.Read() )
                    {
                        User user = new User();
                        user.SetPropertiesWithReader( reader );

                        list.Add( user );
                    }   // end of while loop
                }
                finally
                {
                    reader.Dispose();
                }
            }
            finally
            {
                command.Dispose();
            }
            return list ;
        }

        #endregion

        #region Computing Passwords

        /// <summary>
        /// A two-stage salted hash. The password is upper-cased and hashed. Then the user GUID in
        /// "B" format, which is braced and lowercase by default and is upper-cased here, is put in
        /// front of that hash and the combination is hashed again. Upper-casing first makes
        /// "secret" and "SECRET" give the same result. An empty GUID throws.
        /// </summary>
        public static string ComputePasswordHashUpper( Guid userGUID, string password )
        {
            if( userGUID.Equals( Guid.Empty ) )
                throw new Exception( "User() - Empty UserGUID" );

            string hashedPassword = Crypt.HashStr256(password.ToUpper());
            
            hashedPassword = Crypt.HashStr256( userGUID.ToString("B").ToUpper() + hashedPassword );

            return hashedPassword;
        }

        /// <summary>
        /// Same two stages as ComputePasswordHashUpper, but the password keeps its case. The two
        /// methods give different hashes whenever upper-casing changes the password.
        /// </summary>
        public static string ComputePasswordHash( Guid userGUID, string password )
        {
            if( userGUID.Equals( Guid.Empty ) )
                throw new Exception( "User() - Empty UserGUID" );

            string hashedPassword = Crypt.HashStr256(password);

            hashedPassword = Crypt.HashStr256( userGUID.ToString("B").ToUpper() + hashedPassword );

            return hashedPassword;
        }

        #endregion

        /// <summary>
        /// A culture-sensitive string comparison, used by InitUserComboBox to order users by
        /// associate number.
        /// </summary>
        private static int CompareByAssociateNumber( User user1, User user2 )
        {
            return user1.AssociateNumber.CompareTo( user2.AssociateNumber );
        }

        #region User Combo Box Methods

        /// <summary>
        /// Defaults to no "All" row, using "All" as its text.
        /// </summary>
        static public void InitUserComboBox( DbConnection connection, ComboBox cb, bool displayOperatorName, bool ExcludeInactive )
        {
            InitUserComboBox( connection, cb, displayOperatorName, ExcludeInactive, false, "All" );
        }

        /// <summary>
        /// Uses "All" as the text of the optional extra row.
        /// </summary>
        static public void InitUserComboBox( DbConnection connection, ComboBox cb, bool displayOperatorName, bool ExcludeInactive, bool showAllOption )
        {
            InitUserComboBox( connection, cb, displayOperatorName, ExcludeInactive, showAllOption, "All" );
        }

        // ComboBox must have already been created, this routine just clears and reinitializes
        static public void InitUserComboBox( DbConnection connection, ComboBox cb, bool displayOperatorName, bool ExcludeInactive, bool showAllOption, string allOptionText )
        {
            // DataSource is cleared first because Items cannot be changed while the ComboBox is
            // bound.
            cb.DataSource = null;
            cb.Items.Clear();

            if( displayOperatorName )
                cb.DisplayMember = "AssociateNumber";
            else
                cb.DisplayMember = "Username";

            // Resolves to the UserGUID property, so SelectedValue gives the user's GUID, or
            // Guid.Empty for the "All" row.
            cb.ValueMember = recordIDFieldName;

            List<User> userList = FetchUserList( connection, ExcludeInactive );

            // Only the associate-number display is re-sorted. The username display keeps the order
            // returned by the stored procedure.
            if( displayOperatorName )
                userList.Sort( CompareByAssociateNumber );

            // The extra row is an unsaved User with Guid.Empty and the text placed in all three
            // display fields, so it shows the same text under either DisplayMember. It is inserted
            // after sorting so it stays first.
            if( showAllOption )
            {
                // insert blank record containing just the "all" option text
                User user = new User();
                user.UserGUID = Guid.Empty;
                user.username = allOptionText;
                user.FullName = allOptionText;
                user.AssociateNumber = allOptionText;
                userList.Insert( 0, user );
            }
            
            cb.DataSource = userList;
        }

        #endregion

        /// <summary>
        /// Finds an active user whose FullName compares below name when foward is true (using &lt;)
        /// or above it when foward is false (using &gt;). Only the operator is concatenated into
        /// the query; name is bound as a parameter. Without ORDER BY, the first row the database
        /// returns is used, and Guid.Empty means no row matched. The connection is always handed
        /// back to the factory in finally.
        /// </summary>
        private static Guid GetRandomUserGuid(IDbConnectionFactory factory, string name, bool foward)
        {
            string condition = ">";
            if (foward)
            {
                condition = "<";
            }
            string query = @"SELECT UserGuid 
            FROM Users
            WHERE Users.IsActive <> 0
            AND Users.FullName " + @condition + @" @RandomText";

            var connection = factory.CreateConnection();
            try 
            {
                var parameters = new Dictionary<string, object>();
                parameters.Add("RandomText", name);
                using(DbDataReader reader = GalnoBex.Data.ConnectionUtils.ExecuteDataReader(connection, null, query, parameters)) 
                {
                    if(reader.Read()) 
                    {
                        return GalnoBex.Data.ReaderUtils.ReadGuid(reader, "UserGuid");
                    }

                    return Guid.Empty;
                }
            } 
            finally 
            {
                factory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// Tries the &lt; direction with a random text, then the &gt; direction if that found
        /// nothing. Guid.Empty comes back only when neither comparison matches any active user.
        /// </summary>
        internal static Guid GetRandomUserGuid(IDbConnectionFactory factory)
        {
            string randomName = GalnoBex.RandomHelper.RandomExtension.GetRandomText("");

            var result = GetRandomUserGuid(factory, randomName, true);

            if (result == Guid.Empty) 
            {
                result = GetRandomUserGuid(factory, randomName, false);
            }

            return result;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Another name for RecordID. It is also the property the ComboBox ValueMember resolves to.
        /// </summary>
        public Guid UserGUID
        {
            get{ return RecordID; }
            set{ RecordID = value; }
        }

        public string Username
        {
            get { return username; }
            set { username = value; }
        }
        
        public string FullName
        {
            get { return fullName; }
            set { fullName = value; }
        }

        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string PassPhrase
        {
            get { return passPhrase; }
            set { passPhrase = value; }
        }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        /// <summary>
        /// Setting true also clears mustChange, and setting false leaves mustChange as it is. For
        /// example, with MustChange true, setting CannotChange to true turns MustChange off.
        /// </summary>
        public bool CannotChange
        {
            get { return cannotChange; }
            set
            {
                cannotChange = value;
                if( cannotChange )
                    mustChange = false;
            }
        }

        /// <summary>
        /// Mirror of CannotChange: setting true clears cannotChange, so the two flags are never
        /// both set through these properties.
        /// </summary>
        public bool MustChange
        {
            get { return mustChange; }
            set
            {
                mustChange = value;
                if( mustChange )
                    cannotChange = false;
            }
        }

        public string AssociateNumber
        {
            get { return associateNumber; }
            set { associateNumber = value; }
        }

        public AuthenticationType AuthenticationType
        {
            get { return authenticationType; }
            set { authenticationType = value; }
        }

        /// <summary>
        /// Survives saving and loading only when AuthenticationType is Windows.
        /// </summary>
        public string DomainName
        {
            get { return domainName; }
            set { domainName = value; }
        }

        public string MemberOfGroupName
        {
            get { return memberOfGroupName; }
            set { memberOfGroupName = value; }
        }

        public string DomainStatus
        {
            get { return domainStatus; }
            set { domainStatus = value; }
        }

        /// <summary>
        /// Identifies the built-in account by its GUID, not by its username or its group
        /// membership.
        /// </summary>
        public bool IsAdministrator
        {
            get { return RecordID.Equals( AdministratorGUID ); }
        }

        public bool IsGuest
        {
            get { return RecordID.Equals( GuestGUID ); }
        }

        #endregion 

        #region Construction

        /// <summary>
        /// User(Guid) chains here, so the table and key names are always set before RecordID is
        /// assigned.
        /// </summary>
        public User() : base()
        {
	    TableName       = tableName;
            RecordIDFieldName = recordIDFieldName;
        }

        #endregion
    }
}
