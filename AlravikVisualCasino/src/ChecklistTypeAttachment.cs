/*
 * Holds one checklist type attachment in memory: two guids, file metadata, the content as either a
 * byte array or a stream, and thumbnail bytes plus an image. Nothing here touches storage;
 * ChecklistTypeAttachmentDb fills and saves these properties.
 */
using System;
using Alravik.VisualCasino.BL;
using Renronia.Data;
using System.Drawing;
using System.IO;

namespace Alravik.VisualCasino
{
    class ChecklistTypeAttachment : IAttachment, IThumbnail
    {

        #region Public Properties

        private Guid checklistTypeAttachmentGuid = Guid.Empty;
        public Guid ChecklistTypeAttachmentGuid
        {
            get { return checklistTypeAttachmentGuid; }
            set { checklistTypeAttachmentGuid = value; }
        }

        private Guid checklistTypeGuid = Guid.Empty;
        public Guid ChecklistTypeGuid
        {
            get { return checklistTypeGuid; }
            set { checklistTypeGuid = value; }
        }

        private string fileName = "";
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        private string description = "";
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        private int attachmentSize = 0;
        public int AttachmentSize
        {
            get { return attachmentSize; }
            set { attachmentSize = value; }
        }

        /// <summary>
        /// Defaults to the local time at construction; ClearFields resets it to the time of that
        /// call.
        /// </summary>
        private DateTime creationDate = DateTime.Now;
        public DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }

        /// <summary>
        /// Content as bytes. ChecklistTypeAttachmentDb.SaveFile falls back to FileStreamTemp only
        /// when this is null.
        /// </summary>
        private byte[] fileBytes = null;
        public byte[] FileBytes
        {
            get { return fileBytes; }
            set { fileBytes = value; }
        }

        public Stream FileStreamTemp { get; set; }

        private byte[] thumbnail = null;
        public byte[] Thumbnail
        {
            get { return thumbnail; }
            set { thumbnail = value; }
        }

        private Image thumbnailImage = null;
        public Image ThumbnailImage
        {
            get { return thumbnailImage; }
            set { thumbnailImage = value; }
        }

        #endregion		

        #region Constructors
        /// <summary>
        /// Calls ClearFields, which sets the same values as the field initializers.
        /// </summary>
        public ChecklistTypeAttachment()
        {
            ClearFields();
        }
        #endregion

        /// <summary>
        /// Resets only the six metadata fields. FileBytes, FileStreamTemp, Thumbnail and
        /// ThumbnailImage keep their values, so clearing an object does not drop loaded content.
        /// </summary>
        public void ClearFields()
        {
            checklistTypeAttachmentGuid = Guid.Empty;
            checklistTypeGuid = Guid.Empty;
            fileName = "";
            description = "";
            attachmentSize = 0;
            creationDate = DateTime.Now;
        }
    }
}
