using System;
using System.Data;
using System.Text;
using System.Collections;
using System.Data.SqlClient;
using System.Data.Common;
using Renronia.Data;
using Renronia.Cryptography;
using Renronia.Security;

namespace Renronia.Depricated
{
    /// <summary>
    /// Handles users in the users table.
    /// </summary>
    public class User : DbObject
    {
        /// <summary>
        /// Maximum lengths passed with the matching columns in AddFieldValues.
        /// </summary>
        public static int FLEN_UserName = 35;
        public static int FLEN_FullName = 70;
        public static int FLEN_Passphrase = 100;

        #region Class Members

        string userName; // maps to database column "Username" type "char"
        string fullName; // maps to database column "FullName" type "varchar"
        string passphrase; // maps to database column "Passphrase" type "char"
        bool cannotChange; // maps to database column "CannotChange" type "int"
        bool mustChange; // maps to database column "MustChange" type "int"
        bool userInactive; // maps to database column "UserInactive" type "int"

        #endregion

        #region Class Properties

        /// <summary>
        /// Alias for the base RecordID; setting either one changes both.
        /// </summary>
        public Guid UserGUID
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        public string FullName
        {
            get { return fullName; }
            set { fullName = value; }
        }

        public string Passphrase
        {
            get { return passphrase; }
            set { passphrase = value; }
        }

        public bool CannotChange
        {
            get { return cannotChange; }
            set { cannotChange = value; }
        }

        public bool MustChange
        {
            get { return mustChange; }
            set { mustChange = value; }
        }

        public bool UserInactive
        {
            get { return userInactive; }
            set { userInactive = value; }
        }

        #endregion

        #region Constructor

        public User()
            : base()
        {
            // Tells the base DbObject which table and key column to use; the key name must match
            // the column read in SetPropertiesWithReader.
            TableName = "Users";
            RecordIDFieldName = "UserGUID";
        }

        #endregion

        #region Class Methods

        /// <summary>
        /// Attempts to login the user.
        /// </summary>
        /// <returns>A User if the user and passphrase passed are correct, null otherwise.</returns>
        [Obsolete("Use other DoLogin call and pass in forcePassUpper", false)]
        static public User DoLogin(SqlConnection con, string userName, string passphrase)
        {
            // Keeps the older behaviour of upper-casing the passphrase before hashing.
            return DoLogin(con, userName, passphrase, true);
        }

