/*
 * Holds one file attached to a checklist and implements IAttachment and IThumbnail. It stores the
 * attachment's own key, the owning checklist's key, the name, description, size and creation time,
 * the content as raw bytes or as a temporary stream, and a thumbnail both as bytes and as an
 * Image. Every value is exposed through a plain get/set property with no checks.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data.Common;
using Alravik.VisualCasino.BL;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing;
using UserManagement;

namespace Alravik.VisualCasino
{
	internal class ChecklistAttachment : IAttachment, IThumbnail {
		private Guid            checklistAttachmentGuid;
		private Guid            checklistGuid;
		private string          fileName = "";
		private string          description = "";
		private int             attachmentSize;
		private DateTime        creationDate;
		private byte[]          fileBytes;
        private Stream          fileStreamTemp;

        private byte[]          thumbnail;
        private Image           thumbnailImage;

		public Guid ChecklistAttachmentGuid
		{
			get { return checklistAttachmentGuid; }
			set { checklistAttachmentGuid = value; }
		}

		public Guid ChecklistGuid
		{
			get { return checklistGuid; }
			set { checklistGuid = value; }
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
			set	{ fileBytes = value; }
		}

		public Stream FileStreamTemp 
		{
			get { return fileStreamTemp; }
			set	{ fileStreamTemp = value; }
		}
	
		public byte[] Thumbnail
		{
			get { return thumbnail; }
			set { thumbnail = value; }
		}

		public Image ThumbnailImage
		{
			get { return thumbnailImage; }
			set	{ thumbnailImage = value; }
		}

		public ChecklistAttachment() 
		{
			this.ClearFields();
		}

        /// <summary>
        /// Resets the keys to Guid.Empty, empties the text fields, zeroes the size and stamps
        /// creationDate with the current local time. Because the constructor calls it, a new object
        /// carries its construction time. fileBytes, fileStreamTemp, thumbnail and thumbnailImage
        /// are left untouched.
        /// </summary>
        public void ClearFields() 
        {
            checklistAttachmentGuid = System.Guid.Empty;
            checklistGuid = System.Guid.Empty;
            fileName = "";
            description = "";
            attachmentSize = 0;
            creationDate = System.DateTime.Now;
        }
	}
}
