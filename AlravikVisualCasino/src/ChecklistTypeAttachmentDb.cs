/*
 * Maps ChecklistTypeAttachment objects onto rows of the ChecklistTypes table, keyed by
 * ChecklistTypeGuid, on the caller's connection and transaction. Reads combine
 * GetPropertiesSelectFrom with the caller's clause and pass each row to SetPropertiesWithReader.
 * Writes are Insert or Update, chosen by Save, with FileName and Description bound as parameters
 * and the other values inlined. The file content lives in the Legend column and moves separately
 * through SaveFile and LoadFile, which locate the row by ChecklistTypeGuid, so a new object must
 * be saved first to get its key.
 */
using Renronia.Data;
using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

namespace Alravik.VisualCasino
{
    class ChecklistTypeAttachmentDb
    {
		/// <summary>
		/// Only four columns are selected. CreationDate and ChecklistTypeAttachmentGuid are not
		/// read, so loaded objects keep their constructor defaults for them.
		/// </summary>
		public static String GetPropertiesSelect()
		{
			return "SELECT ChecklistTypes.ChecklistTypeGuid\r\n" +
					", ChecklistTypes.FileName\r\n" +
					", ChecklistTypes.Description\r\n" +
					", ChecklistTypes.AttachmentSize\r\n" +
					"";
		}

		public static String GetPropertiesFrom()
		{
			return "FROM ChecklistTypes " + "\n";
		}

		public static String GetPropertiesSelectFrom()
		{
			return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
		}

		/// <summary>
		/// The reader must be on a row. Copies the four selected columns by name and leaves the
		/// content, stream and thumbnail properties untouched.
		/// </summary>
		public static void SetPropertiesWithReader(DbDataReader reader, ChecklistTypeAttachment checklistTypeAttachment)
		{
			checklistTypeAttachment.ChecklistTypeGuid = SQLUtils.ReadGuid(reader, "ChecklistTypeGuid");
			checklistTypeAttachment.FileName = SQLUtils.ReadString(reader, "FileName");
			checklistTypeAttachment.Description = SQLUtils.ReadString(reader, "Description");
			checklistTypeAttachment.AttachmentSize = SQLUtils.ReadInt(reader, "AttachmentSize");
		}

		// Refresh
		public static bool Refresh(DbConnection connection, DbTransaction trans, ChecklistTypeAttachment checklistTypeAttachment, Guid checklistTypeGuid)
		{
			return Refresh(connection, trans, checklistTypeAttachment, "WHERE ChecklistTypes.ChecklistTypeGuid = " + checklistTypeGuid.ToQuotedString());
		}

		public static bool Refresh(DbConnection connection, DbTransaction trans, ChecklistTypeAttachment checklistTypeAttachment)
		{
			return Refresh(connection, trans, checklistTypeAttachment, checklistTypeAttachment.ChecklistTypeGuid);
		}

		/// <summary>
		/// Copies only the first matching row; it returns false and leaves the object unchanged
		/// when nothing matches. The finally block closes the reader even if mapping throws.
		/// </summary>
		public static bool Refresh(DbConnection connection, DbTransaction trans, ChecklistTypeAttachment checklistTypeAttachment, String where)
		{
			DbCommand command = connection.CreateCommand();
			command.CommandText = GetPropertiesSelectFrom() + where;
			command.Transaction = trans;

			DbDataReader reader = command.ExecuteReader();
			try
			{
				if (reader.Read())
				{
					SetPropertiesWithReader(reader, checklistTypeAttachment);
					return true;
				}
				else
				{
					return false;
				}
			}
			finally
			{
				reader.Close();
			}
		}

		// Create
		public static ChecklistTypeAttachment Create(DbConnection connection, DbTransaction trans, Guid checklistTypeGuid)
		{
			// Returns null when no ChecklistTypes row has this guid.
			ChecklistTypeAttachment checklistTypeAttachment = new ChecklistTypeAttachment();
			if (Refresh(connection, trans, checklistTypeAttachment, checklistTypeGuid))
				return checklistTypeAttachment;
			else
				return null;
		}

