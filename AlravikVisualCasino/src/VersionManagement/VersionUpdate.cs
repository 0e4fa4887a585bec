/*
 * Maps one row of the VersionUpdates table, an update file tied to a version, onto a DbObject
 * whose base class does fetch and save. It adds static helpers that work on the table directly.
 * The file body lives in a blob column beside the row: SaveUpdate saves the row, sets FileSize
 * from the stream length and stores the blob, and GetFile reads the blob back. Rank orders the
 * updates within one version. GetNextRank picks a new rank, RankUp and RankDown swap a row with
 * its nearest neighbour, and GetList returns the updates sorted. The database helpers run on the
 * caller's connection and transaction.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Collections.Generic;

using Renronia.Data;
using GalnoBex.Data;
using GalnoBex.IO;

namespace VersionManagement
{
	public class VersionUpdate : Renronia.Data.DbObject, IComparable
	{
		#region Constants
		private const string tableName			= "VersionUpdates";
		private const string recordIDFieldName	= "VersionUpdateGUID";
		#endregion

		#region Variables
		private Guid versionGuid;
		private string originalFileName;
		private string targetFileName;
		private FileType fileType;
		private long fileSize;
		private string description;
		private int rank;
		private DateTime creationDate;
		#endregion

		#region Properties
		/// <summary>
		/// The key is the base class's RecordID, so setting this property also sets the record that
		/// Save and the blob WHERE clauses refer to.
		/// </summary>
		public Guid VersionUpdateGuid
		{
			get { return RecordID; }
			set { RecordID = value; }
		}

		public Guid VersionGuid
		{
			get { return versionGuid; }
			set { versionGuid = value; }
		}

		public string OriginalFileName
		{
			get { return originalFileName; }
			set { originalFileName = value; }
		}

		public string TargetFileName
		{
			get { return targetFileName; }
			set { targetFileName = value; }
		}

		public FileType FileType
		{
			get { return fileType; }
			set { fileType = value; }
		}

		public long FileSize
		{
			get { return fileSize; }
			set { fileSize = value; }
		}

		public string FileSizeDisplay
		{
			get 
			{
				string size;
				
				// Picks the largest unit the size reaches, using 1024-based thresholds. For
				// example, 1572864 bytes is at least 1048576 but below 1073741824, so it shows as
				// 1.5 MB.
				if (fileSize >= 1073741824)
				{
					size = string.Format("{0:##.##}", fileSize / 1073741824f) + " GB";
				}
				else
				if (fileSize >= 1048576)
				{
					size = string.Format("{0:##.##}", fileSize / 1048576f) + " MB";
				}
				else
				if (fileSize >= 1024)
				{
					size = string.Format("{0:##.##}", fileSize / 1024) + " KB";
				}
				else
				{
					size = string.Format("{0:##.##}", fileSize) + " bytes";
				}

				return size;
			}
		}

		public string Description
		{
			get { return description; }
			set { description = value; }
		}

		public int Rank
		{
			get { return rank; }
			set { rank = value; }
		}

		public DateTime CreationDate
		{
			get { return creationDate; }
			set { creationDate = value; }
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Create a new default instance of VersionUpdate.
		/// </summary>
		public VersionUpdate()
		{
			TableName = tableName;
			RecordIDFieldName = recordIDFieldName;
		}

		/// <summary>
		/// Create a new instance of VersionUpdate identified by versionUpdateGuid.
		/// </summary>
		public VersionUpdate(Guid versionUpdateGuid) 
			: this()
		{
			RecordID = versionUpdateGuid;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Supplies the column values that the base class writes. FileSize and CreationDate are not
		/// among them, which is why SaveUpdate writes FileSize itself. FileType is stored as its
		/// enum name, which SetPropertiesWithReader parses back.
		/// </summary>
		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues (values);

			values.AddFieldValue("VersionGuid", versionGuid);
			values.AddFieldValue("OriginalFileName", originalFileName);
			values.AddFieldValue("TargetFileName", targetFileName);
			values.AddFieldValue("FileType", fileType.ToString());
			values.AddFieldValue("Description", description, 1000);
			values.AddFieldValue("Rank", rank);
		}

		/// <summary>
		/// Resets every field to a default. The creation date becomes the current local time, not
		/// an empty value.
		/// </summary>
		public override void Clear()
		{
			base.Clear ();

			versionGuid = Guid.Empty;
			originalFileName = "";
			targetFileName = "";
			fileType = FileType.Application;
			fileSize = 0;
			description = "";
			rank = 0;
			creationDate = DateTime.Now;
		}

		/// <summary>
		/// Reads the columns that GetSql selects. FileType has no fallback, so a missing or unknown
		/// name makes Enum.Parse throw. CreationDate falls back to the value the field already
		/// holds.
		/// </summary>
		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader (reader);

			versionGuid			= reader.ReadGuid("VersionGuid", Guid.Empty);
			originalFileName	= reader.ReadString("OriginalFileName", "");
			targetFileName		= reader.ReadString("TargetFileName", "");
			fileType			= (FileType)Enum.Parse(typeof(FileType), reader.ReadString("FileType"));
			fileSize			= reader.ReadInt64("FileSize");
			description			= reader.ReadString("Description", "");
			rank				= reader.ReadInt("Rank", 0);
			creationDate		= reader.ReadDateTime("CreationDate", creationDate);
		}

		/// <summary>
		/// Compares the other object against this one, not this one against the other, so a sort
		/// puts higher ranks first. For example, if this has rank 2 and the other has rank 5,
		/// 5.CompareTo(2) is positive and this sorts after it. Equal ranks fall back to the record
		/// GUID, also reversed.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj is VersionUpdate)
			{
				VersionUpdate versionUpdate = (VersionUpdate)obj;
				if (versionUpdate.Rank == Rank)
				{
					return versionUpdate.RecordID.CompareTo(RecordID);
				}
				else
				{
					return versionUpdate.Rank.CompareTo(Rank);
				}
			}
			else
			{
				throw new ArgumentException("VersionUpdate.CompareTo() - object is not a Version Update");
			}
		}

		/// <summary>
		/// The where and orderBy strings are appended verbatim, each on its own line, so callers
		/// must include the WHERE and ORDER BY keywords themselves. Empty strings leave a select
		/// over the whole table.
		/// </summary>
		public static string GetSql(string where, string orderBy)
		{
			string sql =
"SELECT \r\n" +
"VersionUpdates.VersionUpdateGUID,\r\n" +
"VersionUpdates.VersionGuid,\r\n" +
"VersionUpdates.OriginalFileName,\r\n" +
"VersionUpdates.TargetFileName,\r\n" +
"VersionUpdates.FileType,\r\n" +
"VersionUpdates.FileSize,\r\n" +
"VersionUpdates.Description,\r\n" +
"VersionUpdates.Rank,\r\n" +
"VersionUpdates.CreationDate\r\n" +
"FROM VersionUpdates\r\n" +
where + "\r\n" +
orderBy;

			return sql;
		}

		/// <summary>
		/// Saves the row first. The UPDATE and the blob write that follow both find it by the same
		/// GUID clause. FileSize comes from stream.Length because AddFieldValues does not write
		/// that column.
		/// </summary>
		public static void SaveUpdate(DbConnection connection, DbTransaction trans, VersionUpdate versionUpdate, Stream stream)
		{
			versionUpdate.Save(connection, trans);

			using(DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText = "UPDATE VersionUpdates SET FileSize = " + stream.Length.ToString() + 
					"\r\nWHERE VersionUpdates.VersionUpdateGUID = " + versionUpdate.VersionUpdateGuid.ToQuotedString();
				command.ExecuteNonQuery();
			}

			SqlUtils.SaveBlob(connection, trans, tableName, "FileData", 
				"WHERE VersionUpdates.VersionUpdateGUID = " + versionUpdate.VersionUpdateGuid.ToQuotedString(),
				stream);
		}

		/// <summary>
		/// Only the GUID of the passed object is used to find the blob. VersionXml disposes the
		/// returned temporary stream after use.
		/// </summary>
		public static FileStreamTemp GetFile(DbConnection connection, DbTransaction trans, VersionUpdate versionUpdate)
		{
			return SqlUtils.LoadBlob(connection, trans, tableName, "FileData", 
				"WHERE VersionUpdates.VersionUpdateGUID = " + versionUpdate.VersionUpdateGuid.ToQuotedString());
		}

		/// <summary>
		/// Wraps the GUID in a throwaway instance so the overload above can build the WHERE clause.
		/// </summary>
		public static FileStreamTemp GetFile(DbConnection connection, DbTransaction trans, Guid versionUpdateGuid)
		{
			VersionUpdate versionUpdate = new VersionUpdate();
			versionUpdate.VersionUpdateGuid = versionUpdateGuid;
			return GetFile(connection, trans, versionUpdate);
		}

		/// <summary>
		/// Returns one above the highest rank in the version, without filling gaps. For example,
		/// with ranks 0, 1 and 4 already present, the next rank is 5.
		/// </summary>
		public static int GetNextRank(DbConnection connection, DbTransaction trans, Guid versionGuid)
		{
			using(DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText = "SELECT MAX(Rank) AS Rank FROM VersionUpdates\r\n" +
					"WHERE VersionUpdates.VersionGuid = " + versionGuid.ToQuotedString();

				using(DbDataReader reader = command.ExecuteReader())
				{
					if (reader.Read())
					{
						return reader.ReadInt("Rank") + 1;
					}
					else
					{
						return 0;
					}
				}
			}
		}

		/// <summary>
		/// Moves an update one place earlier. It takes the row in the same version with the largest
		/// rank below the current one and swaps the two ranks. For example, with ranks 0, 3 and 7
		/// and the current update at 7, the row at 3 is picked, leaving the current update at 3 and
		/// the other at 7. If no lower row exists, the update is already first and nothing changes.
		/// </summary>
		public static void RankUp(DbConnection connection, DbTransaction trans, Guid versionUpdateGuid)
		{
			VersionUpdate currentVersionUpdate = new VersionUpdate();
			VersionUpdate prevVersionUpdate = new VersionUpdate();

			currentVersionUpdate.Fetch(connection, trans,
				VersionUpdate.GetSql("WHERE VersionUpdateGuid = " + versionUpdateGuid.ToQuotedString(), ""));

			if (!prevVersionUpdate.Fetch(connection, trans,
				VersionUpdate.GetSql("WHERE VersionUpdates.Rank < " + currentVersionUpdate.Rank.ToString() +
					"\r\nAND VersionUpdates.VersionGUID = " + currentVersionUpdate.VersionGuid.ToQuotedString(),
					"ORDER BY VersionUpdates.Rank DESC")))
			{
				return;
			}

			SwapRanks(connection, trans, currentVersionUpdate, prevVersionUpdate);
		}

		/// <summary>
		/// Mirror of RankUp. It takes the smallest rank above the current one, sorted ascending,
		/// and returns unchanged when the update is already last.
		/// </summary>
		public static void RankDown(DbConnection connection, DbTransaction trans, Guid versionUpdateGuid)
		{
			VersionUpdate currentVersionUpdate = new VersionUpdate();
			VersionUpdate nextVersionUpdate = new VersionUpdate();

			currentVersionUpdate.Fetch(connection, trans,
				VersionUpdate.GetSql("WHERE VersionUpdateGuid = " + versionUpdateGuid.ToQuotedString(), ""));

			if (!nextVersionUpdate.Fetch(connection, trans,
				VersionUpdate.GetSql("WHERE VersionUpdates.Rank > " + currentVersionUpdate.Rank.ToString() +
					"\r\nAND VersionUpdates.VersionGUID = " + currentVersionUpdate.VersionGuid.ToQuotedString(),
					"ORDER BY VersionUpdates.Rank")))
			{
				return;
			}

			SwapRanks(connection, trans, currentVersionUpdate, nextVersionUpdate);
		}

		/// <summary>
		/// Gives each row the other's rank in two separate UPDATEs, both in the caller's
		/// transaction. The in-memory ranks are swapped last so that both statements use the values
		/// read before the swap.
		/// </summary>
		private static void SwapRanks(DbConnection connection, DbTransaction trans, 
			VersionUpdate versionUpdate1, VersionUpdate versionUpdate2)
		{
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText = "UPDATE VersionUpdates SET Rank = " + versionUpdate2.Rank.ToString() + 
					"\r\nWHERE VersionUpdates.VersionUpdateGuid = " + versionUpdate1.VersionUpdateGuid.ToQuotedString();
				command.ExecuteNonQuery();
			}

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText = "UPDATE VersionUpdates SET Rank = " + versionUpdate1.Rank.ToString() +
					"\r\nWHERE VersionUpdates.VersionUpdateGuid = " + versionUpdate2.VersionUpdateGuid.ToQuotedString();
				command.ExecuteNonQuery();
			}

			int rank = versionUpdate2.Rank;
			versionUpdate2.Rank = versionUpdate1.Rank;
			versionUpdate1.Rank = rank;
		}

		/// <summary>
		/// Returns the updates of one version in ascending rank, the same order RankUp and RankDown
		/// step through. An unknown GUID yields an empty list.
		/// </summary>
		public static List<VersionUpdate> GetList(DbConnection connection, DbTransaction trans, Guid versionGuid)
		{
			List<VersionUpdate> versionUpdates = new List<VersionUpdate>();

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText = 
					VersionUpdate.GetSql("WHERE VersionUpdates.VersionGuid = " + versionGuid.ToQuotedString(), "ORDER BY VersionUpdates.Rank");

				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						VersionUpdate versionUpdate = new VersionUpdate();
						versionUpdate.SetPropertiesWithReader(reader);
						versionUpdates.Add(versionUpdate);
					}
				}
			}

			return versionUpdates;
		}
		#endregion
	}
}
