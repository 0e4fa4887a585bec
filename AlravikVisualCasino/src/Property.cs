/*
 * Stores a property as a row in the Properties table, along with its license file kept as UTF-8
 * bytes. The static IsOldProperty flag is shared by all instances: SetPropertiesWithReader sets it
 * according to whether the license-server columns could be read, and AddFieldValues then writes
 * those columns only when the flag is false. Deleting a property first removes its SinSettings
 * rows, and CanDelete refuses while SinAlerts rows still use it. Static helpers check for
 * duplicate names and keep each user's default property as a user preference.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;
using System.IO;
using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino
{
  internal class Property : DbObject
  {
		private string propertyName;
		private DateTime creationDate;
		private bool isActive;
		private string propertyNameOnLicenseServer;
		private int customerID;
		
		// This is used by SIN Alert to find the number of seats for a property.
		private static Dictionary<Guid, int> propertySeats = new Dictionary<Guid, int>();
		/// <summary>
		/// Returns the one shared dictionary itself, so callers read and change it directly.
		/// </summary>
		public static Dictionary<Guid, int> PropertySeats { get { return propertySeats; } }
		
		public string PropertyName { get { return propertyName; } set { propertyName = value; } }
		public DateTime CreationDate { get { return creationDate; } set { creationDate = value; } }
		public bool IsActive { get { return isActive; } set { isActive = value; } }
		public string PropertyNameOnLicenseServer { get { return propertyNameOnLicenseServer; } set { propertyNameOnLicenseServer = value; } }
		public int CustomerID { get { return customerID; } set { customerID = value; } }
		
		public Guid PropertyGuid { get { return this.RecordID; } set { this.RecordID = value; } }
		
		/// <summary>
		/// A new instance is marked modified and not yet in the database, so saving it inserts a
		/// Properties row.
		/// </summary>
		public Property()
		{
			Clear();
			this.IsModified = true;
	    this.InDatabase = false;
			this.tableName = "Properties";
				this.recordIDFieldName = "PropertyGuid";
		}

		public override void Clear()
		{
			base.Clear();
			PropertyGuid = Guid.Empty;
			propertyName = "";
			isActive = true;
			// A cleared or new property takes the current local time as its creation date.
			creationDate = DateTime.Now;
			propertyNameOnLicenseServer = "";
			customerID = 0;
		}

		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("PropertyName", propertyName);
			values.AddFieldValue("IsActive", isActive);
			// The flag is static, so one read from a table without these columns stops every later
			// save from writing them until a later read succeeds.
			if (!IsOldProperty)
			{
				values.AddFieldValue("PropertyNameOnLicenseServer", PropertyNameOnLicenseServer);
				values.AddFieldValue("CustomerID", CustomerID);
			}
		}

		protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.DeleteChildren(con, tx, commitChanges);
			
			using (DbCommand cmd = con.CreateCommand())
			{
				cmd.Transaction = tx;
	    	// Runs after the base deletion, in the same transaction, so the settings rows roll
	    	// back together with the property.
	    	cmd.CommandText = @"DELETE SinSettings
WHERE SinSettings.PropertyGUID = " + SQLUtils.ToQuotedString(this.PropertyGuid);
				cmd.ExecuteNonQuery();
		  }	
		}

		public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
		{
			bool canDelete = true;
			noDeleteReason = "";
			string separator = "";
			using (DbCommand cmd = connection.CreateCommand())
			{
				 cmd.Transaction = transaction;
	       cmd.CommandText = @"SELECT Top 1 SinAlerts.SinAlertGUID 
FROM SinAlerts
WHERE SinAlerts.PropertyGUID = " + SQLUtils.ToQuotedString(this.PropertyGuid);
		    
		   using (DbDataReader reader = cmd.ExecuteReader())
		   {
		   	 // One matching alert is enough to block deletion. The separator lets further reasons
		   	 // be joined with CRLF, and noDeleteReason stays empty when deletion is allowed.
		   	 canDelete = canDelete && (reader.Read() == false);
		     if (canDelete == false)
		     {
		       noDeleteReason = noDeleteReason + separator + "There are SIN Alerts that are using this property";
		       separator = "\r\n";
		     }
		   }
		  }
		  return canDelete;
		}

		public static string GetPropertiesSelectFrom()
		{
			// Selects all columns so that SetPropertiesWithReader can find each field by name.
			string text = @"SELECT Properties.*
FROM Properties";
			return text;
		}

        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string propertyName, Guid propertyGuid)
        {
           // An empty Guid means a property not yet saved, so it is compared against every row.
           // Otherwise its own row is left out, which lets a property keep its own name when it is
           // saved again.
           string propertyGuidPart = "AND PropertyGUID <> " + SQLUtils.ToQuotedString( propertyGuid );
           if (Guid.Empty.Equals(propertyGuid)) {
           	  propertyGuidPart = "";
           }
           using (DbCommand cmd = connection.CreateCommand())
           {
	         cmd.Transaction = trans;
	         cmd.CommandText = @"SELECT * FROM Properties
WHERE PropertyName = @PropertyName
"+ propertyGuidPart;
	         // A null name is searched as an empty name.
	         ConnectionUtils.AddParameter(cmd, "PropertyName", propertyName ?? "");
		     using (DbDataReader reader = cmd.ExecuteReader())
		     {
		      	return reader.Read();
		     }
		    }
        }

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
			base.SetPropertiesWithReader(reader);
			
			this.propertyName = SQLUtils.ReadString(reader, "PropertyName");
			this.isActive = SQLUtils.ReadLogicalInt(reader, "IsActive");
			this.creationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
			// Added for RMS. If the store procedures still run against the old database, these will not be read properly.
			try
			{
				this.PropertyNameOnLicenseServer = SQLUtils.ReadString(reader, "PropertyNameOnLicenseServer");
				this.CustomerID = SQLUtils.ReadInt(reader, "CustomerID");
				IsOldProperty = false;
			} catch {
				this.PropertyNameOnLicenseServer = "";
				this.CustomerID = 0;
				IsOldProperty = true;
			}
		}

		public static bool IsOldProperty = false;
		public override string ToString()
		{
			// Any property with an empty Guid, such as a new or cleared one, shows as "Default"
			// whatever its name is.
			if (Guid.Empty.Equals(this.PropertyGuid)) {
				return "Default";
			}
			return this.propertyName;
		}

		public static void SetPropertyPreference(DbConnection connection, Guid userGuid, Guid propertyGuid)
		{
			// An empty Guid is ignored, so the stored preference stays as it was.
			if (propertyGuid.Equals(Guid.Empty)) {
				return;
			}
			UserPreferenceDb.SetUserPreference(connection, userGuid, "DefaultProperty", propertyGuid.ToString());
		}
		
		public static Guid GetPropertyPreference(DbConnection connection, Guid userGuid)
		{
			string propertyGuid = UserPreferenceDb.GetUserPreference(connection, userGuid, "DefaultProperty");
			// An empty or whitespace-only preference means no default and gives Guid.Empty. A
			// non-empty text that is not a Guid makes the Guid constructor throw.
			if (propertyGuid.Trim() != "") {
				return new Guid(propertyGuid);
			}
			return Guid.Empty;
		}

        /// <summary>
        /// Stores the encoded property file, but only if the property has none yet.
        /// </summary>
        /// <param name="encodedFile"></param>
        internal void TransferEncodedFile(DbConnection connection, DbTransaction trans, string encodedFile)
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			// Only writes when LicenseFile is still NULL. In that case it also clears DeactiveDate
			// and stamps LicenseUpdateDate with the server time; otherwise the update changes no
			// row.
			byte[] input = System.Text.Encoding.UTF8.GetBytes(encodedFile);
			parameters.Add("LicenseFile", input);
            parameters.Add("PropertyGuid", this.PropertyGuid);
            string query = @"
    UPDATE Properties
    SET LicenseFile = @LicenseFile,
    DeactiveDate = NULL,
    LicenseUpdateDate = GetDate()
    WHERE Properties.PropertyGuid = @PropertyGuid    
    AND Properties.LicenseFile IS NULL
";
		    ConnectionUtils.ExecuteNonQuery( connection, trans, query, parameters );
		}

        internal void WriteEncodedFile(DbConnection connection, DbTransaction trans, string encodedFile)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            byte[] input = System.Text.Encoding.UTF8.GetBytes(encodedFile);
            parameters.Add("LicenseFile", input);
            parameters.Add("PropertyGuid", this.PropertyGuid);
            // Same update as TransferEncodedFile but without the NULL check, so it always
            // overwrites the stored file.
            string query = @"
    UPDATE Properties
    SET LicenseFile = @LicenseFile,
    DeactiveDate = NULL,
    LicenseUpdateDate = GetDate()
    WHERE Properties.PropertyGuid = @PropertyGuid    
";
            ConnectionUtils.ExecuteNonQuery(connection, trans, query, parameters);
        }

        /// <summary>
        /// Gets the encoded property file by converting the Byte array back into a string.
        /// </summary>
        /// <returns></returns>
        internal string GetEncodedFile(DbConnection connection, DbTransaction trans)
        {
			Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("PropertyGuid", this.PropertyGuid);
            string encodedFile = "";
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(connection, trans, "SELECT LicenseFile FROM Properties WHERE PropertyGuid = @PropertyGuid", parameters))
			{
				if (reader.Read())
				{
					MemoryStream stream = new MemoryStream( ReaderUtils.ReadBlob(reader, "LicenseFile"));
				    // StreamReader detects a byte order mark and otherwise reads UTF-8, which
				    // matches the bytes written by Encoding.UTF8.GetBytes. When no row matches,
				    // the method returns an empty string.
				    using (StreamReader sr = new StreamReader(stream, true))
				    {
						encodedFile = sr.ReadToEnd();
				    }
				}
				else
				{	
					encodedFile = "";
				}	
	          }	
            return encodedFile;
        }

        
	}
}