		// Save
		private static String GetUpdateQuery(ChecklistTypeAttachment checklistTypeAttachment, bool isInsert)
		{
			// The guid generated for ChecklistTypeAttachmentGuid is used by no statement in this
			// class. The row key is ChecklistTypeGuid, generated here when still empty.
			if (isInsert)
			{
				if (checklistTypeAttachment.ChecklistTypeAttachmentGuid.Equals(Guid.Empty))
					checklistTypeAttachment.ChecklistTypeAttachmentGuid = Guid.NewGuid();
				if (checklistTypeAttachment.ChecklistTypeGuid.Equals(Guid.Empty))
					checklistTypeAttachment.ChecklistTypeGuid = Guid.NewGuid();

				// Size goes in as invariant-culture digits; @FileName and @Description are
				// placeholders that Insert binds.
				return "INSERT INTO ChecklistTypes " +
					"\n(" +
						"ChecklistTypeGuid" +
						", FileName" +
						", Description" +
						", AttachmentSize" +
					") " +
					"\nVALUES (" +
						checklistTypeAttachment.ChecklistTypeGuid.ToQuotedString() +
						", @FileName" +
						", @Description" +
						", " + checklistTypeAttachment.AttachmentSize.ToString(System.Globalization.CultureInfo.InvariantCulture) +
					")";
			}
			else
			{
				// Updates the three data columns of the row with a matching ChecklistTypeGuid; the
				// key is not changed.
				return "UPDATE ChecklistTypes " +
						"\nSET ChecklistTypes.FileName = @FileName " +
						"\n , ChecklistTypes.Description = @Description " +
						"\n , ChecklistTypes.AttachmentSize = " + checklistTypeAttachment.AttachmentSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
						"\n WHERE ChecklistTypes.ChecklistTypeGuid = " + checklistTypeAttachment.ChecklistTypeGuid.ToQuotedString() + " " +
						"\n ";
			}
		}

		/// <summary>
		/// Null becomes DBNull.Value, so the column gets SQL NULL instead of the parameter counting
		/// as unset.
		/// </summary>
		private static void AddTextParameter(DbCommand command, String name, String value)
		{
			DbParameter parameter = command.CreateParameter();
			parameter.ParameterName = name;
			parameter.DbType = System.Data.DbType.String;
			parameter.Value = (object)value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}

		/// <summary>
		/// An empty ChecklistTypeGuid leads to Insert, which assigns a new guid on the object. A
		/// non-empty guid always goes to Update, even if no row has it yet.
		/// </summary>
		public static bool Save(DbConnection connection, DbTransaction trans, ChecklistTypeAttachment checklistTypeAttachment)
		{
			if (checklistTypeAttachment.ChecklistTypeGuid == Guid.Empty)
				return Insert(connection, trans, checklistTypeAttachment);
			else
				return Update(connection, trans, checklistTypeAttachment);
		}

		/// <summary>
		/// Returns true regardless of rows affected; errors arrive only as exceptions.
		/// </summary>
		public static bool Insert(DbConnection connection, DbTransaction trans, ChecklistTypeAttachment checklistTypeAttachment)
		{
			DbCommand command = connection.CreateCommand();
			command.CommandText = GetUpdateQuery(checklistTypeAttachment, true);
			command.Transaction = trans;
			AddTextParameter(command, "@FileName", checklistTypeAttachment.FileName);
			AddTextParameter(command, "@Description", checklistTypeAttachment.Description);
			command.ExecuteNonQuery();
            return true;
        }

		/// <summary>
		/// Like Insert, returns true even when the WHERE matched no row.
		/// </summary>
		public static bool Update(DbConnection connection, DbTransaction trans, ChecklistTypeAttachment checklistTypeAttachment)
        {
			DbCommand command = connection.CreateCommand();
			command.CommandText = GetUpdateQuery(checklistTypeAttachment, false);
			command.Transaction = trans;
			AddTextParameter(command, "@FileName", checklistTypeAttachment.FileName);
			AddTextParameter(command, "@Description", checklistTypeAttachment.Description);
			command.ExecuteNonQuery();
			return true;
		}

		/// <summary>
		/// Writes the Legend column. Only a null FileBytes switches to FileStreamTemp, while an
		/// empty array writes zero bytes. The stream is passed as is and not disposed here, so its
		/// owner must dispose it.
		/// </summary>
		public static void SaveFile(DbConnection connection, DbTransaction trans, ChecklistTypeAttachment checklistTypeAttachment)
		{
			if (checklistTypeAttachment.FileBytes == null)
			{
				connection.SaveBlob(trans, "ChecklistTypes", "Legend", "WHERE ChecklistTypes.ChecklistTypeGuid = " + checklistTypeAttachment.ChecklistTypeGuid.ToQuotedString(), checklistTypeAttachment.FileStreamTemp);
			}
			else
			{

				using (MemoryStream stream = new MemoryStream(checklistTypeAttachment.FileBytes))
				{
					connection.SaveBlob(trans, "ChecklistTypes", "Legend", "WHERE ChecklistTypes.ChecklistTypeGuid = " + checklistTypeAttachment.ChecklistTypeGuid.ToQuotedString(), stream);
					stream.Close();
				}
			}
		}