        /// <summary>
        /// Attempts to login the user.
        /// </summary>
        /// <param name="forcePassUpper">when true will force the passphrase to uppercase</param>
        /// <returns>A User if the user and passphrase passed are correct, null otherwise.</returns>
        static public User DoLogin(SqlConnection con, string userName, string passphrase, bool forcePassUpper)
        {
            // find the user with that name
            string rowSourceSQL = GetPropertiesSelectFrom(null) + "\nWHERE UserName = @UserName";
            SqlCommand cmd = new SqlCommand(rowSourceSQL, con);
            // A null name is sent as DBNull, and UserName = NULL matches no row, so a null name
            // returns null before GetPasswordHash could call ToUpper on it.
            cmd.Parameters.AddWithValue("@UserName", (object)userName ?? DBNull.Value);
            SqlDataReader reader = cmd.ExecuteReader();

            // The finally closes the reader on every return path, including the early null
            // returns.
            try
            {
                // was the user found?
                if (!reader.Read())
                    return null;
                // When several rows share the name, only the first is used.
                User userObj = new User();
                userObj.SetPropertiesWithReader(reader);

                // check the passphrase
                string encryptedPass = GetPasswordHash(userName, passphrase, forcePassUpper);
                // Compares hash strings ordinally and case-sensitively. The hash is built from the
                // name as the caller typed it, upper-cased, not from the stored value.
                if (!encryptedPass.Equals(userObj.Passphrase))
                    return null;

                // the user and pass are ok return the user
                return userObj;
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Attempts to login the user against the domain, or against the stored
        /// passphrase when the user is flagged as offline.
        /// </summary>
        /// <returns>A User if the user and passphrase passed are correct, null otherwise.</returns>
        static public User DoDomainLogin(SqlConnection con, string domain, string userName, string passphrase)
        {
            // find the user with that name
            string rowSourceSQL = GetPropertiesSelectFrom(null) + "\nWHERE UserName = @UserName";
            SqlCommand cmd = new SqlCommand(rowSourceSQL, con);
            cmd.Parameters.AddWithValue("@UserName", (object)userName ?? DBNull.Value);
            SqlDataReader reader = cmd.ExecuteReader();

            try
            {
                // was the user found?
                if (!reader.Read())
                    return null;
                User userObj = new User();
                userObj.SetPropertiesWithReader(reader);

                // Offline users are checked against the stored hash with forcePassUpper false, so
                // passphrase case matters. All other users are checked only by the domain, and
                // their stored passphrase is ignored.
                if (SQLUtils.ReadLogicalInt(reader, "IsOffline"))
                {
                    // var to hold the encrypted password
                    string encryptedPass = GetPasswordHash(userName, passphrase, false);

                    // check the passphrase
                    if (!encryptedPass.Equals(userObj.Passphrase))
                        return null;

                    // the user and pass are ok return the user
                    return userObj;
                }
                else
                {
                    string errorMessage;
                    // The reason for a failed domain login is dropped; the caller only sees null.
                    if (!ActiveDirectory.Login(domain, userName, passphrase, out errorMessage))
                        return null;

                    // the user and pass are ok return the user
                    return userObj;
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Hashes the user name and password using the same hashing algorithm
        /// that the server is using.
        /// </summary>
        /// <returns>
        /// The hash of the upper-cased user name and passphrase.
        /// </returns>
        [Obsolete("Use other GetPasswordHash call and pass in forcePassUpper", false)]
        public static string GetPasswordHash(string userName, string passphrase)
        {
            return GetPasswordHash(userName, passphrase, true);
        }

        /// <summary>
        /// Hashes the user name and password using the same hashing algorithm
        /// that the server is using.
        /// </summary>
        /// <param name="forcePassUpper">when true will convert the passphrase to upper case</param>
        /// <returns>
        /// The hash of the upper-cased user name and the passphrase.
        /// </returns>
        public static string GetPasswordHash(string userName, string passphrase, bool forcePassUpper)
        {
            // Example: "ann" and "pw1" hash "ANNPW1" when forcePassUpper is true and "ANNpw1" when
            // false. ToUpper follows the current culture, so the same input can hash differently
            // under another culture. A null userName throws, and so does a null passphrase when
            // forcePassUpper is true. With false, a null passphrase concatenates as empty.
            return forcePassUpper ? Crypt.HashStr(userName.ToUpper() + passphrase.ToUpper()) :
                                    Crypt.HashStr(userName.ToUpper() + passphrase);
        }

        #endregion

        #region IDataHelper Members

        public static string GetPropertiesSelectFrom(int? maxResults)
        {
            // With null this gives "SELECT Users.*\n\nFROM Users\n"; the trailing newline lets
            // callers append a WHERE clause directly.
            return GetPropertiesSelect(maxResults) + "\n" +
                   GetPropertiesFrom();
        }
        public static string GetPropertiesSelect(int? maxResults)
        {
            // Example: null gives "SELECT"; 10 gives "SELECT TOP 10".
            string sb = (maxResults == null) ? "SELECT" :
                                               "SELECT TOP " + maxResults.Value.ToString();
            return sb + " Users.*\n";
        }
        public static string GetPropertiesFrom()
        {
            return "FROM Users\n";
        }

        /// <summary>
        /// The base runs first, so values set here win over any the base read. Column names must
        /// match those written in AddFieldValues.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            // chain up to parent type
            base.SetPropertiesWithReader(reader);

            // get variables from base datatype
            UserGUID = SQLUtils.ReadGuid(reader, "UserGUID");
            UserName = SQLUtils.ReadString(reader, "Username");
            FullName = Toolkit.ReadNullableString(reader, "FullName");
            Passphrase = Toolkit.ReadNullableString(reader, "Passphrase");
            CannotChange = SQLUtils.ReadLogicalInt(reader, "CannotChange");
            MustChange = SQLUtils.ReadLogicalInt(reader, "MustChange");
            UserInactive = SQLUtils.ReadLogicalInt(reader, "UserInactive");
        }

        /// <summary>
        /// The base adds its values first; the three string columns are limited by the FLEN_
        /// lengths.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            // chain up to parent type
            base.AddFieldValues(values);

            // add all the variables from here
            values.AddFieldValue("UserGUID", UserGUID);
            values.AddFieldValue("Username", UserName, FLEN_UserName);
            values.AddFieldValue("FullName", FullName, FLEN_FullName);
            values.AddFieldValue("Passphrase", Passphrase, FLEN_Passphrase);
            values.AddFieldValue("CannotChange", CannotChange);
            values.AddFieldValue("MustChange", MustChange);
            values.AddFieldValue("UserInactive", UserInactive);
        }

        #endregion

        /// <summary>
        /// Strings are reset to empty rather than null; UserGUID stays as the base Clear leaves it.
        /// </summary>
        public override void Clear()
        {
            // chain up to parent type
            base.Clear();

            UserName = "";
            FullName = "";
            Passphrase = "";
            CannotChange = false;
            MustChange = false;
            UserInactive = false;
        }

        static public string GetPermissionString(DbConnection connection, Guid userGuid)
        {
            // get the permission string
            string sql = @"SELECT Users.Permissions FROM Users 
WHERE Users.UserGuid = " + userGuid.ToQuotedString();

            // The GUID is embedded in the SQL text rather than passed as a parameter.
            DbCommand com = connection.CreateCommand();
            com.CommandText = sql;

            // Execute the reader and progammatically process the hierarchy.
            DbDataReader reader = com.ExecuteReader();

            // An unknown user gives an empty string rather than null.
            try
            {
                // if nothing found
                if (!reader.Read())
                    return "";
                else
                    return SQLUtils.ReadString(reader, "Permissions");
            }
            finally
            {
                // close the reader
                reader.Close();
            }
        }
        
        /// <summary>
        /// Function to determine if the supplied permission string has the
        /// supplied permission enabled.
        /// </summary>
        static public bool HasPermission(string permissionString, int permission)
        {
            // base64 decode the resulting string;
            byte[] permBytes = Convert.FromBase64String(permissionString);

            // decrypt the permission bytes
            byte[] decryptedBytes = Cast128.Decrypt(permBytes, "PERMISSION_KEY_PLACEHOLDER");

            // get the decrypted bits into a string
            string s = Encoding.Default.GetString(decryptedBytes);

            // trim the end
            s = s.TrimEnd(new char[] { '\0' });

            // convert the string back into bits
            decryptedBytes = Convert.FromBase64String(s);

            // get a bit array
            BitArray bits = new BitArray(decryptedBytes);

            // swap the bits
            bits = BytesAndBits.SwapBits(bits);

            // make sure we're not asking for a permission greater than
            // what we have
            if (bits.Count > permission)
                return bits.Get(permission);
            else
                return false;
        }

        /// <summary>
        /// Reads the stored string and decodes it on every call; nothing is cached.
        /// </summary>
        static public bool HasPermission(DbConnection connection, Guid userGuid, int permission)
        {
            string sPermStr = GetPermissionString(connection, userGuid);
            // Outer Base64 is decoded first; invalid text throws FormatException. Trailing NUL
            // characters are trimmed before the second Base64 decode, because that decode rejects
            // them. Encoding.Default is the system code page on .NET Framework and UTF-8 on .NET
            // Core. A permission at or beyond the bit count returns false; with 2 bytes there are
            // 16 bits, so 16 returns false. A negative permission makes Get throw
            // ArgumentOutOfRangeException.
            return HasPermission(sPermStr, permission);
        }
    }
}
