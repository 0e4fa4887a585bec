/*
 * Holds one daily log attachment: its key, the key of its daily log, file name, description, size
 * and creation time, plus the file contents and an optional thumbnail. The contents can be held
 * either as a byte array or as a stream, and DailyLogAttachmentDb reads both when storing the
 * file. The constructor runs ClearFields, so a new instance starts with empty GUIDs, empty
 * strings, a size of zero and the current time.
 */
using System;
using Renronia.Data;

using System.Drawing;
using System.IO;
using System.Data.Common;
namespace Alravik.VisualCasino.BL
{
	public class DailyLogAttachment : IAttachment, IThumbnail
	{
		#region Constants

		#endregion

		#region Variables

		private Guid dailyLogAttachmentGuid;
		private Guid dailyLogGuid;
		private string fileName = "";
		private string description = "";
		private int attachmentSize;
		private DateTime creationDate;
		private byte[] fileBytes;
		private Image thumbnailImage;
		#endregion

		#region Constructor

		public DailyLogAttachment()
		{
			ClearFields();
		}

		#endregion

		#region Properties

		public Guid DailyLogAttachmentGuid
		{
			get
			{
				return dailyLogAttachmentGuid;
			}
			set
			{
				dailyLogAttachmentGuid = value;
			}
		}

		public Guid DailyLogGuid
		{
			get
			{
				return dailyLogGuid;
			}
			set
			{
				dailyLogGuid = value;
			}
		}

		public string FileName
		{
			get
			{
				return fileName;
			}
			set
			{
				fileName = value;
			}
		}

		public string Description
		{
			get
			{
				return description;
			}
			set
			{
				description = value;
			}
		}

		public int AttachmentSize
		{
			get
			{
				return attachmentSize;
			}
			set
			{
				attachmentSize = value;
			}
		}

		public DateTime CreationDate
		{
			get
			{
				return creationDate;
			}
			set
			{
				creationDate = value;
			}
		}

		public byte[] FileBytes
		{
			get
			{
				return fileBytes;
			}
			set
			{
				fileBytes = value;
			}
		}

		/// <summary>
		/// Alternative carrier for the contents. DailyLogAttachmentDb.SaveFile reads it only when
		/// FileBytes is null or empty. LoadFile fills it when asked to use a stream.
		/// </summary>
		public Stream FileStreamTemp
		{
			get;
			set;
		}

		public Image ThumbnailImage
		{
			get
			{
				return thumbnailImage;
			}
			set
			{
				thumbnailImage = value;
			}
		}

		

		#endregion

		#region Methods

		/// <summary>
		/// Resets the key, text and size fields. CreationDate becomes the current local time rather
		/// than a zero date. FileBytes, FileStreamTemp and ThumbnailImage are left as they were.
		/// </summary>
		public void ClearFields()
		{
			dailyLogAttachmentGuid 	= Guid.Empty;
			dailyLogGuid 			= Guid.Empty;
			fileName 				= "";
			description 			= "";
			attachmentSize 			= 0;
			// Not read back by the insert or update statements in DailyLogAttachmentDb, so this
			// value is not stored by them.
			creationDate 			= DateTime.Now;
		}
		
		#endregion
	}
}
