using System;
using System.DirectoryServices;
using System.Security;
using System.Data.OleDb;
using System.Data.Common;

namespace Renronia.Security {
	public class ActiveDirectory
	{
		/// <summary>
		/// The connection is opened before it is returned; the caller owns it and must close it.
		/// </summary>
		public static OleDbConnection CreateActiveDirectoryConnection(string userName, string password)
		{
			string connectionString= 
				"Provider=ADsDSOObject;Password=" + 
				password + 
				";User ID=" + 
				userName + 
				";Encrypt Password=True;Mode=Read;Bind Flags=0;ADSI Flag=-2147483648";
			OleDbConnection conn = new OleDbConnection(connectionString);
			conn.Open();
			return conn;
		}

		public static bool Login(string domain, string userName, 
			string password, out string errorString)
		{
			//	Initialize the output parameter to a safe value:
			errorString="";

			// Log in using ADSI: bind with the given credentials
			string domainAndUserName = "LDAP://" + domain;
			// DirectoryEntry binds lazily, so bad credentials surface as an exception at FindOne
			// and end up in errorString.
			DirectoryEntry entry = new DirectoryEntry(domainAndUserName,
				userName, password);
			entry.AuthenticationType = AuthenticationTypes.Secure;
			DirectorySearcher findUsers = new DirectorySearcher(entry);
			// Search this level only, not subtrees
			findUsers.SearchScope = SearchScope.OneLevel;
			try 
			{
				// With no filter set, the searcher's default matches any object one level below
				// the bound root.
				SearchResult foundUser = findUsers.FindOne();
				// If user not found, return false
				if (foundUser == null) 
				{
					errorString = "Invalid username or password.";
					return false;
				}
				return true;
			}
			catch (Exception ex) 
			{
				errorString = ex.Message;
				return false;
			}
		}
	}
}
