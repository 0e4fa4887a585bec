/*
 * Holds one notification attachment row and moves it between the NotificationAttachments table and
 * memory. On load, metadata travels through SelectQuery and SetProperties; on save, it goes
 * through SetParameters with InsertQuery or UpdateQuery. The file contents live in a separate
 * Attachment blob column that only SaveFile, LoadFile and SaveAsFile touch. Contents are held
 * either as FileBytes or as FileStreamTemp: LoadFile fills one or the other depending on
 * useStream, and SaveFile prefers the bytes. GetList returns every attachment's metadata for one
 * notification, oldest first, without the file contents.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using GalnoBex.Data;
using System.IO;
using Alravik.VisualCasino.BL;
using GalnoBex.IO;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL.Notifications
{
    public class NotificationAttachment : IAttachment, IThumbnail, ISaver
    {
        /// <summary>
        /// Primary key; Guid.Empty marks a record not yet saved (see IsNew).
        /// </summary>
        private Guid notificationAttachmentGuid;
        /// <summary>
        /// Links the attachment to its notification; GetList filters on this column.
        /// </summary>
        private Guid notificationCommonGuid;
        private string fileName = "";
        private string description = "";
        private int attachmentSize;
        private DateTime creationDate;
        /// <summary>
        /// Holds the contents after LoadFile with useStream false or after LoadFromFile; SaveFile
        /// uses it whenever it is non-empty.
        /// </summary>
        private byte[] fileBytes;
        /// <summary>
        /// Holds the contents after LoadFile with useStream true; SaveFile falls back to it only
        /// when FileBytes is null or empty.
        /// </summary>
        private Stream fileStreamTemp;
        /// <summary>
        /// Not filled by any load in this class; the Thumbnail column is left out of SelectQuery.
        /// </summary>
        private System.Drawing.Image thumbnailImage;

        public Guid NotificationAttachmentGuid
        {
            get { return notificationAttachmentGuid; }
            set { notificationAttachmentGuid = value; }
        }
        public Guid NotificationCommonGuid
        {
            get { return notificationCommonGuid; }
            set { notificationCommonGuid = value; }
        }
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        public string Description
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
        public System.IO.Stream FileStreamTemp
        {
            get { return fileStreamTemp; }
            set { fileStreamTemp = value; }
        }

        public System.Drawing.Image ThumbnailImage
        {
            get { return thumbnailImage; }
            set { thumbnailImage = value; }
        }

        public NotificationAttachment()
        {
            ClearFields();
        }
        /// <summary>
        /// Resets only the metadata fields to a new-record state; FileBytes, FileStreamTemp and
        /// ThumbnailImage keep what they held. CreationDate becomes local time now, though an
        /// insert stores the database's GetDate() instead.
        /// </summary>
        public void ClearFields()
        {
            notificationAttachmentGuid = Guid.Empty;
            notificationCommonGuid = Guid.Empty;
            fileName = "";
            description = "";
            attachmentSize = 0;
            creationDate = DateTime.Now;
        }

        #region ILoaderGuid Members

        public Guid RecordGuid
        {
            get
            {
                return notificationAttachmentGuid;
            }
            set
            {
                notificationAttachmentGuid = value;
            }
        }

        /// <summary>
        /// Returns the key column qualified with its table name.
        /// </summary>
        public string RecordFieldName
        {
            get
            {
                return "NotificationAttachments.NotificationAttachmentGuid";
            }
        }
        #endregion

        #region Versioned Loader Members
        /// <summary>
        /// Fills the six metadata fields from the current row, so the reader must come from a query
        /// returning these columns, such as SelectQuery; file contents are not read.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            notificationAttachmentGuid = reader.ReadGuid("NotificationAttachmentGuid");
            notificationCommonGuid = reader.ReadGuid("NotificationCommonGuid");
            fileName = reader.ReadString("FileName");
            description = reader.ReadString("Description");
            attachmentSize = reader.ReadInt("AttachmentSize");
            creationDate = reader.ReadDateTime("CreationDate");
        }
        #endregion

        #region ISelectQuery Members

        /// <summary>
        /// Must list every column SetProperties reads; GetList appends a WHERE clause to it, which
        /// relies on the text ending at the FROM clause.
        /// </summary>
        public string SelectQuery
        {
            get
            {
                return @"
SELECT [NotificationAttachmentGUID]
      ,[NotificationCommonGUID]
      --,[Attachment] --Don't want these... there will be another fetch statement to fill them
      ,[Filename]
      --,[Thumbnail] --Don't want these... there will be another fetch statement to fill them
      ,[Description]
      ,[AttachmentSize]
      ,[CreationDate]
  FROM [dbo].[NotificationAttachments]
";
            }
        }
        #endregion

        #region ISaver Members

        /// <summary>
        /// Setting true clears the key so the next SetParameters assigns a fresh guid and the
        /// record is treated as new; setting false does nothing.
        /// </summary>
        public bool IsNew
        {
            get
            {
                return notificationAttachmentGuid.Equals(Guid.Empty);
            }
            set
            {
                if (value)
                {
                    notificationAttachmentGuid = Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Assigns the key for new records here, so after the first save the same object reports
        /// IsNew false. CreationDate is not passed: InsertQuery takes it from GetDate() and
        /// UpdateQuery leaves it unchanged.
        /// </summary>
        public void SetParameters(DbCommand command)
        {
            if (IsNew)
            {
                notificationAttachmentGuid = Guid.NewGuid();
            }
            ConnectionUtils.AddParameter(command, "NotificationAttachmentGuid", notificationAttachmentGuid);
            ConnectionUtils.AddParameter(command, "NotificationCommonGuid", notificationCommonGuid);
            ConnectionUtils.AddParameter(command, "FileName", fileName);
            ConnectionUtils.AddParameter(command, "Description", description);
            ConnectionUtils.AddParameter(command, "AttachmentSize", attachmentSize);
        }

        public string InsertQuery
        {
            get
            {
                return @"INSERT INTO [dbo].[NotificationAttachments]
           ([NotificationAttachmentGUID]
           ,[NotificationCommonGUID]
           ,[Filename]
           ,[Description]
           ,[AttachmentSize]
           ,[CreationDate])
     VALUES
           (@NotificationAttachmentGUID
           ,@NotificationCommonGUID
           ,@Filename
           ,@Description
           ,@AttachmentSize
           ,GetDate()
)";
            }
        }

        public string UpdateQuery
        {
            get
            {
                return @"UPDATE [dbo].[NotificationAttachments]
   SET [NotificationCommonGUID] = @NotificationCommonGUID
      ,[Filename] = @Filename
      ,[Description] = @Description
      ,[AttachmentSize] = @AttachmentSize
 WHERE [NotificationAttachmentGUID] = @NotificationAttachmentGUID
";
            }
        }
        #endregion

        #region IDeleterGuid Members

        /// <summary>
        /// Removes the row outright; the caller chooses the parameter name used for the guid.
        /// </summary>
        public string GetDeleteQuery(string guidParamName)
        {
            return "DELETE NotificationAttachments WHERE NotificationAttachmentGuid = @" + guidParamName;
        }
        #endregion

        #region IDeleter Members

        /// <summary>
        /// Places no restriction: every attachment may be deleted and reason is always empty.
        /// </summary>
        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            return true;
        }

        #endregion

        #region IAttachment Members
        /// <summary>
        /// Writes the contents into the Attachment blob of the row matched by
        /// NotificationAttachmentGuid, so the key must already be set, e.g. by SetParameters.
        /// Non-empty FileBytes win over FileStreamTemp; if both are null, the MemoryStream
        /// constructor throws ArgumentNullException.
        /// </summary>
        public void SaveFile(DbConnection connection, DbTransaction trans)
        {
            if (ByteHelper.IsNullOrEmpty(this.FileBytes) && this.FileStreamTemp != null)
            {
                GalnoBex.Data.SqlUtils.SaveBlob(connection, trans, "NotificationAttachments", "Attachment", "WHERE NotificationAttachments.NotificationAttachmentGuid = " + Renronia.Data.SQLUtils.ToQuotedString(this.NotificationAttachmentGuid), this.FileStreamTemp);
            }
            else
            {
                using (MemoryStream mstemp = new MemoryStream(this.FileBytes))
                {
                    GalnoBex.Data.SqlUtils.SaveBlob(connection, trans, "NotificationAttachments", "Attachment", "WHERE NotificationAttachments.NotificationAttachmentGuid = " + Renronia.Data.SQLUtils.ToQuotedString(this.NotificationAttachmentGuid), mstemp);
                    mstemp.Close();
                }
            }
        }

        /// <summary>
        /// Reads the whole local file into FileBytes with a single Read call; FileName,
        /// AttachmentSize and the key are left untouched, so callers set those separately.
        /// FileShare.ReadWrite lets the file be read while another process has it open for writing.
        /// </summary>
        public void LoadFromFile(string fileName)
        {
            using (System.IO.FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                FileBytes = new byte[fs.Length];
                fs.Read(FileBytes, 0, (int)fs.Length);
            }
        }
        /// <summary>
        /// Reads the Attachment blob of this record's row, so the key must be set. With useStream
        /// true the result goes to FileStreamTemp; otherwise it is copied into FileBytes, and a
        /// missing blob yields an empty array rather than null.
        /// </summary>
        public void LoadFile(DbConnection connection, DbTransaction trans, bool useStream)
        {
            if (useStream)
            {
                this.FileStreamTemp = GalnoBex.Data.SqlUtils.LoadBlob(connection, trans, "NotificationAttachments", "Attachment", "WHERE NotificationAttachments.NotificationAttachmentGUID = " + Renronia.Data.SQLUtils.ToQuotedString(this.NotificationAttachmentGuid));
                // EndsWith here is case-sensitive, so 'report.docx' goes through
                // ReaderUtils.FixBytes but 'REPORT.DOCX' does not.
                if (FileName.EndsWith("docx") || FileName.EndsWith("xlsx") || FileName.EndsWith("pptx"))
                {
                    ReaderUtils.FixBytes(FileStreamTemp);
                }
            }
            else
            {
                using (System.IO.MemoryStream mstemp = Renronia.Data.SQLUtils.LoadBlob(connection, trans, "NotificationAttachments", "Attachment", "WHERE NotificationAttachments.NotificationAttachmentGUID = " + Renronia.Data.SQLUtils.ToQuotedString(this.NotificationAttachmentGuid)))
                {
                    if (mstemp == null)
                    {
                        this.FileBytes = new byte[0];
                    }
                    else
                    {
                        this.FileBytes = mstemp.ToArray();
                        mstemp.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Needs FileStreamTemp to be a GalnoBex.IO.FileStreamTemp, because of the cast below. A
        /// stream is loaded if none is held, and it is cleaned up afterwards, so a second call
        /// loads again from the database.
        /// </summary>
        public void SaveAsFile(DbConnection connection, DbTransaction trans, string fileName)
        {
            if (this.FileStreamTemp == null)
            {
                this.LoadFile(connection, trans, true);
            }
            ((GalnoBex.IO.FileStreamTemp)this.FileStreamTemp).WriteTo(fileName);
            Alravik.VisualCasino.BL.Attachment.CleanFileStreamTemp(this);
        }



        #endregion

        /// <summary>
        /// Returns metadata-only objects, with FileBytes left null, for one notification, sorted by
        /// CreationDate ascending; an unknown guid gives an empty list. The first instance is
        /// created only to supply SelectQuery.
        /// </summary>
        public static List<NotificationAttachment> GetList(DbConnection connection, DbTransaction trans, Guid notificationCommonGuid)
        {
            List<NotificationAttachment> returnValue = new List<NotificationAttachment>();
            NotificationAttachment x = new NotificationAttachment();

            string SQL = x.SelectQuery + @"
WHERE NotificationAttachments.NotificationCommonGUID = @NotificationCommonGUID
ORDER BY CreationDate";
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("NotificationCommonGuid", notificationCommonGuid);
            using (DbCommand command = connection.CreateCommand())
            {
                // Binds the command to the caller's transaction so the read sees work already done
                // in it.
                command.Transaction = trans;
                using (DbDataReader reader = ConnectionUtils.ExecuteReader(command, SQL, parameters))
                {
                    while (reader.Read())
                    {
                        NotificationAttachment om = new NotificationAttachment();
                        om.SetProperties(reader);
                        returnValue.Add(om);
                    }
                }
            }

            return returnValue;
        }

    }
}
