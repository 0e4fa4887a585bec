/*
 * Loads the directory settings from system configuration storage when constructed, and writes them
 * back with WriteValues through the connection factory that the object keeps. The password is
 * stored encrypted with the supplied key, or as plain text when the key is empty. The constructor
 * decrypts and WriteValues encrypts under that same rule. Each of the two opens its own connection
 * and returns it to the factory in a finally block.
 */
using System;
using System.Data.Common;

using Renronia.Cryptography;
using Renronia.Data;

namespace UserManagement
{
	public class SystemConfigurationDirectoryUser : DirectoryUser
	{
		#region Variables
		private IDbConnectionFactory factory;
		private string encryptionKey;
		private string defaultDomain;
		#endregion

		#region Properties
		public string DefaultDomain
		{
			get { return defaultDomain; }
			set { defaultDomain = value; }
		}
		#endregion

		#region Constructors
		public SystemConfigurationDirectoryUser(IDbConnectionFactory connectionFactory, string encryptionKey)
		{
			factory = connectionFactory;
			this.encryptionKey = encryptionKey;

			DbConnection connection = connectionFactory.CreateConnection();

			try
			{
				string encryptedPassword;

				// All three required settings must be read successfully. The && short-circuits, so
				// a failed read skips the keys after it. On any failure every field, including the
				// default domain, is set to empty.
				if (SystemConfiguration.ReadValue(connection, "LDAPTableName", out ldapTableName) &&
					SystemConfiguration.ReadValue(connection, "ActiveDirectoryUserName", out userID) &&
					SystemConfiguration.ReadValue(connection, "ActiveDirectoryPassword", out encryptedPassword))
				{
					// The result of this read is not checked, so a missing default domain does not
					// send the constructor to the empty branch.
					SystemConfiguration.ReadValue(connection, "DefaultDomain", out defaultDomain);

					// A key of only whitespace counts as no key here, so the stored value is taken
					// as the password without decrypting.
					if (!encryptionKey.Trim().Equals(""))
					{
						password = Crypt.DecryptString(encryptedPassword, encryptionKey);
					}
					else
					{
						password = encryptedPassword;
					}
				}
				else
				{
					ldapTableName = string.Empty;
					userID = string.Empty;
					password = string.Empty;
					defaultDomain = string.Empty;
				}
			}
			finally
			{
				connectionFactory.DisposeConnection(connection);
			}
		}
		#endregion

		#region Methods
		public void WriteValues()
		{
			DbConnection connection = factory.CreateConnection();

			try
			{
				SystemConfiguration.WriteValue(connection, "LDAPTableName", ldapTableName);
				SystemConfiguration.WriteValue(connection, "ActiveDirectoryUserName", userID);
				SystemConfiguration.WriteValue(connection, "DefaultDomain", defaultDomain);

				if (encryptionKey != "")
				{
					string encryptedPassword = Crypt.EncryptString(password, encryptionKey);
					SystemConfiguration.WriteValue(connection, "ActiveDirectoryPassword", encryptedPassword);
				}
				else
				{
					SystemConfiguration.WriteValue(connection, "ActiveDirectoryPassword", password);
				}
			}
			finally
			{
				factory.DisposeConnection(connection);
			}
		}
		#endregion
	}
}
