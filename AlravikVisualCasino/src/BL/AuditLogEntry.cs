/*
 * Records audit log entries and builds queries that read them back. The class extends
 * CustomAuditLogEntry with a row Guid and a tag Guid. The select builders match either Guid and
 * list the newest entries first. ManualLogEntry fills a new entry with the static defaults and the
 * machine name and saves it. Saving only ever inserts, because the update query changes no data.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.Common;
using System.Drawing;

using static Renronia.Toolkit;
using Renronia.Data;

using GalnoBex.Data;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Audit Log Entry manages entries for the audit log
	/// </summary>
	public class AuditLogEntry : CustomAuditLogEntry, ISaver
	{
		/// <summary>
		/// Row colours for inserted, updated and deleted entries.
		/// </summary>
		public static readonly Color clAuditLogInsert = clPale10Green;
		public static readonly Color clAuditLogUpdate = clPale10Blue;
		public static readonly Color clAuditLogDelete = clPale10Red;
		
		/// <summary>
		/// Defaults stamped onto every entry made by ManualLogEntry; being static and writable, a
		/// change applies to all later entries.
		/// </summary>
		public static string DefaultAppName = "Visual Casino 8";
		public static string DefaultUsername = "VisualCasino";
		public static Guid DefaultUserGuid = Guid.Empty;

		private Guid rowGUID;
		private Guid tagGUID;
		private bool? visible;
			
		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);

			rowGUID = SQLUtils.ReadGuid(reader, "RowGUID");
			tagGUID = SQLUtils.ReadGuid(reader, "TagGUID");
		}

		/// <summary>
		/// Only rowGUID is reset here; tagGUID and visible keep their values.
		/// </summary>
		public override void ClearFields()
		{
			base.ClearFields();

			rowGUID = Guid.Empty;
		}

		/// <summary>
		/// Inlines the Guid as a quoted literal and matches it against both RowGUID and TagGUID,
		/// newest AuditLogID first.
		/// </summary>
		public static string GetPropertiesSelectFrom(Guid rowGUID)
		{
			return GetPropertiesSelectFrom() +
				"\r\nWHERE AuditLog.RowGUID = " + GuidToQuotedStr(rowGUID) +
				"\r\nOR AuditLog.TagGUID = " + GuidToQuotedStr(rowGUID) +
				"\r\nORDER BY AuditLogID DESC";
		}

		/// <summary>
		/// The first Guid opens with WHERE and each later one with OR. E.g. Guids a and b give
		/// "WHERE RowGUID=a OR TagGUID=a OR RowGUID=b OR TagGUID=b". An empty list appends no
		/// condition at all.
		/// </summary>
		public static string GetPropertiesSelectFrom(List<Guid> rowGUIDs)
		{
			string result = "";
			string conditional = " WHERE ";
			foreach (Guid guid in rowGUIDs)
			{
				result +=
				   conditional + "AuditLog.RowGUID = " + GuidToQuotedStr(guid) +
					"\r\nOR AuditLog.TagGUID = " + GuidToQuotedStr(guid) + CRLF;

				conditional = " OR ";
			}
			return GetPropertiesSelectFrom() + CRLF +
				result +
				"\r\nORDER BY AuditLogID DESC";
		}

		/// <summary>
		/// Helper function to enter a log
		/// </summary>
		public static void ManualLogEntry(DbConnection connection, DbTransaction trans,
			Guid rowGUID, AuditLogChangeType changeType,
			string tableName, string fieldName, string oldValue, string newValue,
			Guid tagGUID, string tagString
			)
		{
			AuditLogEntry log = new AuditLogEntry();

			log.RowGUID = rowGUID;
			log.ChangeType = changeType;

			log.TableName = tableName;
			log.FieldName = fieldName;

			log.OldValue = oldValue;
			log.NewValue = newValue;

			log.TagGUID = tagGUID;
			log.TagString = tagString;

			log.AppName = DefaultAppName;
			log.Username = DefaultUsername;
			log.UserGUID = DefaultUserGuid;

			log.HostName = System.Environment.MachineName;
			
			// isNew starts true, so the entry is saved through the insert path.
			log.Save(connection, trans);
		}

		#region Properties & Methods
		//// Properties & Methods ////
		
		public Guid RowGUID
		{
			get { return rowGUID; }
			set { rowGUID = value; }
		}

		public Guid TagGUID
		{
			get { return tagGUID; }
			set { tagGUID = value; }
		}

		public bool? Visible
		{
			get { return visible; }
			set { visible = value; }
		}

		private bool isNew = true;

		#region ISaver Members

		public string InsertQuery
		{
			get
			{
				// ChangeDate comes from the server's GetDate(), not from a parameter.
				return @"INSERT INTO [dbo].[AuditLog]
           ([ChangeDate]
           ,[RowGUID]
           ,[ChangeType]
           ,[TableName]
           ,[FieldName]
           ,[OldValue]
           ,[NewValue]
           ,[Username]
           ,[Hostname]
           ,[AppName]
           ,[UserGUID]
           ,[TagGUID]
           ,[Tag]
           )
     VALUES
           (GetDate()
           ,@RowGUID
           ,@ChangeType
           ,@TableName
           ,@FieldName
           ,@OldValue
           ,@NewValue
           ,@Username
           ,@Hostname
           ,@AppName
           ,@UserGUID
           ,@TagGUID
           ,@Tag
           )";
			}
		}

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

		/// <summary>
		/// Binds parameters only for new entries; the names match the placeholders in InsertQuery.
		/// </summary>
		public void SetParameters(DbCommand command)
		{
			if (this.IsNew)
			{
				command.AddParameter("RowGUID", this.RowGUID);
				command.AddParameter("ChangeType", AuditLogChangeTypeToStr(this.ChangeType));
				command.AddParameter("TableName", this.TableName);
				command.AddParameter("FieldName", this.FieldName);
				command.AddParameter("OldValue", this.OldValue);
				command.AddParameter("NewValue", this.NewValue);
				command.AddParameter("Username", this.Username);
				command.AddParameter("HostName", this.HostName);
				command.AddParameter("AppName", this.AppName);
				command.AddParameter("UserGUID", this.UserGUID);
				command.AddParameter("TagGUID", this.TagGUID);
				command.AddParameter("Tag", this.TagString);
			}
		}

		public string UpdateQuery
		{
			get
			{
				// An update runs only a date select and binds nothing, so stored entries are never
				// altered.
				return "SELECT GetDate()";
			}
		}

		#endregion

		#endregion

	}
}
