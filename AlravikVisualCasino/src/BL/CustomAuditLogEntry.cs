/*
 * Holds one AuditLog row joined to Users, describing a single field change, and formats its names
 * for display. GetPropertiesSelectFrom supplies the query whose columns SetPropertiesWithReader
 * expects, including the SoftwareUsername and SoftwareFullname aliases from the left join. The
 * change type is stored as text and converted by the two enum helpers, which throw on any unknown
 * value. NiceFieldName and NiceTableName split camel-case names into words each time they are
 * read. The static SaveContext methods run stored procedures on a given connection.
 */
using System;
using System.Data.Common;
using Renronia;
using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
	public class CustomAuditLogEntry
	{
		private DateTime changeDate;
		private AuditLogChangeType changeType;
		private string tableName;
		private string fieldName;
		private string oldValue;
		private string newValue;
		private bool oldValueIsNull;
		private bool newValueIsNull;
		private string sqlUsername;
		private Guid userGUID;
		private string tagString;
		private string hostName;
		private string appName;

		protected const string CRLF = "\r\n";
		public string Username;
		public string Fullname;
		/// <summary>
		/// Start as copies of the raw values when a row is loaded; as public fields they can be
		/// replaced afterwards with other display text.
		/// </summary>
		public string NiceOldValue;
		public string NiceNewValue;

		/// <summary>
		/// Inserts a space wherever a lowercase letter is followed by an uppercase one, then
		/// removes each spelling of GUID. Example: "CameraGUID" becomes "Camera GUID" and then
		/// "Camera ", keeping the trailing space; "IsActive" becomes "Is Active". A null fieldName
		/// throws.
		/// </summary>
		private string GetNiceFieldName()
		{
			string result = "";

			for(int i = 0;i <= fieldName.Length - 1;i++)
			{
				result += fieldName[i];

				if(i < fieldName.Length - 1)
				{
					char currChar = fieldName[i];
					char nextChar = fieldName[i + 1];

					if(char.IsLower(currChar) == true && char.IsUpper(nextChar) == true)
						result += " ";
				}
			}

			result = result.Replace("GUID", "");
			result = result.Replace("Guid", "");
			result = result.Replace("guid", "");

			return result;
		}

		/// <summary>
		/// Splits words the same way and then drops the last character. Example: "DailyLogCameras"
		/// becomes "Daily Log Cameras" and then "Daily Log Camera".
		/// </summary>
		private string GetNiceTableName()
		{
			string result = "";

			for(int i = 0;i <= tableName.Length - 1;i++)
			{
				result += tableName[i];
				
				if(i < tableName.Length - 1)
				{
					char currChar = tableName[i];
					char nextChar = tableName[i + 1];

					if(char.IsLower(currChar) == true && char.IsUpper(nextChar) == true)
						result += " ";
				}
			}

			// The guard keeps an empty name from calling Remove(-1), which would throw.
			if(result.Length > 0)
				result = result.Remove(result.Length - 1);

			return result;
		}

		//---------------------------------------------------------------------------------------
		//
		// SetPropertiesWithReader
		//
		//---------------------------------------------------------------------------------------
		public virtual void SetPropertiesWithReader(DbDataReader reader)
		{
			ChangeDate = SQLUtils.ReadDateTime(reader, "ChangeDate");
			// An unknown ChangeType string throws here, stopping the load partway through.
			ChangeType = StrToAuditLogChangeType(SQLUtils.ReadString(reader, "ChangeType"));
			TableName = SQLUtils.ReadString(reader, "TableName");
			FieldName = SQLUtils.ReadString(reader, "FieldName");

			// A database null is stored as "" with its flag set, so the flags are the only way to
			// tell null from an empty string. A non-string column value fails the string cast.
			object oldValObj = reader["OldValue"];

			if(object.Equals(oldValObj, DBNull.Value) == true)
			{
				oldValue = "";
				oldValueIsNull = true;
			}
			else
			{
				oldValue = (string)oldValObj;
				oldValueIsNull = false;
			}

			object newValObj = reader["NewValue"];

			if(object.Equals(newValObj, DBNull.Value) == true)
			{
				newValue = "";
				newValueIsNull = true;
			}
			else
			{
				newValue = (string)newValObj;
				newValueIsNull = false;
			}

			NiceOldValue = oldValue;
			NiceNewValue = newValue;
			
			SQLUsername = SQLUtils.ReadString(reader, "Username");
			UserGUID	= SQLUtils.ReadGuid(reader, "UserGUID");
			Username	= SQLUtils.ReadString(reader, "SoftwareUsername");
			Fullname	= SQLUtils.ReadString(reader, "SoftwareFullname");
			TagString	= SQLUtils.ReadString(reader, "Tag");
			HostName	= SQLUtils.ReadString(reader, "HostName");
			AppName		= SQLUtils.ReadString(reader, "AppName");
		}
		
		//---------------------------------------------------------------------------------------
		//
		// ClearFields
		//
		//---------------------------------------------------------------------------------------
		public virtual void ClearFields()
		{
			// Resets the fields listed here; the two null flags, TagString, AppName and the Nice
			// values keep their current contents.
			ChangeDate = DateTime.MinValue;
			ChangeType = AuditLogChangeType.Insert;
			TableName = "";
			FieldName = "";
			OldValue = "";
			NewValue = "";
			SQLUsername = "";
			UserGUID = Guid.Empty;
			Username = "";
			Fullname = "";
			HostName = "";
		}

		//---------------------------------------------------------------------------------------
		//
		// GetPropertiesSelectFrom
		//
		//---------------------------------------------------------------------------------------
		public static string GetPropertiesSelectFrom()
		{
			// A limit of 0 means the query has no TOP clause.
			return GetPropertiesSelectFrom(0);
		}

		/// <summary>
		/// Any maxRows of 0 or less gives a plain SELECT; 25 gives "SELECT TOP 25". The LEFT JOIN
		/// keeps audit rows that have no matching user, and for those the software user columns are
		/// null.
		/// </summary>
		public static string GetPropertiesSelectFrom(int maxRows)
		{
			string result;
			
			if(maxRows <= 0)
				result = "SELECT";
			else
				result = "SELECT TOP " + maxRows;
			
			result += 
@"
	AuditLog.*, 
		Users.Username AS SoftwareUsername,
		Users.Fullname AS SoftwareFullname
FROM AuditLog
	LEFT JOIN Users 
	ON AuditLog.UserGUID = Users.UserGUID";

			return result;
		}
		
		//---------------------------------------------------------------------------------------
		//
		// SaveContextUsername - run the sql command that sets the current context
		// var apparently to the username of the person currently logged into this system. 
		//
		//---------------------------------------------------------------------------------------
		public static void SaveContextUsername(DbConnection connection, string username)
		{
			// Sends the username as a parameter, with null turned into an empty string. No
			// transaction is set on the command.
			using(DbCommand cmd = connection.CreateCommand())
			{
				cmd.CommandText = "EXECUTE SaveContextUsername @Username = @Username";
				ConnectionUtils.AddParameter(cmd, "Username", username ?? "");
				cmd.ExecuteNonQuery();
			}
		}

		public static void SaveContextUserGUID(DbConnection connection, Guid userGUID)
		{
			string cmd;
			// The GUID is placed in the command text as a quoted string built by Toolkit, not
			// passed as a parameter.
			cmd = "EXECUTE SaveContextUserGUID @UserGUID = " + Toolkit.GuidToQuotedStr(userGUID);
			ADOHelper.ExecuteNonQuery(connection, cmd);
		}

		//---------------------------------------------------------------------------------------
		//
		// AuditLogChangeType Enumeration Helper
		//
		//---------------------------------------------------------------------------------------
		public static string AuditLogChangeTypeToStr(AuditLogChangeType value)
		{
			// These strings must exactly match the ones StrToAuditLogChangeType accepts, including
			// "READED", or entries written with one cannot be read back with the other.
			switch(value)
			{
				case AuditLogChangeType.Insert:
					return "INSERTED";

				case AuditLogChangeType.Update:
					return "UPDATED";

				case AuditLogChangeType.Delete:
					return "DELETED";

				case AuditLogChangeType.Read:
					return "READED";

				default:
					throw(new ArgumentException("Unknown AuditLogChangeType enumeration value \"" + value.ToString() + "\"", "value"));
			}
		}

		public static AuditLogChangeType StrToAuditLogChangeType(string value)
		{
			// The match is exact and case-sensitive, so "updated" or "UPDATED " with a trailing
			// space throws.
			switch(value)
			{
				case "INSERTED":
					return AuditLogChangeType.Insert;

				case "UPDATED":
					return AuditLogChangeType.Update;

				case "DELETED":
					return AuditLogChangeType.Delete;

				case "READED":
					return AuditLogChangeType.Read;

				default:
					throw new Exception("Unknown audit log change type \"" + value + "\"");
			}
		}

		//---------------------------------------------------------------------------------------
		//
		// ADO.NET Properties
		//
		//---------------------------------------------------------------------------------------
		public DateTime ChangeDate 
		{
			get{return changeDate;}
			set{changeDate = value;}
		}

		public AuditLogChangeType ChangeType  
		{
			get{return changeType;}
			set{changeType = value;}
		}

		public string TableName 
		{
			get{return tableName;}
			set{tableName = value;}
		}
		
		public string FieldName 
		{
			get{return fieldName;}
			set{fieldName = value;}
		}
		
		public string OldValue 
		{
			get{return oldValue;}
			set{oldValue = value;}
		}
		
		public string NewValue
		{
			get{return newValue;}
			set{newValue = value;}
		}
		
		public bool OldValueIsNull 
		{
			get{return oldValueIsNull;}
			set{oldValueIsNull = value;}
		}

		public bool NewValueIsNull 
		{
			get{return newValueIsNull;}
			set{newValueIsNull = value;}
		}

		public string SQLUsername 
		{
			get{return sqlUsername;}
			set{sqlUsername = value;}
		}
		
		public Guid UserGUID 
		{
			get{return userGUID;}
			set{userGUID = value;}
		}

		public string TagString 
		{
			get{return tagString;}
			set{tagString = value;}
		}

		public string HostName
		{
			get{return hostName;}
			set{hostName = value;}
		}

		public string AppName 
		{
			get{return appName;}
			set{appName = value;}
		}

		/// <summary>
		/// Recomputed on every read; the result is not cached.
		/// </summary>
		public string NiceFieldName
		{
			get{return GetNiceFieldName();}
		}

		public string NiceTableName
		{
			get{return GetNiceTableName();}
		}
	}
}
