/*
 * Reads and writes checklist attachment rows in the ChecklistAttachments table by building SQL
 * text and running it on the caller's connection and transaction. Column lists come from
 * GetPropertiesSelect and GetPropertiesFrom, and every row read passes through
 * SetPropertiesWithReader into a ChecklistAttachment. Save chooses Insert or Update by whether
 * ChecklistAttachmentGuid is empty, and the insert path writes a new guid back onto the object.
 * File content and thumbnail live in the Attachment and Thumbnail columns and move separately
 * through SaveFile/LoadFile and SaveThumbnail/LoadThumbnail. Those methods find the row by that
 * guid, so a new attachment must go through Save before them.
 */
using Renronia.Data;
using GalnoBex.Data;
using GalnoBex.IO;
using GalnoBex.Utils;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing.Imaging;
using System.IO;

namespace Alravik.VisualCasino
{
	class ChecklistAttachmentDb
	{

		/// <summary>
		/// Selects six columns, one per line with a leading comma, and must stay in step with
		/// SetPropertiesWithReader, which reads each of them by name.
		/// </summary>
		public static String GetPropertiesSelect()
		{
			return "SELECT ChecklistAttachments.ChecklistAttachmentGuid\r\n" +
					", ChecklistAttachments.ChecklistGuid\r\n" +
					", ChecklistAttachments.FileName\r\n" +
					", ChecklistAttachments.Description\r\n" +
					", ChecklistAttachments.AttachmentSize\r\n" +
					", ChecklistAttachments.CreationDate\r\n" +
					"";
		}

		public static String GetPropertiesFrom()
		{
			return "FROM ChecklistAttachments " + "\n";
		}

		/// <summary>
		/// The result ends right after the FROM line, so any text appended by Refresh or GetList
		/// must begin with its own keyword, such as "WHERE ..." or "ORDER BY ...".
		/// </summary>
		public static String GetPropertiesSelectFrom()
		{
			return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
		}

		/// <summary>
		/// The reader must already be positioned on a row by Read. Copies that row's six columns by
		/// name and leaves Thumbnail, FileBytes and FileStreamTemp untouched.
		/// </summary>
		public static void SetPropertiesWithReader(DbDataReader reader, ChecklistAttachment checklistAttachment)
		{
			checklistAttachment.ChecklistAttachmentGuid = SQLUtils.ReadGuid(reader, "ChecklistAttachmentGuid");
			checklistAttachment.ChecklistGuid = SQLUtils.ReadGuid(reader, "ChecklistGuid");
			checklistAttachment.FileName = SQLUtils.ReadString(reader, "FileName");
			checklistAttachment.Description = SQLUtils.ReadString(reader, "Description");
			checklistAttachment.AttachmentSize = SQLUtils.ReadInt(reader, "AttachmentSize");
			checklistAttachment.CreationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
		}

		// Refresh
		public static bool Refresh(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment, Guid checklistAttachmentGuid)
		{
			// ToQuotedString writes the key into the SQL text as a quoted literal rather than
			// binding it as a parameter.
			return Refresh(connection, trans, checklistAttachment, "WHERE ChecklistAttachments.ChecklistAttachmentGuid = " + checklistAttachmentGuid.ToQuotedString());
		}

		/// <summary>
		/// Re-reads the object by its own ChecklistAttachmentGuid, so unsaved changes to the six
		/// mapped properties are overwritten when a row is found.
		/// </summary>
		public static bool Refresh(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment)
		{
			return Refresh(connection, trans, checklistAttachment, checklistAttachment.ChecklistAttachmentGuid);
		}

