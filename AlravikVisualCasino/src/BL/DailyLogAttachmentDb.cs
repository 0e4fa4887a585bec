/*
 * Static data access for DailyLogAttachment rows in the DailyLogAttachments table. Reads build a
 * SELECT from GetPropertiesSelectFrom plus a caller's WHERE or ORDER BY text, and map each row
 * through SetPropertiesWithReader. Save picks Insert or Update from the object's key; Insert
 * assigns a new GUID when the key is empty. The file contents live in a separate Attachment column
 * and are moved only by SaveFile and LoadFile, so the row must already exist before SaveFile runs.
 * Every method runs on the connection and transaction the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Renronia.Data;

using System.IO;
using GalnoBex.Data;
using GalnoBex.Utils;
namespace Alravik.VisualCasino.BL
{
	public class DailyLogAttachmentDb
	{
		#region Query Methods

		/// <summary>
		/// Lists exactly the columns SetPropertiesWithReader reads. The Attachment blob is not
		/// selected, so single reads and lists carry metadata only and the contents need LoadFile.
		/// </summary>
		public static string GetPropertiesSelect()
		{
			return 
   @"SELECT DailyLogAttachments.DailyLogAttachmentGuid
, DailyLogAttachments.DailyLogGuid
, DailyLogAttachments.FileName
, DailyLogAttachments.Description
, DailyLogAttachments.AttachmentSize
, DailyLogAttachments.CreationDate
";
		}

		public static string GetPropertiesFrom()
		{
			return "FROM DailyLogAttachments \n";
		}

		/// <summary>
		/// Gives "SELECT ... \n FROM DailyLogAttachments \n", and callers append their WHERE or
		/// ORDER BY text directly after it.
		/// </summary>
		public static string GetPropertiesSelectFrom()
		{
			return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
		}

		/// <summary>
		/// Column names here must match those in GetPropertiesSelect. FileBytes, FileStreamTemp and
		/// ThumbnailImage are not touched.
		/// </summary>
		public static void SetPropertiesWithReader(DbDataReader reader, DailyLogAttachment dailyLogAttachment)
		{
			dailyLogAttachment.DailyLogAttachmentGuid 	= SQLUtils.ReadGuid(reader, "DailyLogAttachmentGuid");
			dailyLogAttachment.DailyLogGuid 			= SQLUtils.ReadGuid(reader, "DailyLogGuid");
			dailyLogAttachment.FileName 				= SQLUtils.ReadString(reader, "FileName");
			dailyLogAttachment.Description 				= SQLUtils.ReadString(reader, "Description");
			dailyLogAttachment.AttachmentSize 			= SQLUtils.ReadInt(reader, "AttachmentSize");
			dailyLogAttachment.CreationDate 			= SQLUtils.ReadDateTime(reader, "CreationDate");
		}

		public static bool Refresh(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment, Guid dailyLogAttachmentGuid)
		{
			// The key is embedded as a quoted literal rather than passed as a parameter.
			return Refresh(connection, trans, dailyLogAttachment, "WHERE DailyLogAttachments.DailyLogAttachmentGuid = " + SQLUtils.ToQuotedString(dailyLogAttachmentGuid));
		}

		public static bool Refresh(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment)
		{
			return Refresh(connection, trans, dailyLogAttachment, dailyLogAttachment.DailyLogAttachmentGuid);
		}

		/// <summary>
		/// where is appended verbatim, so it must start with WHERE or be empty. Only the first
		/// returned row is used. With no row the object is left unchanged and false is returned.
		/// The reader is closed in finally even when mapping throws.
		/// </summary>
		public static bool Refresh(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment, string where)
		{
			DbCommand dbCmdSelect = connection.CreateCommand();
			dbCmdSelect.CommandText = GetPropertiesSelectFrom() + where;
			dbCmdSelect.Transaction = trans;
			DbDataReader reader = dbCmdSelect.ExecuteReader();
			try
			{
				if (reader.Read())
				{
					SetPropertiesWithReader(reader, dailyLogAttachment);
					return true;
				}

				return false;
			}
			finally
			{
				reader.Close();
			}
		}

		/// <summary>
		/// Returns null rather than a blank object when no row matches the key.
		/// </summary>
		public static DailyLogAttachment Create(DbConnection connection, DbTransaction trans, Guid dailyLogAttachmentGuid)
		{
			DailyLogAttachment dailyLogAttachment = new DailyLogAttachment();
			if (Refresh(connection, trans, dailyLogAttachment, dailyLogAttachmentGuid))
			{
				return dailyLogAttachment;
			}
			else
			{
				return null;
			}
		}

		#endregion Query Methods

		#region Update Methods


		/// <summary>
		/// On the insert path this mutates the passed object: an empty key is replaced by
		/// Guid.NewGuid() before the SQL is built. That way the caller holds the key that SaveFile
		/// and LoadFile need afterwards. AttachmentSize is written as plain integer text and the
		/// strings go through SQLUtils.ToQuotedString.
		/// </summary>
		private static string GetUpdateQuery(DailyLogAttachment dailyLogAttachment, bool isInsert)
		{
			if (isInsert)
			{
				if (dailyLogAttachment.DailyLogAttachmentGuid.Equals(Guid.Empty))
				{
					dailyLogAttachment.DailyLogAttachmentGuid = Guid.NewGuid();
				}

				return @"INSERT INTO DailyLogAttachments 
(DailyLogAttachmentGuid, DailyLogGuid, FileName, Description, AttachmentSize) 
VALUES (" + SQLUtils.ToQuotedString(dailyLogAttachment.DailyLogAttachmentGuid) + ", " 
		+ SQLUtils.ToQuotedString(dailyLogAttachment.DailyLogGuid) + ", " 
		+ SQLUtils.ToQuotedString(dailyLogAttachment.FileName) + ", " 
		+ SQLUtils.ToQuotedString(dailyLogAttachment.Description) + ", " 
		+ dailyLogAttachment.AttachmentSize.ToString() + ")";
			}
			else
			{
				// The update rewrites the log key, name, description and size of the row matched
				// by the attachment key. The key itself and the blob are not changed.
				return @"UPDATE DailyLogAttachments 
SET DailyLogAttachments.DailyLogGuid = " + SQLUtils.ToQuotedString(dailyLogAttachment.DailyLogGuid) + @" 
 , DailyLogAttachments.FileName = " + SQLUtils.ToQuotedString(dailyLogAttachment.FileName) + @" 
 , DailyLogAttachments.Description = " + SQLUtils.ToQuotedString(dailyLogAttachment.Description) + @" 
 , DailyLogAttachments.AttachmentSize = " + dailyLogAttachment.AttachmentSize.ToString() + @" 
 WHERE DailyLogAttachments.DailyLogAttachmentGuid = " + SQLUtils.ToQuotedString(dailyLogAttachment.DailyLogAttachmentGuid) + @" 
 ";
			}
		}

		public static bool Save(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment)
		{
			return Save(connection, trans, dailyLogAttachment, false);
		}

		/// <summary>
		/// The choice follows the key and the flag. An empty key goes to Insert. A set key with
		/// forceIsNew false goes to Update. A set key with forceIsNew true is inserted under that
		/// existing key.
		/// </summary>
		public static bool Save(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment, Boolean forceIsNew)
		{
			if(dailyLogAttachment.DailyLogAttachmentGuid == Guid.Empty || forceIsNew)
			{
				return Insert(connection, trans, dailyLogAttachment);
			}

			return Update(connection, trans, dailyLogAttachment);


		}
		/// <summary>
		/// Always returns true; a failed statement surfaces only as an exception from
		/// ExecuteNonQuery.
		/// </summary>
		public static bool Insert(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment)
		{			
			DbCommand dbCmdInsert = connection.CreateCommand();
			dbCmdInsert.CommandText = GetUpdateQuery(dailyLogAttachment, true);
			dbCmdInsert.Transaction = trans;
			dbCmdInsert.ExecuteNonQuery();
			return true;
		}

		/// <summary>
		/// Returns true even when no row matched, because the affected-row count is not read.
		/// </summary>
		public static bool Update(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment)
		{
			DbCommand dbCmdUpdate = connection.CreateCommand();
			dbCmdUpdate.CommandText = GetUpdateQuery(dailyLogAttachment, false);
			dbCmdUpdate.Transaction = trans;
			dbCmdUpdate.ExecuteNonQuery();
			return true;
		}

		/// <summary>
		/// Writes the contents into the Attachment column of the row found by the attachment key,
		/// so Insert must have run first. The stream is used only when FileBytes is null or empty
		/// and FileStreamTemp is set. Otherwise FileBytes is wrapped in a MemoryStream. If both are
		/// null, new MemoryStream(null) throws ArgumentNullException.
		/// </summary>
		public static void SaveFile(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment)
		{
			if(ByteHelper.IsNullOrEmpty(dailyLogAttachment.FileBytes) && dailyLogAttachment.FileStreamTemp != null)
			{
				SqlUtils.SaveBlob(
					connection,
					trans,
					"DailyLogAttachments",
					"Attachment",
					"WHERE DailyLogAttachments.DailyLogAttachmentGuid = " + SQLUtils.ToQuotedString(dailyLogAttachment.DailyLogAttachmentGuid),
					dailyLogAttachment.FileStreamTemp);
			}
			else
			{


				// The using block disposes the MemoryStream even if SaveBlob throws.
				using(MemoryStream stm = new  MemoryStream(dailyLogAttachment.FileBytes))
				{
					SqlUtils.SaveBlob(
						connection,
						trans,
						"DailyLogAttachments",
						"Attachment",
						"WHERE DailyLogAttachments.DailyLogAttachmentGuid = " + SQLUtils.ToQuotedString(dailyLogAttachment.DailyLogAttachmentGuid),
						stm);

					stm.Close();
				}
			}
		}

		/// <summary>
		/// With useStream the blob is left in FileStreamTemp; without it the blob is copied into
		/// FileBytes. In both paths, names ending in docx, xlsx or pptx pass through
		/// ReaderUtils.FixBytes. That EndsWith check is case-sensitive, so a name ending in ".DOCX"
		/// is not matched.
		/// </summary>
		public static void LoadFile(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment, bool useStream)
		{
			if(useStream)
			{
				dailyLogAttachment.FileStreamTemp = SqlUtils.LoadBlob(
					connection,
					trans,
					"DailyLogAttachments",
					"Attachment",
					"WHERE DailyLogAttachments.DailyLogAttachmentGUID = " + SQLUtils.ToQuotedString(dailyLogAttachment.DailyLogAttachmentGuid));

				if (dailyLogAttachment.FileName.EndsWith("docx") || dailyLogAttachment.FileName.EndsWith("xlsx") || dailyLogAttachment.FileName.EndsWith("pptx"))
				{
					ReaderUtils.FixBytes(dailyLogAttachment.FileStreamTemp);
				}
			}
			else
			{
				using(MemoryStream stm = SQLUtils.LoadBlob(
					connection, 
					trans,
					"DailyLogAttachments",
					"Attachment",
					"WHERE DailyLogAttachments.DailyLogAttachmentGUID = " + SQLUtils.ToQuotedString(dailyLogAttachment.DailyLogAttachmentGuid)))
				{
					// A missing blob becomes an empty array, so FileBytes is never left null on
					// this path.
					if(stm == null)
					{
						dailyLogAttachment.FileBytes = new byte[0];
					}
					else
					{
						dailyLogAttachment.FileBytes = stm.ToArray();

						if (dailyLogAttachment.FileName.EndsWith("docx") || dailyLogAttachment.FileName.EndsWith("xlsx") || dailyLogAttachment.FileName.EndsWith("pptx"))
						{
							dailyLogAttachment.FileBytes = ReaderUtils.FixBytes(dailyLogAttachment.FileBytes);
                        }

						stm.Close();
					}
				}
			}
		}


		/// <summary>
		/// Removes the whole row, and with it the Attachment blob stored in that row. Always
		/// returns true whatever the row count.
		/// </summary>
		public static bool Delete(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment)
		{
			DbCommand dbCmdDelete = connection.CreateCommand();
			dbCmdDelete.Transaction = trans;

			dbCmdDelete.CommandText =
			   "DELETE FROM DailyLogAttachments " +                
				  "WHERE DailyLogAttachments.DailyLogAttachmentGUID = " + SQLUtils.ToQuotedString(dailyLogAttachment.DailyLogAttachmentGuid) + " \n";

			dbCmdDelete.ExecuteScalar();

			return true;
		}

		/// <summary>
		/// Always allows deletion and gives an empty reason.
		/// </summary>
		public static bool Deleteable(DbConnection connection, DbTransaction trans, DailyLogAttachment dailyLogAttachment, out string noDeleteReason)
		{
			noDeleteReason = "";

			return true;
		}

		#endregion Update Methods

		#region Custom Query

		/// <summary>
		/// Counts the attachments of one daily log. The key is passed as a command parameter rather
		/// than quoted into the text. The result is 0 when the reader returns no row.
		/// </summary>
		public static int GetCount(DbConnection connection, DbTransaction trans, Guid dailyLogGuid)
		{
			int ret = 0;
			string sql = @"SELECT COUNT(*) AS Counter " + GetPropertiesFrom() + @"
WHERE DailyLogAttachments.DailyLogGuid = @dailyLogGuid
";
			DbCommand dbCmdSelect = connection.CreateCommand();
			dbCmdSelect.CommandText = sql;
			dbCmdSelect.Transaction = trans;

			ConnectionUtils.AddParameter(dbCmdSelect,"DailyLogGuid", dailyLogGuid);

			DbDataReader reader = dbCmdSelect.ExecuteReader();
			try
			{
				if (reader.Read())
				{
					ret = SQLUtils.ReadInt(reader,"Counter");
				}
			}
			finally
			{
				reader.Close();
			}

			return ret;
		}

		#endregion

		#region Query Methods

		/// <summary>
		/// Builds a fresh DailyLogAttachment for every row read and returns an empty list when
		/// nothing matches. The reader is closed in finally.
		/// </summary>
		public static List<DailyLogAttachment> GetList(DbConnection connection, DbTransaction trans, string where)
		{
			List<DailyLogAttachment> list = new List<DailyLogAttachment>();
			string sql = GetPropertiesSelectFrom() + where;

			DbCommand dbCmdSelect = connection.CreateCommand();
			dbCmdSelect.CommandText = sql;
			dbCmdSelect.Transaction = trans;
			DbDataReader reader = dbCmdSelect.ExecuteReader();
			try
			{
				while (reader.Read())
				{
					DailyLogAttachment dailyLogAttachment = new DailyLogAttachment();
					SetPropertiesWithReader(reader, dailyLogAttachment);
					list.Add(dailyLogAttachment);
				}
			}
			finally
			{
				reader.Close();
			}

			return list;
		}

		/// <summary>
		/// The two parts are joined with a newline; for example "WHERE x" and "ORDER BY y" become
		/// "WHERE x\nORDER BY y".
		/// </summary>
		public static List<DailyLogAttachment> GetList(DbConnection connection, DbTransaction trans, string where, string orderBy)
		{
			string whereOrderBy = where + "\n" + orderBy;
			return GetList(connection, trans, whereOrderBy);
		}

		/// <summary>
		/// Returns every attachment of one daily log, sorted by file name.
		/// </summary>
		public static List<DailyLogAttachment> GetList(DbConnection connection, DbTransaction trans, Guid dailyLogGuid)
		{
			return GetList(connection, trans, "WHERE DailyLogAttachments.DailyLogGUID = " + SQLUtils.ToQuotedString(dailyLogGuid), "ORDER BY DailyLogAttachments.FileName");
		}
		#endregion Query Methods
	}
}
