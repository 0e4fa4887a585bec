/*
 * Represents one attachment row of a lost item in the LostItemAttachments table, with its metadata
 * mapped through the DbObject base and its file and thumbnail kept in separate blob columns.
 * Metadata goes out through AddFieldValues, and comes back through GetPropertiesSelectFrom plus
 * SetPropertiesWithReader. The Attachment and Thumbnail blobs move only through explicit calls to
 * SaveFile/LoadFile and SaveThumbnail/LoadThumbnail. File content can sit either in FileBytes or
 * in FileStreamTemp: LoadFile fills one of them depending on its flag, and SaveFile uses the
 * stream only when FileBytes is empty. Every blob call finds the row by LostItemAttachmentGuid, so
 * the key must be set before any of them runs.
 */
using System;
using System.IO;
using Renronia.Data;
using System.Data.Common;
using GalnoBex.Data;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL
{
    public class LostItemAttachment : DbObject, IAttachment, IThumbnail, IAttachmentSaveable
    {
        private Guid lostItemGuid;
        private string fileName = "";
        private string description = "";
        private int attachmentSize;
        private DateTime creationDate;
        private byte[] fileBytes;
        private byte[] thumbnail;
        private System.Drawing.Image thumbnailImage;

        /// <summary>
        /// Kept in the base RecordID, which the constructor ties to the LostItemAttachmentGuid
        /// column.
        /// </summary>
        public Guid   LostItemAttachmentGuid { get { return RecordID; }  set { RecordID = value; } }
        public Guid   LostItemGuid           { get { return lostItemGuid; }  set { lostItemGuid = value; } }
        public string FileName               { get { return fileName; } set { fileName = value; } }
        public string Description            { get { return description; } set { description = value; } }
        public int    AttachmentSize         { get { return attachmentSize; } set { attachmentSize = value; } }
        public DateTime CreationDate        { get { return creationDate; } set { creationDate = value; } }
        public byte[]    FileBytes           { get { return fileBytes; }  set { fileBytes = value; } }
        /// <summary>
        /// Holds blob content as a stream instead of FileBytes; LoadFile sets it when useStream is
        /// true, and SaveFile disposes it and sets it back to null after writing it.
        /// </summary>
        public Stream   FileStreamTemp      {get; set;}
        public byte[]    Thumbnail          { get { return thumbnail; }  set { thumbnail = value; } }
        public System.Drawing.Image ThumbnailImage { get { return thumbnailImage; }  set { thumbnailImage = value; } }

        /// <summary>
        /// A new instance starts as modified and not yet in the database, with the base pointed at
        /// the LostItemAttachments table and its key column.
        /// </summary>
        public LostItemAttachment()
        {
            Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "LostItemAttachments";
            recordIDFieldName = "LostItemAttachmentGuid";
        }

        /// <summary>
        /// Resets the metadata fields and stamps CreationDate with the local current time;
        /// FileBytes, Thumbnail, ThumbnailImage and FileStreamTemp keep whatever they held.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            lostItemGuid = Guid.Empty;
            fileName = "";
            description = "";
            attachmentSize = 0;
            creationDate = DateTime.Now;
        }

        /// <summary>
        /// Adds the metadata columns after the base fields; the blobs are not part of this list and
        /// are written by SaveFile and SaveThumbnail.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("LostItemGuid",              lostItemGuid);
            values.AddFieldValue("FileName",     fileName);
            values.AddFieldValue("Description",     description);
            values.AddFieldValue("AttachmentSize",  attachmentSize);
        }

        /// <summary>
        /// Saves the bytes as a blob in the database
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="trans">Database transaction</param>
        public void SaveFile(DbConnection connection, DbTransaction trans)
        {           
            // The stream path is taken only when FileBytes is null or empty; the finally block
            // disposes and clears FileStreamTemp even if SaveBlob throws, so a stream can be
            // written only once.
            if (ByteHelper.IsNullOrEmpty(fileBytes) && FileStreamTemp != null)
            {
                try
                {
                    GalnoBex.Data.SqlUtils.SaveBlob(connection, trans, "LostItemAttachments", "Attachment", "WHERE LostItemAttachments.LostItemAttachmentGuid = " + SQLUtils.ToQuotedString(this.LostItemAttachmentGuid), FileStreamTemp);
                    return;
                }
                finally {FileStreamTemp.Dispose(); FileStreamTemp = null;}
            }

            // When FileBytes is null and no stream is set, the MemoryStream constructor throws
            // ArgumentNullException.
            using (MemoryStream inStream = new MemoryStream(fileBytes))
            {
                GalnoBex.Data.SqlUtils.SaveBlob(connection, trans, "LostItemAttachments", "Attachment", "WHERE LostItemAttachments.LostItemAttachmentGuid = " + SQLUtils.ToQuotedString(this.LostItemAttachmentGuid), inStream);
                inStream.Close();
            }
        }




        /// <summary>
        /// Loads the bytes from the blob in the database
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="trans">Database transaction</param>
        /// <param name="useStream">Load the data in a stream for efficiency (may not work in all cases)</param>

        public void LoadFile(DbConnection connection, DbTransaction trans, bool useStream)
        {
            // The stream path leaves FileBytes as it was, so a later SaveFile writes
            // FileStreamTemp only if FileBytes is still null or empty.
            if (useStream)
            {
                FileStreamTemp = SqlUtils.LoadBlob(connection, trans, "LostItemAttachments", "Attachment", "WHERE LostItemAttachments.LostItemAttachmentGUID = " + SQLUtils.ToQuotedString(LostItemAttachmentGuid));
            }
            else
            {
                using (MemoryStream outStream = SQLUtils.LoadBlob(connection, trans, "LostItemAttachments", "Attachment", "WHERE LostItemAttachments.LostItemAttachmentGUID = " + SQLUtils.ToQuotedString(LostItemAttachmentGuid)))
                {
                    // A missing blob gives an empty array rather than null, so callers can test
                    // Length.
                    if (outStream == null)
                    {
                        FileBytes = new byte[0];
                        return;
                    }

                    FileBytes = outStream.ToArray();
                    // The suffix test is case-sensitive, so a name ending in DOCX is not passed
                    // through ReaderUtils.FixBytes.
                    if (FileName.EndsWith("docx") || FileName.EndsWith("xlsx") || FileName.EndsWith("pptx"))
                    {
                        FileBytes = ReaderUtils.FixBytes(FileBytes);
                    }
                    outStream.Close();

                }
            }
        }

        /// <summary>
        /// Saves the bytes as a blob in the database
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="trans">Database transaction</param>
        public void SaveThumbnail(DbConnection connection, DbTransaction trans)
        {
            // Requires Thumbnail to be non-null; a null array makes the MemoryStream constructor
            // throw.
            using (MemoryStream inStream = new MemoryStream(thumbnail))
            {
                GalnoBex.Data.SqlUtils.SaveBlob(connection, trans, "LostItemAttachments", "Thumbnail", "WHERE LostItemAttachments.LostItemAttachmentGuid = " + SQLUtils.ToQuotedString(this.LostItemAttachmentGuid), inStream);
                inStream.Close();
            }
        }

        /// <summary>
        /// Loads the bytes from the blob in the database
        /// </summary>
        /// <param name="connection">Database connection</param>
        /// <param name="trans">Database transaction</param>
        public void LoadThumbnail(DbConnection connection, DbTransaction trans)
        {
            using (MemoryStream outStream = SqlUtils.LoadBlobMemory(connection, trans, "LostItemAttachments", "Thumbnail", "WHERE LostItemAttachments.LostItemAttachmentGUID = " + SQLUtils.ToQuotedString(this.LostItemAttachmentGuid)))
            {
                // A missing blob gives an empty array rather than null.
                if (outStream == null)
                {
                    this.Thumbnail = new byte[0];
                    return;
                }

                this.Thumbnail = outStream.ToArray();
                outStream.Close();
            }
        }

        /// <summary>
        /// Returns the column list and FROM clause without a WHERE, so callers append their own
        /// filter; the columns line up with the ones read in SetPropertiesWithReader.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {
            string fromClause = "SELECT " +
                         "LostItemAttachments.LostItemAttachmentGUID\r\n" +
                        ", LostItemAttachments.LostItemGUID, LostItemAttachments.FileName\r\n" +
                        ", LostItemAttachments.Description, LostItemAttachments.AttachmentSize\r\n" +
                        ", LostItemAttachments.CreationDate\r\n" +
                        "FROM LostItemAttachments\r\n";
            return fromClause;
        }

        /// <summary>
        /// Expects a reader positioned on a row that has the GetPropertiesSelectFrom columns; the
        /// base fields are read first, then each metadata field by column name.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            lostItemGuid = SQLUtils.ReadGuid(reader,         "LostItemGuid");
            fileName = SQLUtils.ReadString( reader,         "FileName");
            description = SQLUtils.ReadString( reader,      "Description");
            attachmentSize = SQLUtils.ReadInt(reader,       "AttachmentSize");
            creationDate = SQLUtils.ReadDateTime(reader,    "CreationDate");
        }

    }
}
