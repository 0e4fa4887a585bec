/*
 * Holds one file attached to a found item. Metadata columns are saved through AddFieldValues and
 * read by SetPropertiesWithReader, while the file and its thumbnail sit in the Attachment and
 * Thumbnail blob columns, which separate save and load methods handle. The listing query leaves
 * both blob columns out, so loading metadata never pulls file contents. File data travels either
 * as a byte array or as a stream in FileStreamTemp: SaveFile prefers the bytes and otherwise uses
 * up the stream, and LoadFile fills one or the other depending on useStream. Every blob call finds
 * the row by FoundItemAttachmentGuid.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using Renronia.Data;
using GalnoBex.Data;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL
{
    public class FoundItemAttachment : DbObject, IAttachment, IThumbnail, IAttachmentSaveable
    {
        private Guid foundItemGuid;
        private String fileName = "";
        private String description = "";
        /// <summary>
        /// Stored as given; nothing here computes it from fileBytes.
        /// </summary>
        private int attachmentSize;
        private DateTime creationDate;
        private byte[] fileBytes;
        private byte[] thumbnail;
        private Image thumbnailImage;


        public Guid FoundItemAttachmentGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid FoundItemGuid
        {
            get { return foundItemGuid; }
            set { foundItemGuid = value; }
        }

        public String FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        public int AttachmentSize
        {
            get { return attachmentSize; }
            set { attachmentSize = value; }
        }

        public DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }

        public byte[] FileBytes
        {
            get { return fileBytes; }
            set { fileBytes = value; }
        }
        /// <summary>
        /// Used in place of FileBytes. SaveFile disposes and clears it after writing, and LoadFile
        /// with useStream true leaves an open stream here.
        /// </summary>
        public System.IO.Stream FileStreamTemp { get; set; }

        public byte[] Thumbnail
        {
            get { return thumbnail; }
            set { thumbnail = value; }
        }

        public System.Drawing.Image ThumbnailImage
        {
            get { return thumbnailImage; }
            set { thumbnailImage = value; }
        }


        /// <summary>
        /// New attachments start modified and not in the database, with creationDate set to the
        /// current time by Clear.
        /// </summary>
        public FoundItemAttachment()
        {
            Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "FoundItemAttachments";
            recordIDFieldName = "FoundItemAttachmentGuid";
        }

        /// <summary>
        /// Resets only the metadata fields; fileBytes, thumbnail, thumbnailImage and FileStreamTemp
        /// keep their values.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            foundItemGuid = Guid.Empty;
            fileName = "";
            description = "";
            attachmentSize = 0;
            creationDate = DateTime.Now;
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            // Passes the four metadata columns only. creationDate is not passed, and the blobs are
            // written by SaveFile and SaveThumbnail.
            base.AddFieldValues(values);

            values.AddFieldValue("FoundItemGuid", foundItemGuid);
            values.AddFieldValue("FileName", fileName);
            values.AddFieldValue("Description", description);
            values.AddFieldValue("AttachmentSize", attachmentSize);
        }


        public void SaveFile(DbConnection connection, DbTransaction trans)
        {
            // The stream path is taken only when ByteHelper reports no bytes. If both bytes and
            // stream are present, the bytes win and the stream is left untouched.
            if (ByteHelper.IsNullOrEmpty(fileBytes) && FileStreamTemp != null)
            {
                try
                {
                    SqlUtils.SaveBlob(connection, trans, "FoundItemAttachments", "Attachment",
                                    "WHERE FoundItemAttachments.FoundItemAttachmentGuid = "
                                    + SQLUtils.ToQuotedString(FoundItemAttachmentGuid),
                                    FileStreamTemp);
                }
                finally
                {
                    // Done in finally so the stream is released even if SaveBlob throws; after
                    // this the same stream cannot be saved again.
                    FileStreamTemp.Dispose();
                    FileStreamTemp = null;
                }
            }
            else
            {
                // This branch needs fileBytes to be set whenever FileStreamTemp is null.
                using (MemoryStream stream = new MemoryStream(fileBytes))
                {
                    SqlUtils.SaveBlob(connection, trans, "FoundItemAttachments", "Attachment",
                                    "WHERE FoundItemAttachments.FoundItemAttachmentGuid = "
                                    + SQLUtils.ToQuotedString(FoundItemAttachmentGuid),
                                    stream);

                    stream.Close();
                }
            }
        }

        public void LoadFile(DbConnection connection, DbTransaction trans, bool useStream)
        {
            // With useStream, the stream from LoadBlob stays open in FileStreamTemp and FileBytes
            // is not changed; in this class only SaveFile disposes it.
            if (useStream)
            {
                FileStreamTemp = SqlUtils.LoadBlob(connection, trans, "FoundItemAttachments", "Attachment",
                                                 "WHERE FoundItemAttachments.FoundItemAttachmentGUID = "
                                                 + SQLUtils.ToQuotedString(FoundItemAttachmentGuid));
            }
            else
            {
                using (MemoryStream stream = SQLUtils.LoadBlob(connection, trans, "FoundItemAttachments", "Attachment",
                                                     "WHERE FoundItemAttachments.FoundItemAttachmentGUID = "
                                                     + SQLUtils.ToQuotedString(FoundItemAttachmentGuid)))
                {
                    // When LoadBlob returns null, FileBytes becomes an empty array rather than
                    // null.
                    if (stream == null)
                    {
                        FileBytes = new byte[] { };
                    }
                    else
                    {
                        FileBytes = stream.ToArray();

                        // The check uses FileName, so metadata must be loaded first. EndsWith here
                        // is case-sensitive, so a name ending in DOCX is not passed to FixBytes.
                        if (FileName.EndsWith("docx") || FileName.EndsWith("xlsx") || FileName.EndsWith("pptx"))
                        {
                            FileBytes = ReaderUtils.FixBytes(FileBytes);
                        }

                        stream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the thumbnail byte array to the Thumbnail column; thumbnail must be set before
        /// the call.
        /// </summary>
        public void SaveThumbnail(DbConnection connection, DbTransaction trans)
        {
            using (MemoryStream stream = new MemoryStream(thumbnail))
            {
                SqlUtils.SaveBlob(connection, trans, "FoundItemAttachments", "Thumbnail",
                                "WHERE FoundItemAttachments.FoundItemAttachmentGuid = "
                                    + SQLUtils.ToQuotedString(FoundItemAttachmentGuid),
                                stream);

                stream.Close();
            }
        }

        /// <summary>
        /// Fills Thumbnail as bytes only and does not build ThumbnailImage; a null result from
        /// LoadBlob gives an empty array.
        /// </summary>
        public void LoadThumbnail(DbConnection connection, DbTransaction trans)
        {
            using (MemoryStream stream = SQLUtils.LoadBlob(connection, trans, "FoundItemAttachments", "Thumbnail",
                                                 "WHERE FoundItemAttachments.FoundItemAttachmentGUID = "
                                                 + SQLUtils.ToQuotedString(FoundItemAttachmentGuid)))
            {
                if (stream == null)
                {
                    Thumbnail = new byte[] { };
                }
                else
                {
                    Thumbnail = stream.ToArray();
                    stream.Close();
                }
            }
        }


        /// <summary>
        /// Selects metadata columns only; the Attachment and Thumbnail blobs are fetched by
        /// LoadFile and LoadThumbnail.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {
            string sql = @"SELECT FoundItemAttachments.FoundItemAttachmentGUID
, FoundItemAttachments.FoundItemGUID, FoundItemAttachments.FileName
, FoundItemAttachments.Description, FoundItemAttachments.AttachmentSize
, FoundItemAttachments.CreationDate
FROM FoundItemAttachments
";
            return sql;
        }


        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            // Column names must match those listed in GetPropertiesSelectFrom.
            foundItemGuid = SQLUtils.ReadGuid(reader, "FoundItemGuid");
            fileName = SQLUtils.ReadString(reader, "FileName");
            description = SQLUtils.ReadString(reader, "Description");
            attachmentSize = SQLUtils.ReadInt(reader, "AttachmentSize");
            creationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
        }
    }
}
