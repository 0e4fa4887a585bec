/*
 * Represents a named recovery or loss type with an active flag, stored as a DbObject in table
 * RecoveryTypes and keyed by RecoveryTypeGUID. Lists come from the FetchRecoveryTypes stored
 * procedure and feed InitRecoveryTypeComboBox, which puts an unsaved entry ahead of them. The
 * instance CanDelete forwards its own RecordID to the static check, which runs the
 * CanDeleteRecoveryType procedure in the caller's transaction. IsDuplicate checks names against
 * other rows, and GenerateNew saves a new active row named "New Recovery or Loss Type" plus the
 * next free number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;
using GalnoBex.Controls;
using GalnoBex.Data;

using Renronia;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
	public class RecoveryType : Renronia.Data.DbObject
	{
		public const int FLEN_RecoveryTypeName = 50;

		public RecoveryType()
		{
			TableName = "RecoveryTypes";
			RecordIDFieldName = "RecoveryTypeGUID";
		}

		private String recoveryTypeName;
		private bool isActive;

		public Guid RecoveryTypeGUID
		{
			get { return RecordID; }
			set { RecordID = value; }
		}

		public String RecoveryTypeName
		{
			get { return recoveryTypeName; }
			set { recoveryTypeName = value; }
		}

		public bool IsActive
		{
			get { return isActive; }
			set { isActive = value; }
		}

		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			RecoveryTypeName = reader.ReadString("RecoveryTypeName");
			IsActive = reader.ReadLogicalInt("IsActive");
		}

		public override void Clear()
		{
			base.Clear();
			RecoveryTypeName = "";
			IsActive = true;
		}

		/// <summary>
		/// Passes this object's RecordID to the static overload below, keeping the caller's
		/// transaction.
		/// </summary>
		public override bool CanDelete(DbConnection connection, DbTransaction transaction, out string noDeleteReason)
		{
			return CanDelete(connection, transaction, RecordID, out noDeleteReason);
		}

		public static string GetPropertiesSelectFrom(int? maxResults)
		{
			return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
		}

		public static string GetPropertiesSelect(int? maxResults)
		{
			string ret = "SELECT";
			if (maxResults.HasValue)
			{
				ret = "SELECT TOP " + maxResults.Value.ToString();
			}
			ret += " RecoveryTypes.*\n";
			return ret;
		}

		public static string GetPropertiesFrom()
		{
			string ret =
				"FROM RecoveryTypes\n";
			return ret;
		}

		/// <summary>
		/// Fetches the list of names from the stored procedure.
		/// </summary>
		public static List<RecoveryType> FetchRecoveryTypeList(DbConnection connection, DbTransaction tx, bool activeOnly,
			Guid forceIncludeRecoveryTypeGUID)
		{
			var ret = new List<RecoveryType>();
			DbCommand cmd = connection.CreateCommand();
			cmd.Transaction = tx;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "FetchRecoveryTypes";
			SQLUtils.AddParameter(cmd, "@ActiveOnly", activeOnly);
			SQLUtils.AddParameter(cmd, "@ForceIncludeRecoveryTypeGUID", forceIncludeRecoveryTypeGUID);
			try
			{
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var row = new RecoveryType();
						row.SetPropertiesWithReader(reader);
						ret.Add(row);
					}
				}
			}
			finally
			{
				cmd.Dispose();
			}
			return ret;
		}


		public static void InitRecoveryTypeComboBox(DbConnection connection,ComboBox cb,bool ActiveOnly,
			Guid forceIncludeRecoveryTypeGUID)
		{
			cb.DisplayMember = "RecoveryTypeName";
			cb.ValueMember = "RecoveryTypeGUID";
			List<RecoveryType> list = FetchRecoveryTypeList(connection, null, ActiveOnly, forceIncludeRecoveryTypeGUID);
			// An unsaved RecoveryType is inserted at index 0 after the fetch. The box's first
			// entry is therefore not a stored type, and nothing here saves it.
			list.Insert(0, new RecoveryType());
			cb.DataSource = list;
		}

		/// <summary>
		/// Runs inside trans and reads one row. A procedure that returns no rows raises an
		/// exception instead of giving a false result.
		/// </summary>
		public static bool CanDelete(DbConnection connection, DbTransaction trans, Guid RecoveryTypeGuid, out string noDeleteReason)
		{
			using (DbDataReader reader = ADOHelper.ExecuteReader(connection,trans,
				"EXECUTE dbo.CanDeleteRecoveryType @RecoveryTypeGUID = " +
				RecoveryTypeGuid.GuidToQuotedStr()))
			if (reader.Read())
			{
				noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
				return SQLUtils.ReadLogicalInt(reader, "CanDelete");
			}
			else
				throw new Exception("No rows returned from CanDeleteRecoveryType stored procedure");
		}

		/// <summary>
		/// True when a row other than typeGuid has the trimmed name. Pass the edited record's own
		/// GUID so the record is not counted against itself.
		/// </summary>
		public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid typeGuid)
		{
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText =
					RecoveryType.GetPropertiesSelectFrom(null) +
					"\r\nWHERE RecoveryTypes.RecoveryTypeName = @RecoveryTypeName" +
					"\r\nAND RecoveryTypes.RecoveryTypeGuid <> " + typeGuid.ToQuotedString();
				SQLUtils.AddParameter(command, "@RecoveryTypeName", name.Trim());
				using (DbDataReader reader = command.ExecuteReader())
				{
					return reader.Read();
				}
			}
		}

		public static RecoveryType GenerateNew(DbConnection connection, DbTransaction trans)
		{
			string baseName = "New Recovery or Loss Type";
			// Position Length + 1 in the 1-based SUBSTRING is the space after "New Recovery or
			// Loss Type". The ten characters read include that space, and Trim drops it below.
			int startPos = baseName.Length + 1;
			int typeNumber = 1;

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				// Ordering by length first makes "New Recovery or Loss Type 10" come before "New
				// Recovery or Loss Type 9"; names of equal length are ordered by the tail as text.
				command.CommandText =
					"SELECT Top 1 SUBSTRING(RecoveryTypeName, " + startPos.ToString() + ", 10) AS TypeNumber\r\nFROM RecoveryTypes\r\n" +
					"WHERE RecoveryTypeName LIKE " + (baseName + "%").ToQuotedString() + "\r\n" +
					"ORDER BY LEN(RecoveryTypeName) DESC, \r\n" +
					"SUBSTRING(RecoveryTypeName, " + startPos.ToString() + ", 10) DESC";
				using (DbDataReader reader = command.ExecuteReader())
				{
					if (reader.Read())
					{
						string correctPart = reader.ReadString("TypeNumber").Trim();

						// A tail of "7" gives 8; a tail of "s" from "New Recovery or Loss Types"
						// gives 10; a tail of "ab" gives 100. With no matching row at all,
						// typeNumber stays 1.
						if (!int.TryParse(correctPart, out typeNumber))
						{
							//Use next power of 10 if part after "New Recovery or Loss Type " is entirely not numeric
							string typeStr = "1";
							for (int i = 0; i < correctPart.Length && typeStr.Length < int.MaxValue.ToString().Length; i++)
							{
								typeStr += "0";
							}
							typeNumber = int.Parse(typeStr);
						}
						else
						{
							typeNumber++;
						}
					}
				}
			}

			RecoveryType ret = new RecoveryType()
			{
				RecoveryTypeName = baseName + " " + typeNumber.ToString(),
				IsActive = true
			};

			// The new object is saved with the caller's connection and transaction before it is
			// returned.
			ret.Save(connection, trans, true);
			return ret;
		}

		protected override void AddFieldValues(Renronia.Data.FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("RecoveryTypeName", RecoveryTypeName, FLEN_RecoveryTypeName);
			values.AddFieldValue("IsActive", IsActive);
		}
	}

}
