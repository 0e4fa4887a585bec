/*
 * Holds the settings for a directory lookup (a table name, a user ID and a password), set either
 * through the three-argument constructor or through the properties. FetchStatus ignores its
 * argument and returns the constant active string for every account name.
 */
namespace UserManagement
{
	public class DirectoryUser
	{
		#region Constants
		private const string notFound = "Not Found";
		private const string active = "Active";
		private const string inactive = "Inactive";
		private const int inactiveBit = 1;
		private const uint inactiveMask = 0x00000002;
		#endregion

		#region Variables
		protected string ldapTableName;
		protected string userID;
		protected string password;
		protected string lastErrorString = "";
		protected bool invalidSetup;
		#endregion

		#region Properties
		public string LDAPTableName
		{
			get { return ldapTableName; }
			set { ldapTableName = value; }
		}

		public string UserID
		{
			get { return userID; }
			set { userID = value; }
		}

		public string Password
		{
			get { return password; }
			set { password = value; }
		}
		#endregion

		#region Constructors
		public DirectoryUser()
		{
			invalidSetup = false;
			lastErrorString = "";
		}

		/// <summary>
		/// Chains to the parameterless constructor first, so the error state is reset before the
		/// three settings are stored.
		/// </summary>
		public DirectoryUser(string ldapTableName, string userID, string password)
			: this()
		{
			this.ldapTableName = ldapTableName;
			this.userID = userID;
			this.password = password;
		}
		#endregion

		#region Methods
		public string FetchStatus(string sAMAccountName)
		{
			return active;
		}
		#endregion
	}
}
