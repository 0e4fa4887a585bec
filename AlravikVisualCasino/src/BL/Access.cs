/*
 * Maps rows of the Accesses table, which hold per-row access entries for a user or a group, and
 * provides attachment and thumbnail helpers. Access keeps each column in a Track object and
 * registers them all in one list; loading, change detection, parameter binding and query
 * generation all walk that list. The static IsPublic and HasAccess methods treat a row with no
 * Accesses entries as open to everyone, and otherwise look for a direct user entry or an entry for
 * a group the user belongs to. Thumbnail turns attachment bytes, a temporary stream or the first
 * PDF page into a scaled image, and raises UnknownThumbnail when it cannot build one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.Common;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Summary description for Access
	/// </summary>
	public class Access: ILoaderGuid, ILoader, ISelectQuery, ISaver, IDeleterGuid, IDeleter, ITrackChange
	{
		public const string TableName = "Accesses";

        /// <summary>
        /// Exposes AccessGuid under the RecordGuid name; reads and writes go through the same
        /// AccessGuidTrack.
        /// </summary>
        public Guid RecordGuid
        {
            get { return this.AccessGuid; }
            set { this.AccessGuid = value; }
        }

        // Field Declarations
        private Track<Guid> AccessGuidTrack = new Track<Guid>(  "AccessGuid", true, Guid.Empty, Guid.Empty );
		/// <summary>
		/// Unlike AccessGuidTrack, these tracks pass false as their second argument. Each track
		/// added to trackers in the constructor is walked by SetProperties, IsModified,
		/// SetParameters and the insert and update query builders.
		/// </summary>
		private Track<Guid> RowGuidTrack = new Track<Guid>(  "RowGuid", false, Guid.Empty, Guid.Empty );
		private Track<long> RowIdTrack = new Track<long>(  "RowId", false, 0, 0 );
		private Track<Guid> GroupGuidTrack = new Track<Guid>(  "GroupGuid", false, Guid.Empty, Guid.Empty );
		private Track<Guid> UserGuidTrack = new Track<Guid>(  "UserGuid", false, Guid.Empty, Guid.Empty );
		/// <summary>
		/// Built with fewer arguments than the Guid and long tracks, and defaults to
		/// AccessLevel.Read.
		/// </summary>
		private Track<AccessLevel> AccessLevelTrack = new Track<AccessLevel>(  "AccessLevel", false, AccessLevel.Read );

		/// <summary>
		/// Order of registration in the constructor is the order in which parameters are added and
		/// the query builders see the columns.
		/// </summary>
		private List<ITrack> trackers = new List<ITrack>();
		
        // Constructor
		public Access()
		{
			trackers.Add( AccessGuidTrack );
			trackers.Add( RowGuidTrack );
			trackers.Add( RowIdTrack );
			trackers.Add( GroupGuidTrack );
			trackers.Add( UserGuidTrack );
			trackers.Add( AccessLevelTrack );
		}

        // Field Properties
		public Guid AccessGuid { get{return AccessGuidTrack.Value;} set{AccessGuidTrack.Value = value;} }
		public Guid RowGuid { get{return RowGuidTrack.Value;} set{RowGuidTrack.Value = value;} }
		public long RowId { get{return RowIdTrack.Value;} set{RowIdTrack.Value = value;} }
		public Guid GroupGuid { get{return GroupGuidTrack.Value;} set{GroupGuidTrack.Value = value;} }
		public Guid UserGuid { get{return UserGuidTrack.Value;} set{UserGuidTrack.Value = value;} }
		public AccessLevel AccessLevel { get{return AccessLevelTrack.Value;} set{AccessLevelTrack.Value = value;} }

		/// <summary>
		/// DisplayName is not a track, so it never enters insert or update queries; it is filled
		/// only from the computed column of the select query.
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// IsGroup and IsUser are computed independently from their Guids, so nothing here stops
		/// both from being true or both false.
		/// </summary>
		public bool IsGroup
		{
			get
			{
				return !GroupGuid.Equals(Guid.Empty);
			}
		}

		public bool IsUser
		{
			get
			{
				return !UserGuid.Equals(Guid.Empty);
			}
		}

		public string RecordFieldName
		{
			get { return TableName + ".AccessGuid"; }
		}


		/// <summary>
		/// The joins produce DisplayName. When a Groups row matches, it holds the group name;
		/// otherwise ISNULL falls back to the user's full name with the user name in parentheses,
		/// e.g. "Ann Lee (alee)".
		/// </summary>
		public static string GetSelectQuery()
		{
			return "SELECT "+TableName+".* \r\n"+
                ", ISNULL(Groups.GroupName, Users.FullName + ' (' + Users.UserName + ')') as DisplayName\r\n" +
                "FROM " + TableName + "\r\n" +
                "LEFT JOIN Users\r\n" +
                "ON Users.UserGuid = Accesses.UserGuid\r\n" +
                "LEFT JOIN Groups\r\n" +
                "ON Groups.GroupGuid = Accesses.GroupGuid\r\n"; ;
		}
	
		public string SelectQuery
        {
            get
            {
                return GetSelectQuery();
            }
        }

		/// <summary>
		/// Loads each tracked column through InitValue rather than the Value setter, and reads the
		/// Enum with Read as its fallback.
		/// </summary>
		public void SetProperties(DbDataReader reader)
		{
			AccessGuidTrack.InitValue( ReaderUtils.ReadGuid( reader, "AccessGuid" ) );
			RowGuidTrack.InitValue( ReaderUtils.ReadGuid( reader, "RowGuid" ) );
			RowIdTrack.InitValue( ReaderUtils.ReadInt64( reader, "RowId" ) );
			GroupGuidTrack.InitValue( ReaderUtils.ReadGuid( reader, "GroupGuid" ) );
			UserGuidTrack.InitValue( ReaderUtils.ReadGuid( reader, "UserGuid" ) );
			AccessLevelTrack.InitValue( ReaderUtils.ReadEnum<AccessLevel>( reader, "AccessLevel",AccessLevel.Read ) );

            DisplayName = ReaderUtils.ReadString(reader, "DisplayName");
        }

		// Database Loading/Saving Properties
		public bool IsNew { get; set; } = false;

		/// <summary>
		/// Reports true as soon as any registered track says it changed.
		/// </summary>
		public bool IsModified
		{
			get
			{
				foreach( ITrack track in trackers )
				{
					if( track.IsChanged )
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// A new record binds every track. An existing record binds only changed tracks plus those
		/// flagged IsPrimary, so an update carries its key and only the columns that changed.
		/// </summary>
		public void SetParameters(DbCommand command)
		{
			foreach( ITrack track in trackers )
			{
				if( track.IsChanged || this.IsNew )
				{
					track.AddParameter( command );
				}
				else
				{
					if( track.IsPrimary )
						track.AddParameter( command );
				}
			}
		}

		/// <summary>
		/// Reading this getter has a side effect: a new record with an empty AccessGuid receives a
		/// fresh Guid. It must therefore be read before SetParameters for the generated key to
		/// reach the command parameters.
		/// </summary>
		public string InsertQuery
        {
            get
            {
                if (this.IsNew)
                {
                	if( AccessGuid.Equals( Guid.Empty ) )
						AccessGuid = Guid.NewGuid();
				}

				return GalnoBex.Data.Track.GetInsertQuery( TableName, trackers );
            }
        }
		
		public string UpdateQuery
        {
            get
            {
				return GalnoBex.Data.Track.GetUpdateQuery( TableName, trackers );
            }
        }//end function UpdateQuery

        /// <summary>
        /// Deletion is never refused; reason is always empty.
        /// </summary>
        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
			reason = "";
        	return true;
        }

		public string GetDeleteQuery(string guidParamName)
        {
			return "DELETE FROM " + TableName + " WHERE AccessGuid = @" + guidParamName;
		}

		/// <summary>
		/// A row counts as public when Accesses holds no entry for its RowGuid; TOP 1 is used only
		/// to test whether any entry exists.
		/// </summary>
		public static bool IsPublic(DbConnection connection, DbTransaction trans, Guid RowGuid)
		{
			Dictionary<string, object> queryParams = new Dictionary<string, object>();
			queryParams.Add("RowGuid", RowGuid);

			string query =
				"SELECT Top 1 " + TableName + ".AccessGuid \r\n" +
                "FROM " + TableName + "\r\n" +
				"WHERE RowGuid = @RowGuid\r\n";

			using (DbCommand cmd = connection.CreateCommand())
			{
				cmd.Transaction = trans;

				using (DbDataReader reader = ConnectionUtils.ExecuteReader(cmd, query, queryParams))
				{
					return (!reader.Read()); //If they are to Find no records, then it is public
				}
			}
		}

		/// <summary>
		/// Returns true without a second query when the row is public. Otherwise one matching entry
		/// is enough: either the user listed directly, or a group whose UserGroups membership
		/// includes the user. The INNER JOIN nested inside the LEFT JOIN means group entries only
		/// match through membership.
		/// </summary>
		public static bool HasAccess(DbConnection connection, DbTransaction trans, Guid RowGuid, Guid UserGuid, AccessLevel level)
		{
			if (IsPublic(connection, trans, RowGuid))
			{
				return true;
			}

			Dictionary<string, object> queryParams = new Dictionary<string, object>();
			queryParams.Add("UserGuid", UserGuid);
			queryParams.Add("RowGuid", RowGuid);
			string query = "";
			// Only Modify adds an AccessLevel equality filter; any other requested level is
			// satisfied by any entry. E.g. a user holding only a Read entry gets false for Modify
			// and true for Read.
			if (level == AccessLevel.Modify)
			{
				query = "AND AccessLevel = @AccessLevel";
				queryParams.Add("AccessLevel", level);
			}

			// The level filter built above is appended after the user condition.
			query =
				"SELECT Top 1 "+TableName+".AccessGuid \r\n"+
                "FROM " + TableName + "\r\n" +
                "LEFT JOIN Groups\r\n" +
				"    INNER JOIN UserGroups\r\n" +
				"    ON UserGroups.GroupGuid = Groups.GroupGuid\r\n" +
				"ON Groups.GroupGuid = Accesses.GroupGuid\r\n" +
				"LEFT JOIN Users\r\n" +
				"ON Users.UserGuid = Accesses.UserGuid\r\n" +
				"WHERE RowGuid = @RowGuid\r\n" +
				"AND (Users.UserGuid = @UserGuid OR UserGroups.UserGuid = @UserGuid)\r\n"+
				query;;

			using (DbCommand cmd = connection.CreateCommand())
			{
				cmd.Transaction = trans;

				using (DbDataReader reader = ConnectionUtils.ExecuteReader(cmd, query, queryParams))
				{
					return (reader.Read());
				}
			}
		}
	}

	/// <summary>
	/// Plain holder for attachment data; CreationDate defaults to the time the object is
	/// constructed.
	/// </summary>
	public class Attachment : IAttachment
	{
		private string fileName = "";
		private string description = "";
		private int attachmentSize;
		private DateTime creationDate = System.DateTime.Now;
		private byte[] fileBytes;

		#region IAttachment Members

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

		public System.IO.Stream FileStreamTemp { get; set; }

		/// <summary>
		/// Disposes the temporary stream and clears the reference; returns without action for a
		/// null attachment or a null stream.
		/// </summary>
		public static void CleanFileStreamTemp(IAttachment attachment)
		{
			if (attachment == null)
				return;

			if (attachment.FileStreamTemp != null)
			{
				attachment.FileStreamTemp.Dispose();
				attachment.FileStreamTemp = null;
			}
		}

		/// <summary>
		/// Disposes and clears the thumbnail image in the same way, doing nothing for a null
		/// thumbnail or image.
		/// </summary>
		public static void CleanThumbnail(IThumbnail thumbnail)
		{
			if (thumbnail == null)
				return;

			if (thumbnail.ThumbnailImage != null)
			{
				thumbnail.ThumbnailImage.Dispose();
				thumbnail.ThumbnailImage = null;
			}
		}

		#endregion
	}

	public class Thumbnail : IThumbnail
	{

		private System.Drawing.Image thumbnail;

		public System.Drawing.Image ThumbnailImage
		{
			get
			{
				return thumbnail;
			}
			set
			{
				thumbnail = value;
			}
		}

		/// <summary>
		/// Raised whenever none of the SetThumbnail methods could build an image; subscribers
		/// receive the thumbnail, the attachment and EventArgs.Empty.
		/// </summary>
		public static event ThumbnailHandler UnknownThumbnail;

		private static void OnUnknownThumbnail(IThumbnail thumbnail, IAttachment attachment)
		{
			if (UnknownThumbnail != null)
				UnknownThumbnail(thumbnail, attachment, System.EventArgs.Empty);
		}

		private static System.Drawing.Image GetThumbnailFromImage(System.Drawing.Image sourceImage, int maxWidth, int maxHeight, int totalPadding)
		{
			return GetThumbnailFromImage(sourceImage, maxWidth, maxHeight, totalPadding, null, null);
		}

		/// <summary>
		/// Works on a clone so the source image is not resized. Without a caption, it returns the
		/// resized clone directly. With a caption, the text is measured within maxWidth and a
		/// larger bitmap is built, with the text on top and the image centred below it. E.g. a
		/// 500x400 resized image and 600x20 text give a 600x420 bitmap, with the image drawn at
		/// x=50, y=20.
		/// </summary>
		private static System.Drawing.Image GetThumbnailFromImage(System.Drawing.Image sourceImage, int maxWidth, int maxHeight, int totalPadding, System.Drawing.Font font, string drawString)
		{
			int newWidth = maxWidth;
			int newHeight = maxHeight;

			System.Drawing.Image newImage = (System.Drawing.Image)sourceImage.Clone();

			// ResizeImage receives the clone by ref with the max bounds, and the real size is read
			// back from the result afterward.
			GalnoBex.Drawing.ImageHelper.ResizeImage(maxWidth, maxHeight, ref newImage);

			newWidth = newImage.Width;
			newHeight = newImage.Height;


			System.Drawing.Image resizedImage;
			System.Drawing.SizeF fontSize = new System.Drawing.SizeF(0, 0);
			if (!string.IsNullOrEmpty(drawString))
			{
				using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(newImage))
					fontSize = gfx.MeasureString(drawString, font, maxWidth);

				resizedImage = new System.Drawing.Bitmap((int)Math.Ceiling(Math.Max(newWidth, fontSize.Width)), newHeight + (int)fontSize.Height);
			}
			else
				return newImage;

			using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(resizedImage))
			{
				// ADD white background
				float adjustedHeight = newImage.Height + fontSize.Height;
				float adjustedWidth = newImage.Width;

				if (fontSize.Width > newImage.Width)
					adjustedWidth = fontSize.Width;

				gfx.FillRectangle(System.Drawing.Brushes.White, 0, 0, adjustedWidth, adjustedHeight);

				gfx.DrawImage(newImage, (adjustedWidth - newWidth) / 2, fontSize.Height, newImage.Width, newImage.Height);

				if (!string.IsNullOrEmpty(drawString))
				{
					// Repaints white under the measured text area, then draws the caption in black
					// inside that rectangle.
					gfx.FillRectangle(System.Drawing.Brushes.White, 0, 0, fontSize.Width, fontSize.Height);
					gfx.DrawString(drawString, font, new System.Drawing.SolidBrush(System.Drawing.Color.Black), new System.Drawing.RectangleF(0, 0, fontSize.Width, fontSize.Height));
				}

				gfx.Flush();
			}

			// The intermediate clone has already been drawn onto resizedImage, so it is released
			// here.
			newImage.Dispose();

			return resizedImage.Clone() as System.Drawing.Image;
		}

		/// <summary>
		/// Disposes any existing image first. It then tries the image extensions, matched
		/// case-insensitively, preferring FileBytes over FileStreamTemp, then the first page of a
		/// PDF, within a 150x150 bound. Each failed attempt is swallowed and control falls through
		/// to the next check, ending with UnknownThumbnail.
		/// </summary>
		public static void SetThumbnailFromAttachment(IThumbnail thumbnail, IAttachment attachment)
		{
			if (thumbnail.ThumbnailImage != null)
				thumbnail.ThumbnailImage.Dispose();

			thumbnail.ThumbnailImage = null;

			string[] imageTypes = new string[] { ".jpg", ".jpeg", ".bmp", ".png", ".gif" };
			string[] pdfTypes = new string[] { ".pdf" };

			List<string> images = new List<string>(imageTypes);
			string extension = System.IO.Path.GetExtension(attachment.FileName);

			// The FileStreamTemp branch is reached only when FileBytes is null or empty.
			if (images.Contains(extension.ToLower()) && !GalnoBex.Utils.ByteHelper.IsNullOrEmpty(attachment.FileBytes))
			{
				using (System.IO.MemoryStream stream = new System.IO.MemoryStream(attachment.FileBytes))
				{
					try
					{
						System.Drawing.Image newImage = GetThumbnailFromImage(System.Drawing.Image.FromStream(stream), 150, 150, 30);

						thumbnail.ThumbnailImage = newImage;

						return;
					}
					catch
					{
						//goto next if invalid		
					}
				}

			}
			else if (images.Contains(extension.ToLower()) && attachment.FileStreamTemp != null)
			{
				try
				{
					System.Drawing.Image newImage = GetThumbnailFromImage(System.Drawing.Image.FromStream(attachment.FileStreamTemp), 150, 150, 30);

					thumbnail.ThumbnailImage = newImage;

					return;
				}
				catch
				{
					//goto next if invalid		
				}
			}

			// Reuses the list for the PDF check; an image extension never matches here, so a
			// failed image decode goes straight to UnknownThumbnail.
			images = new List<string>(pdfTypes);
			if (images.Contains(extension.ToLower()) && attachment.FileBytes != null)
			{
				using (System.IO.MemoryStream stream = new System.IO.MemoryStream(attachment.FileBytes))

				{
					try
					{
						using (PdfHelper pdf = new PdfHelper(stream))
						{
							using (System.Drawing.Image bitmap = pdf.GetPageImage(0))
							{
								System.Drawing.Image newImage = GetThumbnailFromImage(bitmap, 150, 150, 30);

								thumbnail.ThumbnailImage = newImage;

								return;
							}
						}
					}
					catch
					{
						//goto next if invalid		
					}
				}
			}

			OnUnknownThumbnail(thumbnail, attachment);

			return;
		}

		/// <summary>
		/// Like SetThumbnailFromAttachment, but it never reads FileStreamTemp, needs only non-null
		/// FileBytes and checks PDFs only when the extension is not an image type.
		/// </summary>
		public static void SetThumbnailFromAttachmentNoBuffer(IThumbnail thumbnail, IAttachment attachment)
		{
			if (thumbnail.ThumbnailImage != null)
				thumbnail.ThumbnailImage.Dispose();

			thumbnail.ThumbnailImage = null;

			string[] imageTypes = new string[] { ".jpg", ".jpeg", ".bmp", ".png", ".gif" };
			string[] pdfTypes = new string[] { ".pdf" };

			List<string> images = new List<string>(imageTypes);
			string extension = System.IO.Path.GetExtension(attachment.FileName);


			if (images.Contains(extension.ToLower()) && attachment.FileBytes != null)
			{
				using (System.IO.MemoryStream stream = new System.IO.MemoryStream(attachment.FileBytes))
				{
					try
					{
						System.Drawing.Image newImage = GetThumbnailFromImage(System.Drawing.Image.FromStream(stream), 150, 150, 0);

						thumbnail.ThumbnailImage = newImage;

						return;
					}
					catch
					{
						//goto next if invalid		
					}
				}

			}

			else
			{
				images = new List<string>(pdfTypes);
				if (images.Contains(extension.ToLower()) && attachment.FileBytes != null)
				{
					using (System.IO.MemoryStream stream = new System.IO.MemoryStream(attachment.FileBytes))
					{
						try
						{
							using (PdfHelper pdf = new PdfHelper(stream))
							{
								using (System.Drawing.Image bitmap = pdf.GetPageImage(0))
								{
									System.Drawing.Image newImage = GetThumbnailFromImage(bitmap, 150, 150, 0);

									thumbnail.ThumbnailImage = newImage;

									return;
								}
							}
						}
						catch
						{
							//goto next if invalid		
						}
					}
				}
			}

			OnUnknownThumbnail(thumbnail, attachment);

			return;
		}

		/// <summary>
		/// Same fallback order as SetThumbnailFromAttachment, but bounded at 710x710 and passing
		/// font and drawString, so the caption is drawn above the image.
		/// </summary>
		public static void SetThumbnailFromAttachmentNoBufferFullSize(IThumbnail thumbnail, IAttachment attachment, System.Drawing.Font font, string drawString)
		{
			if (thumbnail.ThumbnailImage != null)
				thumbnail.ThumbnailImage.Dispose();

			thumbnail.ThumbnailImage = null;

			// set Thumbnail size with fixed values based on printing date on History Session Report
			int newImageWidth = 710;
			int newImageHeight = 710;

			string[] imageTypes = new string[] { ".jpg", ".jpeg", ".bmp", ".png", ".gif" };
			string[] pdfTypes = new string[] { ".pdf" };

			List<string> images = new List<string>(imageTypes);
			string extension = System.IO.Path.GetExtension(attachment.FileName);
			if (images.Contains(extension.ToLower()) && !GalnoBex.Utils.ByteHelper.IsNullOrEmpty(attachment.FileBytes))
			{
				using (System.IO.MemoryStream stream = new System.IO.MemoryStream(attachment.FileBytes))
				{
					try
					{
						System.Drawing.Image newImage = GetThumbnailFromImage(System.Drawing.Image.FromStream(stream), newImageWidth, newImageHeight, 0, font, drawString);

						thumbnail.ThumbnailImage = newImage;

						return;
					}
					catch
					{
						//goto next if invalid		
					}
				}

			}
			else if (images.Contains(extension.ToLower()) && attachment.FileStreamTemp != null)
			{
				try
				{
					System.Drawing.Image newImage = GetThumbnailFromImage(System.Drawing.Image.FromStream(attachment.FileStreamTemp), newImageWidth, newImageHeight, 0, font, drawString);

					thumbnail.ThumbnailImage = newImage;

					return;
				}
				catch
				{
					//goto next if invalid		
				}
			}

			images = new List<string>(pdfTypes);
			if (images.Contains(extension.ToLower()) && attachment.FileBytes != null)
			{
				using (System.IO.MemoryStream stream = new System.IO.MemoryStream(attachment.FileBytes))

				{
					try
					{
						using (PdfHelper pdf = new PdfHelper(stream))
						{
							using (System.Drawing.Image bitmap = pdf.GetPageImage(0))
							{
								System.Drawing.Image newImage = GetThumbnailFromImage(bitmap, newImageWidth, newImageHeight, 0, font, drawString);

								thumbnail.ThumbnailImage = newImage;

								return;
							}
						}
					}
					catch
					{
						//goto next if invalid		
					}
				}
			}

			OnUnknownThumbnail(thumbnail, attachment);

			return;
		}
	}
}