		/// <summary>
		/// Copies only the first matching row and ignores any further matches. On false, the object
		/// keeps its previous values. The finally block closes the reader even when
		/// SetPropertiesWithReader throws, so it does not stay open on the connection.
		/// </summary>
		public static bool Refresh(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment, String where)
		{
			DbCommand command = connection.CreateCommand();
			command.CommandText = GetPropertiesSelectFrom() + where;
			command.Transaction = trans;

			DbDataReader reader = command.ExecuteReader();
			try
			{
				if (reader.Read())
				{
					SetPropertiesWithReader(reader, checklistAttachment);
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
		public static ChecklistAttachment Create(DbConnection connection, DbTransaction trans, Guid checklistAttachmentGuid)
		{
			// A fresh object is returned only if the row exists; null tells the caller that no
			// attachment has this guid.
			ChecklistAttachment checklistAttachment = new ChecklistAttachment();
			if (Refresh(connection, trans, checklistAttachment, checklistAttachmentGuid))
				return checklistAttachment;
			else
				return null;
		}

		// Save
		private static String GetUpdateQuery(ChecklistAttachment checklistAttachment, bool isInsert)
		{
			// Guid and size are inlined as literals, while FileName and Description stay as
			// @FileName and @Description, which Insert and Update bind through AddTextParameter.
			// The placeholder names here and there must match. Neither statement writes
			// CreationDate.
			if (isInsert)
			{
				// As a side effect, an empty key is replaced by a new guid on the object itself,
				// so after Insert the caller and a later SaveFile see the key of the new row.
				if (checklistAttachment.ChecklistAttachmentGuid.Equals(Guid.Empty))
					checklistAttachment.ChecklistAttachmentGuid = Guid.NewGuid();

				// Size is formatted with the invariant culture so the literal is plain digits; for
				// example, 2048 becomes 2048 under every regional setting.
				return "INSERT INTO ChecklistAttachments " +
					"\n(" +
						"ChecklistAttachmentGuid" +
						", ChecklistGuid" +
						", FileName" +
						", Description" +
						", AttachmentSize" +
					") " +
					"\nVALUES (" +
						checklistAttachment.ChecklistAttachmentGuid.ToQuotedString() +
						", " + checklistAttachment.ChecklistGuid.ToQuotedString() +
						", @FileName" +
						", @Description" +
						", " + checklistAttachment.AttachmentSize.ToString(System.Globalization.CultureInfo.InvariantCulture) +
					")";
			}
			else
			{
				// Rewrites ChecklistGuid, FileName, Description and AttachmentSize of the row
				// whose key matches; the key itself is never changed.
				return "UPDATE ChecklistAttachments " +
						"\nSET ChecklistAttachments.ChecklistGuid = " + checklistAttachment.ChecklistGuid.ToQuotedString() + " " + 
						"\n , ChecklistAttachments.FileName = @FileName " + 
						"\n , ChecklistAttachments.Description = @Description " +
						"\n , ChecklistAttachments.AttachmentSize = " + checklistAttachment.AttachmentSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + 
						"\n WHERE ChecklistAttachments.ChecklistAttachmentGuid = " + checklistAttachment.ChecklistAttachmentGuid.ToQuotedString() + " " +
						"\n ";
			}
		}

		/// <summary>
		/// A null string becomes DBNull.Value, because ADO.NET treats a parameter whose Value is
		/// null as not supplied; this way a null Description is stored as SQL NULL.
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
		/// An empty ChecklistAttachmentGuid means the object was never stored, so it is inserted;
		/// any other guid is updated. An object given a guid by hand before its first save
		/// therefore goes to Update, whose WHERE matches no row.
		/// </summary>
		public static bool Save(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment)
		{
			if (checklistAttachment.ChecklistAttachmentGuid == Guid.Empty)
				return Insert(connection, trans, checklistAttachment);
			else
				return Update(connection, trans, checklistAttachment);
		}

		/// <summary>
		/// Always returns true. The affected-row count from ExecuteNonQuery is discarded, so
		/// failures surface only as exceptions from the provider.
		/// </summary>
		public static bool Insert(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment)
		{
			DbCommand command = connection.CreateCommand();
			command.CommandText = GetUpdateQuery(checklistAttachment, true);
			command.Transaction = trans;
			AddTextParameter(command, "@FileName", checklistAttachment.FileName);
			AddTextParameter(command, "@Description", checklistAttachment.Description);
			command.ExecuteNonQuery();
            return true;
        }

		/// <summary>
		/// As with Insert, true is returned whether or not the WHERE matched a row.
		/// </summary>
		public static bool Update(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment)
        {
			DbCommand command = connection.CreateCommand();
			command.CommandText = GetUpdateQuery(checklistAttachment, false);
			command.Transaction = trans;
			AddTextParameter(command, "@FileName", checklistAttachment.FileName);
			AddTextParameter(command, "@Description", checklistAttachment.Description);
			command.ExecuteNonQuery();
			return true;
		}

		/// <summary>
		/// Writes the content into the Attachment column. FileStreamTemp is used only when
		/// FileBytes holds nothing per IsNullOrEmpty. That stream is disposed and cleared in
		/// finally even if SaveBlob throws, so it serves one save only.
		/// </summary>
		public static void SaveFile(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment)
		{
			if (checklistAttachment.FileBytes.IsNullOrEmpty() && checklistAttachment.FileStreamTemp != null)
			{
				try
				{
					connection.SaveBlob(trans, "ChecklistAttachments", "Attachment", "WHERE ChecklistAttachments.ChecklistAttachmentGuid = " + checklistAttachment.ChecklistAttachmentGuid.ToQuotedString(), checklistAttachment.FileStreamTemp);
				}
				finally
				{
					checklistAttachment.FileStreamTemp.Dispose();
					checklistAttachment.FileStreamTemp = null;
				}
			}
			else
			{
				// Uses FileBytes. If FileBytes is null and no FileStreamTemp is set, the
				// MemoryStream constructor throws ArgumentNullException; an empty array with no
				// stream writes zero bytes.
				using (MemoryStream stream = new MemoryStream(checklistAttachment.FileBytes))
				{
					connection.SaveBlob(trans, "ChecklistAttachments", "Attachment", "WHERE ChecklistAttachments.ChecklistAttachmentGuid = " + checklistAttachment.ChecklistAttachmentGuid.ToQuotedString(), stream);
					stream.Close();
				}
			}
		}

		/// <summary>
		/// Fills either FileStreamTemp (when useStream is set) or FileBytes, never both; the other
		/// property keeps whatever it held.
		/// </summary>
		public static void LoadFile(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment, bool useStream)
		{
			if (useStream)
			{
				FileStreamTemp fileStreamTemp = SqlUtils.LoadBlob(connection, trans, "ChecklistAttachments", "Attachment", "WHERE ChecklistAttachments.ChecklistAttachmentGUID = " + checklistAttachment.ChecklistAttachmentGuid.ToQuotedString());
				checklistAttachment.FileStreamTemp = fileStreamTemp;
			}
			else
			{
				using (MemoryStream stream = connection.LoadBlobMemory(trans, "ChecklistAttachments", "Attachment", "WHERE ChecklistAttachments.ChecklistAttachmentGUID = " + checklistAttachment.ChecklistAttachmentGuid.ToQuotedString()))
				{
					// When LoadBlobMemory returns null, FileBytes is set to an empty array, so it
					// is not null after this branch.
					if (stream == null)
					{
						checklistAttachment.FileBytes = new byte[0];
					}
					else
					{
						checklistAttachment.FileBytes = stream.ToArray();

						// Only file names ending in docx, xlsx or pptx go through FixBytes.
						// EndsWith here is case-sensitive, so "plan.docx" matches and "PLAN.DOCX"
						// does not. FileName must be non-null.
						if (checklistAttachment.FileName.EndsWith("docx") || checklistAttachment.FileName.EndsWith("xlsx") || checklistAttachment.FileName.EndsWith("pptx"))
						{
							checklistAttachment.FileBytes = checklistAttachment.FileBytes.FixBytes();
						}

						stream.Close();
					}
				}
			}
		}

		// Thumbnail
		public static void SaveThumbnail(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment)
		{
			// Uses the same row lookup as SaveFile but writes the Thumbnail column. Thumbnail must
			// be non-null, or the MemoryStream constructor throws.
			using (MemoryStream stream = new MemoryStream(checklistAttachment.Thumbnail))
			{
				connection.SaveBlob(trans, "ChecklistAttachments", "Thumbnail", "WHERE ChecklistAttachments.ChecklistAttachmentGuid = " + checklistAttachment.ChecklistAttachmentGuid.ToQuotedString(), stream);
				stream.Close();
			}
		}

		public static void LoadThumbnail(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment)
		{
			// A null result leaves Thumbnail as an empty array, matching the non-stream branch of
			// LoadFile.
			using (MemoryStream stream = SQLUtils.LoadBlob(connection, trans, "ChecklistAttachments", "Thumbnail", "WHERE ChecklistAttachments.ChecklistAttachmentGUID = " + checklistAttachment.ChecklistAttachmentGuid.ToQuotedString()))
			{
				if (stream == null)
				{
					checklistAttachment.Thumbnail = new byte[0];
				}
				else
				{
					checklistAttachment.Thumbnail = stream.ToArray();
					stream.Close();
				}
			}
		}

		// Delete
		public static bool Delete(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment)
		{
			// Removes the row by key. The result of ExecuteScalar is discarded, and true is
			// returned even when no row matched.
			DbCommand command = connection.CreateCommand();
			command.Transaction = trans;
			command.CommandText = "DELETE FROM ChecklistAttachments WHERE ChecklistAttachments.ChecklistAttachmentGUID = " + checklistAttachment.ChecklistAttachmentGuid.ToQuotedString() + " \n";
			command.ExecuteScalar();
			return true;
		}

		/// <summary>
		/// Places no restriction: every attachment is reported as deletable, with an empty reason.
		/// </summary>
		public static bool Deleteable(DbConnection connection, DbTransaction trans, ChecklistAttachment checklistAttachment, out String noDeleteReason)
		{
			noDeleteReason = "";
			return true;
		}

		// GetCount
		public static int GetCount(DbConnection connection, DbTransaction trans, Guid checklistGuid)
		{
			// Unlike the other queries, the checklist guid is bound as a parameter through
			// ConnectionUtils.AddParameter rather than inlined. The count stays 0 if the reader
			// yields no row.
			int count = 0;
			String commandText = "SELECT COUNT(*) AS Counter " +
					GetPropertiesFrom() +
					"\r\n" +
					"WHERE ChecklistAttachments.ChecklistGuid = @ChecklistGuid\r\n" +
					"";

			DbCommand command = connection.CreateCommand();
			command.CommandText = commandText;
			command.Transaction = trans;
			ConnectionUtils.AddParameter(command, "ChecklistGuid", checklistGuid);
			DbDataReader reader = command.ExecuteReader();
			try
			{
				if (reader.Read())
				{
					count = SQLUtils.ReadInt(reader, "Counter");
				}
			}
			finally
			{
				reader.Close();
			}

			return count;
		}

		// GetList
		public static List<ChecklistAttachment> GetList(DbConnection connection, DbTransaction trans, String where)
		{
			// Each row becomes a new ChecklistAttachment, in the order the database returns them;
			// with no match the list is empty, never null.
			List<ChecklistAttachment> checklistAttachments = new List<ChecklistAttachment>();

			String commandText = GetPropertiesSelectFrom() + where;

			DbCommand command = connection.CreateCommand();
			command.CommandText = commandText;
			command.Transaction = trans;

			DbDataReader reader = command.ExecuteReader();
			try
			{
				while (reader.Read())
				{
					ChecklistAttachment checklistAttachment = new ChecklistAttachment();
					SetPropertiesWithReader(reader, checklistAttachment);
					checklistAttachments.Add(checklistAttachment);
				}
			}
			finally
			{
				reader.Close();
			}

			return checklistAttachments;
		}

		/// <summary>
		/// Joins the clauses with a newline; for example, "WHERE A = 1" and "ORDER BY FileName"
		/// give "WHERE A = 1\nORDER BY FileName". Each part must carry its own keyword.
		/// </summary>
		public static List<ChecklistAttachment> GetList(DbConnection connection, DbTransaction trans, String where, String orderBy)
		{
			String allWhere = where + "\n" + orderBy;
			return GetList(connection, trans, allWhere);
		}

		/// <summary>
		/// Returns all attachments of one checklist sorted by FileName, with the guid inlined
		/// through ToQuotedString.
		/// </summary>
		public static List<ChecklistAttachment> GetList(DbConnection connection, DbTransaction trans, Guid checklistGuid)
		{
			return GetList(connection, trans, "WHERE ChecklistAttachments.ChecklistGUID = " + checklistGuid.ToQuotedString(), "ORDER BY ChecklistAttachments.FileName");
		}
	}
}