		/// <summary>
		/// With useStream set, this fills FileStreamTemp and leaves FileBytes alone; otherwise it
		/// sets FileBytes. In both branches FileName must be non-null, because EndsWith is called
		/// on it.
		/// </summary>
		public static void LoadFile(DbConnection connection, DbTransaction trans, ChecklistTypeAttachment checklistTypeAttachment, bool useStream)
		{
			if (useStream)
			{
				checklistTypeAttachment.FileStreamTemp = SqlUtils.LoadBlob(connection, trans, "ChecklistTypes", "Legend", "WHERE ChecklistTypes.ChecklistTypeGUID = " + checklistTypeAttachment.ChecklistTypeGuid.ToQuotedString());
				if (checklistTypeAttachment.FileName.EndsWith("docx") || checklistTypeAttachment.FileName.EndsWith("xlsx") || checklistTypeAttachment.FileName.EndsWith("pptx"))
				{
					checklistTypeAttachment.FileStreamTemp.FixBytes();
				}
			}
			else
			{
				using (MemoryStream stream = SQLUtils.LoadBlob(connection, trans, "ChecklistTypes", "Legend", "WHERE ChecklistTypes.ChecklistTypeGUID = " + checklistTypeAttachment.ChecklistTypeGuid.ToQuotedString()))
				{
					// When LoadBlob returns null, the method returns early and FileBytes keeps its
					// previous value, unlike ChecklistAttachmentDb.LoadFile, which stores an empty
					// array.
					if (stream == null)
						return;
					
					checklistTypeAttachment.FileBytes = stream.ToArray();

					// The suffix match is case-sensitive: "legend.xlsx" goes through FixBytes, and
					// "LEGEND.XLSX" does not.
					if (checklistTypeAttachment.FileName.EndsWith("docx") || checklistTypeAttachment.FileName.EndsWith("xlsx") || checklistTypeAttachment.FileName.EndsWith("pptx"))
					{
						checklistTypeAttachment.FileBytes = checklistTypeAttachment.FileBytes.FixBytes();
					}

					stream.Close();
				}
			}
		}

		// Delete
		public static bool Delete(DbConnection connection, DbTransaction trans, ChecklistTypeAttachment checklistTypeAttachment)
		{
			// Deletes the whole ChecklistTypes row for this guid, not just its attachment columns;
			// true is returned whether or not a row matched.
			DbCommand command = connection.CreateCommand();
			command.Transaction = trans;
			command.CommandText = "DELETE FROM ChecklistTypes WHERE ChecklistTypes.ChecklistTypeGUID = " + checklistTypeAttachment.ChecklistTypeGuid.ToQuotedString() + " \n";
			command.ExecuteScalar();
			return true;
		}

		/// <summary>
		/// Never blocks deletion: the reason is empty and the result is always true.
		/// </summary>
		public static bool Deleteable(DbConnection connection, DbTransaction trans, ChecklistTypeAttachment checklistTypeAttachment, out String noDeleteReason)
		{
			noDeleteReason = "";
			return true;
		}

		// GetList
		public static List<ChecklistTypeAttachment> GetList(DbConnection connection, DbTransaction trans, String where)
		{
			// Builds one new object per row, in the order the database returns them; a clause that
			// matches nothing gives an empty list.
			List<ChecklistTypeAttachment> checklistTypeAttachments = new List<ChecklistTypeAttachment>();

			String commandText = GetPropertiesSelectFrom() + where;

			DbCommand command = connection.CreateCommand();
			command.CommandText = commandText;
			command.Transaction = trans;

			DbDataReader reader = command.ExecuteReader();
			try
			{
				while (reader.Read())
				{
					ChecklistTypeAttachment checklistTypeAttachment = new ChecklistTypeAttachment();
					SetPropertiesWithReader(reader, checklistTypeAttachment);
					checklistTypeAttachments.Add(checklistTypeAttachment);
				}
			}
			finally
			{
				reader.Close();
			}

			return checklistTypeAttachments;
		}

		/// <summary>
		/// Clauses are joined by a newline, and each must carry its own keyword, such as "WHERE
		/// ..." and "ORDER BY ...".
		/// </summary>
		public static List<ChecklistTypeAttachment> GetList(DbConnection connection, DbTransaction trans, String where, String orderBy)
		{
			String allWhere = where + "\n" + orderBy;
			return GetList(connection, trans, allWhere);
		}

		/// <summary>
		/// Returns rows with this ChecklistTypeGuid sorted by FileName, with the guid inlined
		/// through ToQuotedString.
		/// </summary>
		public static List<ChecklistTypeAttachment> GetList(DbConnection connection, DbTransaction trans, Guid checklistTypeGuid)
		{
			return GetList(connection, trans, "WHERE ChecklistTypes.ChecklistTypeGUID = " + checklistTypeGuid.ToQuotedString(), "ORDER BY ChecklistTypes.FileName");
		}
	}
}
