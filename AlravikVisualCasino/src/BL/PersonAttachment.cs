using Renronia.Data;
using GalnoBex.Data;
using GalnoBex.Utils;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// A file attached to a person.
    /// </summary>
    public class PersonAttachment : IAttachment, IThumbnail
    {
        /// <summary>
        /// Only the metadata fields are stored by Insert and Update; fileBytes and thumbnail go to
        /// separate blob columns through SaveFile and SaveThumbnail.
        /// </summary>
        private Guid personAttachmentGuid;
        private Guid personGuid;
        private int attachmentSize;
        private DateTime creationDate;
        private byte[] fileBytes;
        private byte[] thumbnail;
        private Image thumbnailImage;
        private string fileName = "";
        private string description = "";

        /// <summary>
        /// Initializes a new instance of the PersonAttachment class.
        /// </summary>
        public PersonAttachment()
        {
            // An empty PersonAttachmentGuid marks the object as new, so Save inserts it and
            // assigns a fresh Guid.
            ClearFields();
        }

        /// <summary>
        /// Gets or sets the PersonAttachment Guid.
        /// </summary>
        public Guid PersonAttachmentGuid
        {
            get { return personAttachmentGuid; }
            set { personAttachmentGuid = value; }
        }

        /// <summary>
        /// Gets or sets the Person Guid.
        /// </summary>
        public Guid PersonGuid
        {
            get { return personGuid; }
            set { personGuid = value; }
        }

        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Gets or sets the attachment size.
        /// </summary>
        public int AttachmentSize
        {
            get { return attachmentSize; }
            set { attachmentSize = value; }
        }

        /// <summary>
        /// Gets or sets the creation date.
        /// </summary>
        public DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }

        /// <summary>
        /// Gets or sets the file bytes.
        /// </summary>
        public byte[] FileBytes
        {
            get { return fileBytes; }
            set { fileBytes = value; }
        }

        /// <summary>
        /// Gets or sets the temporary file stream.
        /// </summary>
        public Stream FileStreamTemp { get; set; }

        /// <summary>
        /// Gets or sets the thumbnail bytes.
        /// </summary>
        public byte[] Thumbnail
        {
            get { return thumbnail; }
            set { thumbnail = value; }
        }

        /// <summary>
        /// Gets or sets the thumbnail image.
        /// </summary>
        public Image ThumbnailImage
        {
            get { return thumbnailImage; }
            set { thumbnailImage = value; }
        }

        /// <summary>
        /// Resets the fields to their default values.
        /// </summary>
        public void ClearFields()
        {
            // FileBytes, Thumbnail, ThumbnailImage and FileStreamTemp are not reset here, so
            // clearing keeps any loaded file or thumbnail data.
            personAttachmentGuid = Guid.Empty;
            personGuid = Guid.Empty;
            fileName = "";
            description = "";
            attachmentSize = 0;
            // This local time is a placeholder only; Insert and Update never write CreationDate,
            // and Refresh replaces it with the stored value.
            creationDate = DateTime.Now;
        }
    }

    /// <summary>
    /// Database operations for a person attachment.
    /// </summary>
    public class PersonAttachmentDb
    {
        /// <summary>
        /// Get the select part of the query used for reading a PersonAttachment.
        /// </summary>
        /// <returns>The select query.</returns>
        public static string GetPropertiesSelect()
        {
            // The Attachment and Thumbnail blob columns are left out, so lists and refreshes never
            // load file content; LoadFile and LoadThumbnail read those columns.
            return @"SELECT PersonAttachments.PersonAttachmentGuid
, PersonAttachments.PersonGuid
, PersonAttachments.FileName
, PersonAttachments.Description
, PersonAttachments.AttachmentSize
, PersonAttachments.CreationDate
" ;
        }

        /// <summary>
        /// Get the from part of the query to select a PersonAttachment.
        /// </summary>
        /// <returns>The from clause.</returns>
        public static string GetPropertiesFrom()
        {
            return "FROM PersonAttachments \n";
        }

        /// <summary>
        /// Get the select and from clauses for PersonAttachment object.
        /// </summary>
        /// <returns>The select and from clauses.</returns>
        public static string GetPropertiesSelectFrom()
        {
            // Callers append a clause that starts with WHERE or ORDER BY, or nothing for all rows;
            // the trailing newline keeps it apart from the table name.
            return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
        }

        /// <summary>
        /// Set the PersonAttachment properties from a SqlDataReader.
        /// </summary>
        /// <param name="reader">The data reader with the PersonAttachment query.</param>
        /// <param name="personAttachment">The data object to set with the values.</param>
        public static void SetPropertiesWithReader(DbDataReader reader, PersonAttachment personAttachment)
        {
            // These column names must match the columns listed in GetPropertiesSelect.
            personAttachment.PersonAttachmentGuid = SQLUtils.ReadGuid(reader, "PersonAttachmentGuid");
            personAttachment.PersonGuid = SQLUtils.ReadGuid(reader, "PersonGuid");
            personAttachment.FileName = SQLUtils.ReadString(reader, "FileName");
            personAttachment.Description = SQLUtils.ReadString(reader, "Description");
            personAttachment.AttachmentSize = SQLUtils.ReadInt(reader, "AttachmentSize");
            personAttachment.CreationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
        }

        /// <summary>
        /// Refreshes the PersonAttachment with the data from the Database.
        /// </summary>
        /// <param name="connection">The transaction connection to the Database.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personAttachment">The data object to refresh.</param>
        /// <param name="personAttachmentGuid">The PersonAttachment record id to refresh.</param>
        /// <returns>True if found else false.</returns>
        public static bool Refresh(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment, Guid personAttachmentGuid)
        {
            return Refresh(connection, trans, personAttachment, "WHERE PersonAttachments.PersonAttachmentGuid = " + SQLUtils.ToQuotedString(personAttachmentGuid));
        }

        /// <summary>
        /// Refreshes the PersonAttachment with the data from the Database.
        /// </summary>
        /// <param name="connection">Database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personAttachment">The data object to refresh.</param>
        /// <returns>True if found else False.</returns>
        public static bool Refresh(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment)
        {
            // With an empty Guid no row matches, so this returns false and leaves the object
            // unchanged.
            return Refresh(connection, trans, personAttachment, personAttachment.PersonAttachmentGuid);
        }

        /// <summary>
        /// Refresh the values of the PersonAttachment.
        /// </summary>
        /// <param name="connection">Database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personAttachment">The data object to refresh.</param>
        /// <param name="where">The where clause.</param>
        /// <returns>True if found else False.</returns>
        public static bool Refresh(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment, string where)
        {
            // The where text is appended exactly as given. Only the first row is read, and if
            // nothing matches the object is left untouched.
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = PersonAttachmentDb.GetPropertiesSelectFrom() + where;
            cmd.Transaction = trans;
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    PersonAttachmentDb.SetPropertiesWithReader(reader, personAttachment);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Create a PersonAttachment with the data object with the given PersonAttachment Guid in the Database.
        /// </summary>
        /// <param name="connection">Database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personAttachmentGuid">The PersonAttachment Guid to create object from.</param>
        /// <returns>Returns the PersonAttachment object.</returns>
        public static PersonAttachment Create(DbConnection connection, DbTransaction trans, Guid personAttachmentGuid)
        {
            // Returns null when no row has this Guid, so callers must check before use.
            PersonAttachment personAttachment = new PersonAttachment();
            if (Refresh(connection, trans, personAttachment, personAttachmentGuid))
            {
                return personAttachment;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the update query for PersonAttachment.
        /// </summary>
        /// <param name="cmd">The command that receives the query parameters.</param>
        /// <param name="personAttachment">The personAttachment object to insert or update.</param>
        /// <param name="isInsert">A value indicating whether this is an insert.</param>
        /// <returns>The update query.</returns>
        private static string GetUpdateQuery(DbCommand cmd, PersonAttachment personAttachment, bool isInsert)
        {
            // Parameters are added to the caller's command before its text exists, so the returned
            // SQL must run on this same cmd. A null name or description is stored as DBNull.
            ConnectionUtils.AddParameter(cmd, "FileName", (object)personAttachment.FileName ?? DBNull.Value);
            ConnectionUtils.AddParameter(cmd, "Description", (object)personAttachment.Description ?? DBNull.Value);
            if (isInsert)
            {
                // This writes the new Guid back to the object, so after Insert the caller can pass
                // it to SaveFile and SaveThumbnail, which find the row by this Guid.
                if (personAttachment.PersonAttachmentGuid.Equals(Guid.Empty))
                {
                    personAttachment.PersonAttachmentGuid = Guid.NewGuid();
                }

                // CreationDate and the blob columns are not in the column list.
                return @"INSERT INTO PersonAttachments 
(PersonAttachmentGuid, PersonGuid, FileName, Description, AttachmentSize) 
VALUES (" + SQLUtils.ToQuotedString(personAttachment.PersonAttachmentGuid) + ", " + SQLUtils.ToQuotedString(personAttachment.PersonGuid) + ", " + 
"@FileName, " + 
"@Description, " + personAttachment.AttachmentSize.ToString() + ")";
            }
            else
            {
                // Update rewrites PersonGuid, FileName, Description and AttachmentSize only.
                // CreationDate and the blobs keep their stored values.
                return @"UPDATE PersonAttachments 
SET PersonAttachments.PersonGuid = " + SQLUtils.ToQuotedString(personAttachment.PersonGuid) + @" 
 , PersonAttachments.FileName = @FileName" + @" 
 , PersonAttachments.Description = @Description" + @" 
 , PersonAttachments.AttachmentSize = " + personAttachment.AttachmentSize.ToString() + @" 
 WHERE PersonAttachments.PersonAttachmentGuid = " + SQLUtils.ToQuotedString(personAttachment.PersonAttachmentGuid) + " \n "; 
            }
        }

        /// <summary>
        /// Save the PersonAttachment into the database.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personAttachment">The Attachment object.</param>
        /// <param name="ForceIsNew">Indicates whether this is a new record.</param>
        /// <returns>True if the change is successfull else false.</returns>
        public static bool Save(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment, bool ForceIsNew)
        {
            // ForceIsNew lets a caller insert a record whose Guid it set in advance; otherwise a
            // non-empty Guid means the row already exists.
            if (personAttachment.PersonAttachmentGuid == Guid.Empty | ForceIsNew)
            {
               return Insert(connection, trans, personAttachment);
            }
            else
            {
                return Update(connection, trans, personAttachment);
            }
        }

        /// <summary>
        /// Save the PersonAttachment into the database.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personAttachment">The Attachment object.</param>
        /// <returns>True if the change is successfull else false.</returns>
        public static bool Save(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment)
        {
            return Save(connection, trans, personAttachment, false);
        }

        /// <summary>
        /// Insert the PersonAttachment into the database.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personAttachment">The PersonAttachment object.</param>
        /// <returns>True if the change is successfull else false.</returns>
        public static bool Insert(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment)
        {
            DbCommand cmd = connection.CreateCommand();
            // GetUpdateQuery also fills in a missing Guid and adds the parameters to this command.
            cmd.CommandText = PersonAttachmentDb.GetUpdateQuery(cmd, personAttachment, true);
            cmd.Transaction = trans;
            // Only the metadata row is written here; call SaveFile and SaveThumbnail afterwards,
            // since they address this row by its Guid.
            cmd.ExecuteNonQuery();
             return true;
        }

        /// <summary>
        /// Update the PersonAttachment into the database.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personAttachment">The PersonAttachment object.</param>
        /// <returns>True if the change is successfull else false.</returns>
        public static bool Update(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment)
        {
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = PersonAttachmentDb.GetUpdateQuery(cmd, personAttachment, false);
            cmd.Transaction = trans;
            // The affected row count is not read, so true comes back even when no row has this
            // Guid.
            cmd.ExecuteNonQuery();
           
            return true;
        }

        /// <summary>
        /// Save the FileBytes object.
        /// </summary>
        /// <param name="connection">The Database connection.</param>
        /// <param name="trans">The Database transaction.</param>
        /// <param name="personAttachment">The attachment object.</param>
        public static void SaveFile(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment)
        {
            // The stream is used only when FileBytes is null or empty. The finally block disposes
            // and clears it even when SaveBlob throws, so the same stream is never saved twice.
            if (ByteHelper.IsNullOrEmpty(personAttachment.FileBytes) && personAttachment.FileStreamTemp != null)
            {
                try
                {
                    SqlUtils.SaveBlob(connection, trans, "PersonAttachments", "Attachment", "WHERE PersonAttachments.PersonAttachmentGuid = " + SQLUtils.ToQuotedString(personAttachment.PersonAttachmentGuid), personAttachment.FileStreamTemp);
                }
                finally
                {
                    personAttachment.FileStreamTemp.Dispose();
                    personAttachment.FileStreamTemp = null;
                }
            }
            else
            {
                // This branch also runs when FileBytes is null and there is no stream; new
                // MemoryStream(null) then throws ArgumentNullException. An empty array with no
                // stream writes an empty blob.
                using (MemoryStream memoryStream = new MemoryStream(personAttachment.FileBytes))
                {
                    SqlUtils.SaveBlob(connection, trans, "PersonAttachments", "Attachment", "WHERE PersonAttachments.PersonAttachmentGuid = " + SQLUtils.ToQuotedString(personAttachment.PersonAttachmentGuid), memoryStream);
                    memoryStream.Close();
                }
            }
        }

        /// <summary>
        /// Load the FileBytes object.
        /// </summary>
        /// <param name="connection">The Database connection.</param>
        /// <param name="trans">The Database transaction.</param>
        /// <param name="personAttachment">The attachment object.</param>
        /// <param name="useStream">Use SqlDataStream for loading.</param>
        public static void LoadFile(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment, bool useStream)
        {
            // The stream is kept in FileStreamTemp and stays open. SaveFile disposes it only when
            // it saves from that stream, so in other cases the caller owns it.
            if (useStream == true)
            {
                personAttachment.FileStreamTemp = SqlUtils.LoadBlob(connection, trans, "PersonAttachments", "Attachment", "WHERE PersonAttachments.PersonAttachmentGUID = " + SQLUtils.ToQuotedString(personAttachment.PersonAttachmentGuid));
                // EndsWith here is case-sensitive, so "REPORT.DOCX" skips FixBytes, while
                // "report.docx" gets it.
                if (personAttachment.FileName.EndsWith("docx") || personAttachment.FileName.EndsWith("xlsx") || personAttachment.FileName.EndsWith("pptx"))
                {
                    ReaderUtils.FixBytes(personAttachment.FileStreamTemp);
                }
            }
            else
            {
                using (MemoryStream memoryStream = SqlUtils.LoadBlobMemory(connection, trans, "PersonAttachments", "Attachment", "WHERE PersonAttachments.PersonAttachmentGUID = " + SQLUtils.ToQuotedString(personAttachment.PersonAttachmentGuid)))
                {
                    // A missing blob becomes an empty array, so FileBytes is never null after a
                    // load without a stream.
                    if (memoryStream == null)
                    {
                        personAttachment.FileBytes = new byte[0];
                    }
                    else
                    {
                        personAttachment.FileBytes = memoryStream.ToArray();
                        if (personAttachment.FileName.EndsWith("docx") || personAttachment.FileName.EndsWith("xlsx") || personAttachment.FileName.EndsWith("pptx"))
                        {
                            // The fixed array replaces the bytes read from the database.
                            personAttachment.FileBytes = ReaderUtils.FixBytes(personAttachment.FileBytes);
                        }

                        memoryStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Save the Thumbnail object.
        /// </summary>
        /// <param name="connection">The Database connection.</param>
        /// <param name="trans">The Database transaction.</param>
        /// <param name="personAttachment">The Attachment object.</param>
        public static void SaveThumbnail(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment)
        {
            // Thumbnail must be set; new MemoryStream(null) throws ArgumentNullException.
            using (MemoryStream memoryStream = new MemoryStream(personAttachment.Thumbnail))
            {
                SqlUtils.SaveBlob(connection, trans, "PersonAttachments", "Thumbnail", "WHERE PersonAttachments.PersonAttachmentGuid = " + SQLUtils.ToQuotedString(personAttachment.PersonAttachmentGuid), memoryStream);
                memoryStream.Close();
            }
        }

        /// <summary>
        /// Load the Thumbnail object.
        /// </summary>
        /// <param name="connection">The Database connection.</param>
        /// <param name="trans">The Database transaction.</param>
        /// <param name="personAttachment">The attachment object.</param>
        public static void LoadThumbnail(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment)
        {
            // Only the raw Thumbnail bytes are filled in; ThumbnailImage is not built here.
            using (MemoryStream memoryStream = SqlUtils.LoadBlobMemory(connection, trans, "PersonAttachments", "Thumbnail", "WHERE PersonAttachments.PersonAttachmentGUID = " + SQLUtils.ToQuotedString(personAttachment.PersonAttachmentGuid)))
            {
                if (memoryStream == null)
                {
                    personAttachment.Thumbnail = new byte[0];
                }
                else
                {
                    personAttachment.Thumbnail = memoryStream.ToArray();
                    memoryStream.Close();
                }
            }
        }

        /// <summary>
        /// Delete the PersonAttachment from the database.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personAttachment">The PersonAttachment to delete.</param>
        /// <returns>True if the change is successfull else false.</returns>
        public static bool Delete(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment)
        {
            // The file and thumbnail blobs are columns of this same row, so they are removed with
            // it.
            DbCommand cmd = connection.CreateCommand();
            cmd.Transaction = trans;
            cmd.CommandText = @"DELETE FROM PersonAttachments WHERE PersonAttachments.PersonAttachmentGUID = " + SQLUtils.ToQuotedString(personAttachment.PersonAttachmentGuid) + " \n";
            // The scalar result is discarded, and true comes back even if no row matched.
            cmd.ExecuteScalar();

            return true;
        }

        /// <summary>
        /// Evaluates whether a PersonAttachment is eligible for deletion.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personAttachment">PersonAttachment object to evaluate.</param>
        /// <param name="noDeleteReason">String indicating why a PersonAttachment cannot be deleted.</param>
        /// <returns>Boolean indicating if the PersonAttachment is eligible for deletion.</returns>
        public static bool Deleteable(DbConnection connection, DbTransaction trans, PersonAttachment personAttachment, out string noDeleteReason)
        {
            // There are no delete restrictions for attachments: this always allows deletion with
            // an empty reason.
            noDeleteReason = "";
            return true;
        }

        /// <summary>
        /// Gets the PersonAttachment from the given SqlDataReader.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="where">The where clause.</param>
        /// <returns>PersonAttachmentList.</returns>
        public static List<PersonAttachment> GetList(DbConnection connection, DbTransaction trans, string where)
        {
            List<PersonAttachment> personAttachmentList = new List<PersonAttachment>();
            // An empty where returns every attachment row. When nothing matches, the result is an
            // empty list, never null.
            string personAttachmentSql = PersonAttachmentDb.GetPropertiesSelectFrom() + where;

            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = personAttachmentSql;
            cmd.Transaction = trans;
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    PersonAttachment personAttachment = new PersonAttachment();
                    PersonAttachmentDb.SetPropertiesWithReader(reader, personAttachment);
                    personAttachmentList.Add(personAttachment);
                }
            }

            return personAttachmentList;
        }

        /// <summary>
        /// Gets the PersonAttachment from the given SqlDataReader.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="where">The where clause.</param>
        /// <param name="orderBy">The order by clause.</param>
        /// <returns>PersonAttachment List.</returns>
        public static List<PersonAttachment> GetList(DbConnection connection, DbTransaction trans, string where, string orderBy)
        {
            // Either part may be empty. Passing only "ORDER BY ..." as orderBy sorts all rows.
            string sqlWhere = where + "\n" + orderBy;
            return GetList(connection, trans, sqlWhere);
        }

        /// <summary>
        /// Gets the PersonAttachment from the given SqlDataReader and personGuid.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personGuid">The person Guid for filter.</param>
        /// <returns>PersonAttachment List.</returns>
        public static List<PersonAttachment> GetList(DbConnection connection, DbTransaction trans, Guid personGuid)
        {
            // Sorted by FileName, so one person's attachments list alphabetically.
            return GetList(connection, trans, "WHERE PersonAttachments.PersonGUID = " + SQLUtils.ToQuotedString(personGuid), "ORDER BY PersonAttachments.FileName");
        }

        /// <summary>
        /// GetCount.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="trans">The database transaction.</param>
        /// <param name="personGuid">The person Guid for filter.</param>
        /// <returns>PersonAttachment count.</returns>
        public static int GetCount(DbConnection connection, DbTransaction trans, Guid personGuid)
        {
            int count = 0;
            // Unlike the other queries, the person Guid goes in as a parameter here, not as a
            // quoted literal.
            string sqlCount = @"SELECT COUNT(*) AS Counter " + PersonAttachmentDb.GetPropertiesFrom() + @"
WHERE PersonAttachments.PersonGuid = @PersonGuid
";

            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = sqlCount;
            cmd.Transaction = trans;
            ConnectionUtils.AddParameter(cmd, "PersonGuid", personGuid);
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    // COUNT(*) returns one row even when nothing matches, giving 0. The preset 0
                    // covers the case where no row is read.
                    count = SQLUtils.ReadInt(reader, "Counter");
                }
            }

            return count;
        }
    }
}
