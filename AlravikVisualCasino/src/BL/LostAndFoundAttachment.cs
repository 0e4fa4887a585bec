/*
 * Represents one file attached to a lost-and-found record, stored as a row of
 * LostAndFoundAttachments. Scalar columns go through the DbObject base, written by AddFieldValues
 * and read by SetPropertiesWithReader. The file and thumbnail blobs move separately through
 * SaveFile/LoadFile and SaveThumbnail/LoadThumbnail, which find the row by
 * LostAndFoundAttachmentGuid, so the record id must be set before they run. The file can be held
 * as an in-memory byte array or as a stream in FileStreamTemp. SaveFile uses the stream only when
 * the byte array is empty, and disposes the stream afterwards.
 */
using System;
using System.Data.Common;
using System.Drawing;
using System.IO;

using GalnoBex.Data;
using Renronia.Data;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL {

    public class LostAndFoundAttachment : DbObject, IAttachment, IThumbnail, IAttachmentSaveable {

		#region Private Fields

		/// <summary>
		/// Key of the lost-and-found record this attachment belongs to, written to the
		/// LostAndFoundGuid column.
		/// </summary>
		private Guid lostAndFoundGuid;

        private string fileName = "";

        private string description = "";

        /// <summary>
        /// Stored and read back as the AttachmentSize column; nothing in this class computes it
        /// from the file bytes.
        /// </summary>
        private int attachmentSize;

        private DateTime creationDate;

        /// <summary>
        /// In-memory file content. LoadFile fills it when useStream is false, and SaveFile writes
        /// it whenever it is not empty. It is not among the scalar columns.
        /// </summary>
        private byte[] fileBytes;

        private byte[] thumbnail;

        /// <summary>
        /// Held only in memory; no method here loads or saves it.
        /// </summary>
        private Image thumbnailImage;

        #endregion // Private Fields

        #region Public Properties

        /// <summary>
        /// Alias for the base RecordID, the key every blob WHERE clause filters on.
        /// </summary>
        public Guid LostAndFoundAttachmentGuid {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid LostAndFoundGuid {
            get { return lostAndFoundGuid; }
            set { lostAndFoundGuid = value; }
        }

        public string FileName {
            get { return fileName; }
            set { fileName = value; }
        }

        public string Description {
            get { return description; }
            set { description = value; }
        }

        public int AttachmentSize {
            get { return attachmentSize; }
            set { attachmentSize = value; }
        }

        public DateTime CreationDate {
            get { return creationDate; }
            set { creationDate = value; }
        }

        public byte[] FileBytes {
            get { return fileBytes; }
            set { fileBytes = value; }
        }

        /// <summary>
        /// Holds a stream in place of FileBytes. LoadFile sets it when useStream is true, and
        /// SaveFile consumes, disposes and clears it, so a stream loaded and never saved stays open
        /// here.
        /// </summary>
        public Stream FileStreamTemp {
            get;
            set;
        }

        public byte[] Thumbnail {
            get { return thumbnail; }
            set { thumbnail = value; }
        }

        public Image ThumbnailImage {
            get { return thumbnailImage; }
            set { thumbnailImage = value; }
        }

        #endregion // Public Properties

        #region Constructors

        /// <summary>
        /// Clear runs first to set the defaults. The object is then marked as new and modified, and
        /// the table and key column names tell the base class where to store it.
        /// </summary>
        public LostAndFoundAttachment() {
            Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "LostAndFoundAttachments";
            recordIDFieldName = "LostAndFoundAttachmentGuid";
        }

        #endregion // Constructors

        #region Public Methods

        /// <summary>
        /// Resets the scalar fields, and CreationDate becomes the current local time. FileBytes,
        /// Thumbnail, FileStreamTemp and ThumbnailImage keep their values.
        /// </summary>
        public override void Clear() {
            base.Clear();
            lostAndFoundGuid = Guid.Empty;
            fileName = "";
            description = "";
            attachmentSize = 0;
            creationDate = DateTime.Now;
        }

        #endregion // Public Methods

        #region Protected Methods

        /// <summary>
        /// Adds the scalar columns to those the base contributes. The Attachment and Thumbnail blob
        /// columns are written only by SaveFile and SaveThumbnail.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values) {
            base.AddFieldValues(values);
            values.AddFieldValue("LostAndFoundGuid", lostAndFoundGuid);
            values.AddFieldValue("FileName", fileName);
            values.AddFieldValue("Description", description);
            values.AddFieldValue("AttachmentSize", attachmentSize);
		}

		#endregion // Protected Methods

        #region IAttachmentSaveable Implementation

        /// <summary>
        /// Writes the Attachment blob for this record. The stream path is taken only when FileBytes
        /// is null or empty and FileStreamTemp is set; in every other case FileBytes is wrapped in
        /// a MemoryStream.
        /// </summary>
        public void SaveFile(DbConnection connection, DbTransaction trans) {
            if(ByteHelper.IsNullOrEmpty(fileBytes) && FileStreamTemp != null) {
                try {
                    SqlUtils.SaveBlob(connection, trans, "LostAndFoundAttachments", "Attachment", "WHERE LostAndFoundAttachments.LostAndFoundAttachmentGuid = " + SQLUtils.ToQuotedString(LostAndFoundAttachmentGuid), FileStreamTemp);
                }
                finally {
                    // The finally block disposes and nulls the stream even if the save throws, so
                    // one FileStreamTemp serves one save only.
                    FileStreamTemp.Dispose();
                    FileStreamTemp = null;
                }
            }
            else {
                using(MemoryStream memData = new MemoryStream(fileBytes)) {
                    SqlUtils.SaveBlob(connection, trans, "LostAndFoundAttachments", "Attachment", "WHERE LostAndFoundAttachments.LostAndFoundAttachmentGuid = " + SQLUtils.ToQuotedString(LostAndFoundAttachmentGuid), memData);
                    memData.Close();
                }
            }
        }

        /// <summary>
        /// Reads the Attachment blob. With useStream, the stream returned by LoadBlob is kept in
        /// FileStreamTemp and FileBytes is left alone; otherwise the content is copied into
        /// FileBytes.
        /// </summary>
        public void LoadFile(DbConnection connection, DbTransaction trans, bool useStream) {
            if(useStream) {
                FileStreamTemp = SqlUtils.LoadBlob(connection, trans, "LostAndFoundAttachments", "Attachment", "WHERE LostAndFoundAttachments.LostAndFoundAttachmentGUID = " + SQLUtils.ToQuotedString(LostAndFoundAttachmentGuid));
            }
            else {
                using(MemoryStream fileStream = SQLUtils.LoadBlob(connection, trans, "LostAndFoundAttachments", "Attachment", "WHERE LostAndFoundAttachments.LostAndFoundAttachmentGUID = " + SQLUtils.ToQuotedString(LostAndFoundAttachmentGuid))) {
                    if(fileStream == null) {
                        // A missing blob gives an empty array rather than null, so callers can
                        // read FileBytes.Length.
                        FileBytes = new byte[0];
                    }
                    else {
                        FileBytes = fileStream.ToArray();
                        // Names ending in docx, xlsx or pptx pass through ReaderUtils.FixBytes.
                        // EndsWith compares case-sensitively here, so a name ending in DOCX is
                        // left unchanged.
                        if(FileName.EndsWith("docx") || FileName.EndsWith("xlsx") || FileName.EndsWith("pptx")) {
                            FileBytes = ReaderUtils.FixBytes(FileBytes);
                        }
                        fileStream.Close();
                    }
                }
            }
        }
		#endregion // IAttachmentSaveable Implementation

		#region Thumbnail Methods

		/// <summary>
		/// Writes the thumbnail byte array to the Thumbnail column of this record's row, so
		/// Thumbnail must be set first.
		/// </summary>
		public void SaveThumbnail(DbConnection connection, DbTransaction trans) {
            using (MemoryStream memData = new MemoryStream(thumbnail)) {
                SqlUtils.SaveBlob(connection, trans, "LostAndFoundAttachments", "Thumbnail", "WHERE LostAndFoundAttachments.LostAndFoundAttachmentGuid = " + SQLUtils.ToQuotedString(LostAndFoundAttachmentGuid), memData);
				memData.Close();
			}
		}

        public void LoadThumbnail(DbConnection connection, DbTransaction trans) {
			using (MemoryStream fileStream = SQLUtils.LoadBlob(connection, trans, "LostAndFoundAttachments", "Thumbnail", "WHERE LostAndFoundAttachments.LostAndFoundAttachmentGUID = " + SQLUtils.ToQuotedString(LostAndFoundAttachmentGuid))) {
				// A missing blob gives an empty array, as in LoadFile.
				if(fileStream == null) {
					Thumbnail = new byte[0];
				}
				else {
					Thumbnail = fileStream.ToArray();
					fileStream.Close();
				}
			}
		}
		#endregion // Thumbnail Methods

		#region Public Static Methods

		/// <summary>
		/// Selects only the scalar columns, so a reader on this query suits
		/// SetPropertiesWithReader; the blobs come from LoadFile and LoadThumbnail.
		/// </summary>
		public static string GetPropertiesSelectFrom() {
            string retVal =
@"SELECT LostAndFoundAttachments.LostAndFoundAttachmentGUID
, LostAndFoundAttachments.LostAndFoundGUID, LostAndFoundAttachments.FileName
, LostAndFoundAttachments.Description, LostAndFoundAttachments.AttachmentSize
, LostAndFoundAttachments.CreationDate
FROM LostAndFoundAttachments
";
            return retVal;
        }

        #endregion // Public Static Methods

        #region Public Methods

        /// <summary>
        /// Reads the columns named by GetPropertiesSelectFrom after the base reads its own, and
        /// leaves the blob fields untouched.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader) {
            base.SetPropertiesWithReader(reader);
            lostAndFoundGuid = SQLUtils.ReadGuid(reader, "LostAndFoundGuid");
            fileName = SQLUtils.ReadString(reader, "FileName");
            description = SQLUtils.ReadString(reader, "Description");
            attachmentSize = SQLUtils.ReadInt(reader, "AttachmentSize");
            creationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
        }
	    #endregion // Public Methods

    }
}
