/*
 * Loads, saves and fetches face images of persons, kept as rows of the TemplateImages table or
 * downloaded as photos from a Suspect7 service through SinClient7. Each TemplateImage wraps an
 * owned IsolatedFace that holds the pictures, landmark points and quality. Scalar columns are
 * saved through AddFieldValues, while the two image blobs are written by SaveChildren and read
 * back by SetImagePropertiesWithReader. The static fetchers either build instances on the caller's
 * thread or start new threads, which return results by setting Person.TemplateImage, appending to
 * Person.TemplateImageList or calling a TemplateImageCallback. The static flag
 * IsolatedFace.useRenroniaImageRefs, shared by every instance, decides whether pictures are kept
 * in ImageRef or BioImageRef stores.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data.Common;
using System.Threading;
using System.IO;
using System.Linq;

using Renronia;
using Renronia.Data;

using GalnoBex.Logging;
using GalnoBex.Data;
using GalnoBex.Drawing;
using GalnoBex.IO;

using Microsoft.Extensions.Logging;

using Alravik.VisualCasino.SinClient7.BL;

using SinClient7 = Alravik.VisualCasino.SinClient7;
using SourceFoundationSDK7 = Alravik.VisualCasino.SourceFoundationSDK8_4;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Maps one face image of a person to a row of TemplateImages, keyed by TemplateImageGUID
    /// through the DbObject RecordID. Most picture and landmark properties forward to the owned
    /// isolatedFace, so replacing that object in Clear or SetPropertiesWithIsolatedFace changes all
    /// of them at once.
    /// </summary>
    public class TemplateImage : DbObject, IDisposable, IAttachment, IThumbnail, IAttachmentReport
    {
        const string tableName = "TemplateImages";
        const string recordIDFieldName = "TemplateImageGUID";

        /// <summary>
        /// Alias of RecordID, the key the base class uses for the TemplateImageGUID column.
        /// </summary>
        public Guid TemplateImageGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        Guid personGuid;
        public Guid PersonGuid
        {
            get { return personGuid; }
            set { personGuid = value; }
        }

        int templateId;
        public int TemplateId
        {
            get { return templateId; }
            set { templateId = value; }
        }

        /// <summary>
        /// Sort key for a person's images. FetchTemplateImageListByPersonGuid orders by Rank
        /// ascending and then by Quality descending, and FileName uses the rank when there is no
        /// title.
        /// </summary>
        int rank = 0;
        public int Rank
        {
            get { return rank; }
            set { rank = value; }
        }

        string imageTitle;
        public string ImageTitle
        {
            get { return imageTitle; }
            set { imageTitle = value; }
        }

        /// <summary>
        /// Each picture is reachable through an ImageRef and a BioImageRef. The database code in
        /// this class reads and writes only the one chosen by IsolatedFace.useRenroniaImageRefs,
        /// while the Suspect7 fetchers always fill Bitmap.
        /// </summary>
        public ImageRef FaceBitmap
        {
            get { return isolatedFace.Image; }
            set { isolatedFace.Image = value; }
        }

        public ImageRef Bitmap
        {
            get { return isolatedFace.OriginalImage; }
            set { isolatedFace.OriginalImage = value; }
        }

        public ImageRef NormalizedBitmap
        {
            get { return isolatedFace.NormalizedImage; }
            set { isolatedFace.NormalizedImage = value; }
        }

        public GalnoBex.IO.BioImageRef BioFaceBitmap
        {
            get { return isolatedFace.BioImage; }
            set { isolatedFace.BioImage = value; }
        }

        public GalnoBex.IO.BioImageRef BioBitmap
        {
            get { return isolatedFace.BioOriginalImage; }
            set { isolatedFace.BioOriginalImage = value; }
        }

        public GalnoBex.IO.BioImageRef BioNormalizedBitmap
        {
            get { return isolatedFace.BioNormalizedImage; }
            set { isolatedFace.BioNormalizedImage = value; }
        }

        /// <summary>
        /// Landmark points are held in the face image's frame, and AddFieldValues shifts them by
        /// OffsetFromOriginal when saving.
        /// </summary>
        public PointF LeftEyeCenter
        {
            get { return isolatedFace.LeftEyeCenter; }
            set { isolatedFace.LeftEyeCenter = value; }
        }

        public PointF RightEyeCenter
        {
            get { return isolatedFace.RightEyeCenter; }
            set { isolatedFace.RightEyeCenter = value; }
        }

        public PointF MouthCenter
        {
            get { return isolatedFace.MouthCenter; }
            set { isolatedFace.MouthCenter = value; }
        }

        public double Quality
        {
            get { return isolatedFace.Quality; }
            set { isolatedFace.Quality = value; }
        }

        /// <summary>
        /// Set by SetPropertiesWithIsolatedFace, from the quality of the face it is given.
        /// </summary>
        bool frRemoved;
        public bool FRRemoved
        {
            get { return frRemoved; }
            set { frRemoved = value; }
        }

        FacialRecognitionError facialRecognitionError;
        public FacialRecognitionError FacialRecognitionError
        {
            get { return facialRecognitionError; }
            set { facialRecognitionError = value; }
        }

        /// <summary>
        /// Owned by this object: Dispose, Clear and SetPropertiesWithIsolatedFace dispose the
        /// current instance before it is dropped or replaced. It starts non-null and is only ever
        /// replaced by a new instance, so the forwarding properties dereference it without checks.
        /// </summary>
        SourceFoundationSDK7.IsolatedFace isolatedFace = new SourceFoundationSDK7.IsolatedFace();
        public SourceFoundationSDK7.IsolatedFace IsolatedFace { get { return isolatedFace; } }

        /// <summary>
        /// Gives the DbObject base the table and key column names it uses for this type.
        /// </summary>
        public TemplateImage()
        {
            TableName = tableName;
            RecordIDFieldName = recordIDFieldName;
        }

        /// <summary>
        /// The finalizer passes false, so isolatedFace is not touched during finalization, when
        /// that object may already have been finalized itself.
        /// </summary>
        ~TemplateImage()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the explicit path (disposing true) releases isolatedFace. The field is not set to
        /// null afterwards, so the object must not be used after Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (isolatedFace != null)
                    isolatedFace.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the managed resources have already been
            // released.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Adds the scalar columns to the base's field list. The Image and FaceImage blobs are not
        /// part of this list and are written separately by SaveChildren.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("PersonGUID", PersonGuid);
            values.AddFieldValue("TemplateID", this.templateId);
            // Landmarks are stored shifted by OffsetFromOriginal. A left eye at (40, 50) with an
            // offset of (100, 20) is saved as LeftEyeCenterX 140 and LeftEyeCenterY 70.
            // SetPropertiesWithReader puts the stored values back into the landmark properties
            // unchanged.
            values.AddFieldValue("LeftEyeCenterX", LeftEyeCenter.X + IsolatedFace.OffsetFromOriginal.X);
            values.AddFieldValue("LeftEyeCenterY", LeftEyeCenter.Y + IsolatedFace.OffsetFromOriginal.Y);
            values.AddFieldValue("RightEyeCenterX", RightEyeCenter.X + IsolatedFace.OffsetFromOriginal.X);
            values.AddFieldValue("RightEyeCenterY", RightEyeCenter.Y + IsolatedFace.OffsetFromOriginal.Y);
            values.AddFieldValue("MouthCenterX", MouthCenter.X + IsolatedFace.OffsetFromOriginal.X);
            values.AddFieldValue("MouthCenterY", MouthCenter.Y + IsolatedFace.OffsetFromOriginal.Y);
            values.AddFieldValue("Quality", Quality);
            values.AddFieldValue("Rank", Rank);
            values.AddFieldValue("ImageTitle", ImageTitle);
        }

        /// <summary>
        /// Resets the object for reuse. The scalar fields go back to their defaults, and
        /// isolatedFace is disposed and replaced by a newly constructed one, so the forwarding
        /// properties no longer see the old pictures and landmarks.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            personGuid = Guid.Empty;
            templateId = 0;
            rank = 0;
            imageTitle = "";
            if (isolatedFace != null)
                isolatedFace.Dispose();
            isolatedFace = new SourceFoundationSDK7.IsolatedFace();
        }

        /// <summary>
        /// Takes pictures and landmarks from a face produced elsewhere. A new IsolatedFace is built
        /// from the argument and the argument itself is not stored, so disposing it stays the
        /// caller's job.
        /// </summary>
        public void SetPropertiesWithIsolatedFace(SourceFoundationSDK7.IsolatedFace isolatedFace)
        {
            if (this.isolatedFace != null)
                this.isolatedFace.Dispose();
            this.isolatedFace = new SourceFoundationSDK7.IsolatedFace(isolatedFace);
            // A quality of zero or below marks the image as FR-removed. For example, Quality 0.0
            // sets FRRemoved to true and 0.42 sets it to false.
            if (this.isolatedFace.Quality <= 0.0)
                frRemoved = true;
            else
                frRemoved = false;

        }

        /// <summary>
        /// Reads Image before FaceImage to follow their column order under SequentialAccess. A
        /// missing blob clears both the ImageRef and the BioImageRef for that picture. A present
        /// one fills only the store chosen by useRenroniaImageRefs.
        /// </summary>
        public void SetImagePropertiesWithReader(DbDataReader reader, int maxImageHeight)
        {
            // A null stream is taken to mean no picture. Both stores are then cleared, so no
            // picture from an earlier load stays behind.
            FileStreamTemp ms = ReaderUtils.ReadBlobStreamTemp(reader, "Image");
            if (ms == null)
            {
                Bitmap = null;
                this.BioBitmap = null;
            }
            else
            {
                Image img = null;
                // The stream has to outlive the decoded Image, because GDI+ may read from it
                // lazily. That is why ms is disposed only after img.
                img = Image.FromStream(ms);


                if (maxImageHeight > 0 && img != null)
                {
                    // The static flag decides which store receives the picture. The other store
                    // keeps whatever it held before.
                    if (SourceFoundationSDK7.IsolatedFace.useRenroniaImageRefs)
                    {
                        Bitmap = VC6ImageStore.AddRef(ref img);
                    }
                    else
                    {
                        BioBitmap = new BioImageRef(img);
                    }
                    img.Dispose();
                }
                else
                {
                    if (SourceFoundationSDK7.IsolatedFace.useRenroniaImageRefs)
                    {
                        Bitmap = VC6ImageStore.AddRef(ref img);
                    }
                    else
                    {
                        BioBitmap = new BioImageRef(img);
                    }
                    img.Dispose();
                }
                ms.Dispose();
                ms = null;
            }

            // The cropped face picture follows the same pattern: a null stream clears both face
            // stores, and otherwise the decoded image goes into the store chosen by the flag.
            ms = ReaderUtils.ReadBlobStreamTemp(reader, "FaceImage");
            if (ms == null)
            {
                FaceBitmap = null;
                this.BioFaceBitmap = null;
            }
            else
            {
                Image faceImg = Image.FromStream(ms);
                if (maxImageHeight > 0 && faceImg != null)
                {
                    if (SourceFoundationSDK7.IsolatedFace.useRenroniaImageRefs)
                    {
                        FaceBitmap = VC6ImageStore.AddRef(ref faceImg);
                    }
                    else
                    {
                        BioFaceBitmap = new BioImageRef(faceImg);
                    }
                    faceImg.Dispose();

                }
                else
                {
                    if (SourceFoundationSDK7.IsolatedFace.useRenroniaImageRefs)
                    {
                        FaceBitmap = VC6ImageStore.AddRef(ref faceImg);
                    }
                    else
                    {
                        BioFaceBitmap = new BioImageRef(faceImg);
                    }
                    faceImg.Dispose();
                }
                ms.Dispose();
                ms = null;
            }
        }

        /// <summary>
        /// Fills this object from the current row. Passing hasImages as false is for readers whose
        /// query leaves out the Image and FaceImage columns, as in the header pass of
        /// FetchTemplateImageListByPersonGuid. The reads follow the SELECT column order (landmarks,
        /// Quality, images, Rank, ImageTitle), so the method works on a SequentialAccess reader,
        /// where columns can only be read forward.
        /// </summary>
        public void SetPropertiesWithReader(DbDataReader reader, bool hasImages, int maxImageHeight)
        {
            base.SetPropertiesWithReader(reader);
            personGuid = SQLUtils.ReadGuid(reader, "PersonGUID");
            templateId = SQLUtils.ReadInt(reader, "TemplateID");

            // Landmarks are built in locals and assigned as whole points. PointF is a struct, so
            // its X and Y cannot be set through the forwarding properties.
            PointF leftEyeCenter = new PointF();
            PointF rightEyeCenter = new PointF();
            PointF mouthCenter = new PointF();

            leftEyeCenter.X = (float)SQLUtils.ReadDouble(reader, "LeftEyeCenterX");
            leftEyeCenter.Y = (float)SQLUtils.ReadDouble(reader, "LeftEyeCenterY");
            rightEyeCenter.X = (float)SQLUtils.ReadDouble(reader, "RightEyeCenterX");
            rightEyeCenter.Y = (float)SQLUtils.ReadDouble(reader, "RightEyeCenterY");
            mouthCenter.X = (float)SQLUtils.ReadDouble(reader, "MouthCenterX");
            mouthCenter.Y = (float)SQLUtils.ReadDouble(reader, "MouthCenterY");

            LeftEyeCenter = leftEyeCenter;
            RightEyeCenter = rightEyeCenter;
            MouthCenter = mouthCenter;
            // Quality passes through float before it is stored as a double, so a stored
            // 0.1234567891 comes back as about 0.12345679.
            Quality = (float)SQLUtils.ReadDouble(reader, "Quality");

            if (hasImages)
            {
                SetImagePropertiesWithReader(reader, maxImageHeight);
            }
            // Rank and ImageTitle come after the blobs in the column order, so they are read last.
            rank = SQLUtils.ReadInt(reader, "Rank");
            imageTitle = SQLUtils.ReadString(reader, "ImageTitle");

        }

        /// <summary>
        /// Loads the row together with both images, passing 0 as the height limit.
        /// </summary>
        public void SetPropertiesWithReader(DbDataReader reader, int maxImageHeight)
        {
            SetPropertiesWithReader(reader, true, 0);
        }

        /// <summary>
        /// The override reachable through the base type also reads the two image columns, so the
        /// row it is given should include them.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            SetPropertiesWithReader(reader, 0);
        }

        /// <summary>
        /// Writes the blobs for new or modified records only. Image is stored as PNG, and FaceImage
        /// is stored as BMP or set to NULL when the chosen face store is empty. Both are UPDATEs on
        /// the row with this RecordID, run inside the caller's transaction, so they change nothing
        /// if that row does not exist yet.
        /// </summary>
        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            if (IsModified || !InDatabase)
            {
                bool added = false;
                MemoryStream ms = null;

                ms = new MemoryStream();
                Image bmp;

                if (SourceFoundationSDK7.IsolatedFace.useRenroniaImageRefs)
                {
                    // The original picture is required. The chosen ref is dereferenced without a
                    // null check, unlike the face picture further down.
                    bmp = Bitmap.GetImage();
                    
                }
                else
                {
                    bmp = BioBitmap.GetImage();
                }
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                added = true;
                try
                {
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // The key goes into the SQL text as a quoted GUID literal from
                        // Toolkit.GuidToQuotedStr. Only the blob is sent as a parameter.
                        cmd.CommandText = "UPDATE TemplateImages SET Image = @Image WHERE TemplateImageGUID = " +
                            Toolkit.GuidToQuotedStr(RecordID);

                        DbParameter p = cmd.CreateParameter();
                        p.ParameterName="@Image";
                        p.DbType = System.Data.DbType.Binary;
                        p.Direction = System.Data.ParameterDirection.Input;
                        // GetBuffer returns the whole internal buffer, which can be longer than
                        // the bytes written, so Size limits the parameter to ms.Length. For
                        // example, 70,000 bytes of PNG may sit in a 131,072-byte buffer.
                        p.Size = (int)ms.Length;
                        p.Value = ms.GetBuffer();
                        cmd.Parameters.Add(p);

                        cmd.ExecuteNonQuery();
                        // Drops the parameter's reference to the buffer before the stream is
                        // disposed.
                        p.Value = null;
                    }
                }
                finally
                {
                    // The stream and the image from GetImage are disposed here whether or not the
                    // UPDATE succeeded, so that image is treated as owned by this method.
                    if (added)
                    {
                        if (ms != null) ms.Dispose();
                        bmp.Dispose();
                    }
                }

                added = false;

                // The face store is picked by the same flag as above. An empty store clears the
                // column, so an older face picture is not left in place.
                if ((SourceFoundationSDK7.IsolatedFace.useRenroniaImageRefs && FaceBitmap == null) 
                    || (!SourceFoundationSDK7.IsolatedFace.useRenroniaImageRefs && BioFaceBitmap == null))
                {
                    using (DbCommand cmd = con.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = "UPDATE TemplateImages SET FaceImage = NULL WHERE TemplateImageGUID = " +
                            Toolkit.GuidToQuotedStr(RecordID);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    ms = new MemoryStream();
                    if (SourceFoundationSDK7.IsolatedFace.useRenroniaImageRefs)
                    {
                        bmp = FaceBitmap.GetImage();
                    }
                    else
                    {
                        bmp = BioFaceBitmap.GetImage();
                    }
                    // The face picture is saved as BMP, while the original picture above is saved
                    // as PNG.
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    ms.Position = 0;
                    added = true;
                    try
                    {
                        using (DbCommand cmd = con.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = "UPDATE TemplateImages SET FaceImage = @Image WHERE TemplateImageGUID = " +
                                Toolkit.GuidToQuotedStr(RecordID);

                            DbParameter p = cmd.CreateParameter();
                            p.ParameterName = "@Image";
                            p.DbType = System.Data.DbType.Binary;
                            p.Direction = System.Data.ParameterDirection.Input;
                            p.Size = (int)ms.Length;
                            p.Value = ms.GetBuffer();
                            cmd.Parameters.Add(p);
                            cmd.ExecuteNonQuery();
                            p.Value = null;
                        }
                    }
                    finally
                    {
                        if (added)
                        {
                            if (ms != null) ms.Dispose();
                            bmp.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns one template image chosen at random by template ID, or null. The first query
        /// finds the range of positive TemplateIDs, and the second loads the first row at or above
        /// a random point in that range.
        /// </summary>
        public static TemplateImage FetchRandom(DbConnection connection, DbTransaction trans)
        {
            int minTemplateId = 0;
            int maxTemplateId = 0;

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = @"SELECT Min(TemplateID) AS MinTemplateID, Max(TemplateID) AS MaxTemplateID FROM TemplateImages WITH(NOLOCK)
WHERE TemplateID > 0";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        minTemplateId = SQLUtils.ReadInt(reader, "MinTemplateID");
                        maxTemplateId = SQLUtils.ReadInt(reader, "MaxTemplateID");
                    }
                    else
                        return null;
                }
            }

            // Random.Next has an exclusive upper bound, so the draw lies in [min, max). With IDs
            // 3, 10 and 20, a draw of 3 loads 3, draws of 4 to 10 load 10, and draws of 11 to 19
            // load 20, so an ID after a larger gap is picked more often.
            int templateId = random.Next(minTemplateId, maxTemplateId);

            TemplateImage templImage = new TemplateImage();
            // The drawn ID is concatenated into the SQL text as an integer. Top 1 with ORDER BY
            // then picks the smallest TemplateID that is not below it.
            if (!templImage.Fetch(connection, trans,
                @"SELECT Top 1 TemplateImages.*
FROM TemplateImages WITH(NOLOCK)
WHERE TemplateImages.TemplateID >= " + templateId + @"
ORDER BY TemplateID"))
            {
                // The unused instance is disposed so that its IsolatedFace is released.
                templImage.Dispose();
                return null;
            }

            return templImage;
        }

        /// <summary>
        /// Walks template IDs in ascending order across calls, with minTemplateId as a cursor the
        /// caller keeps. The smallest ID above the cursor is loaded, and the cursor moves to that
        /// ID plus increment minus one, even when the load fails. With IDs 3, 10, 20, start 0 and
        /// increment 1, the calls return 3, 10, 20 and then wrap to 3. With increment 8, the cursor
        /// after 3 is 10, so 10 is skipped.
        /// </summary>
        public static TemplateImage FetchSequential(DbConnection connection, DbTransaction trans, ref int minTemplateId, int increment)
        {
            // doLoop delays the wrap-around until the reader and the command are closed.
            bool doLoop = false;
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = @"SELECT Top 1 TemplateID FROM TemplateImages WITH(NOLOCK)
WHERE TemplateID > " + minTemplateId + @"
ORDER BY TemplateID";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        minTemplateId = SQLUtils.ReadInt(reader, "TemplateID");
                    }
                    else
                    {
                        // A cursor of 0 with no row means there are no positive IDs at all, so the
                        // method returns null. Any other cursor has passed the last ID and wraps
                        // around to the start.
                        if (minTemplateId == 0)
                            return null;

                        doLoop = true;
                    }
                }
            }
            if (doLoop)
            {
                minTemplateId = 0;
                // The recursive call starts with cursor 0, so it either finds a row or returns
                // null, and it recurses at most once.
                return FetchSequential(connection, trans, ref minTemplateId, increment);
            }

            TemplateImage templImage = new TemplateImage();
            bool success = templImage.Fetch(connection, trans, @"SELECT Top 1 TemplateImages.*
FROM TemplateImages WITH(NOLOCK)
WHERE TemplateImages.TemplateID = " + minTemplateId);
            minTemplateId = minTemplateId + increment - 1;
            if (!success)
            {
                templImage.Dispose();
                return null;
            }

            return templImage;
        }

        /// <summary>
        /// Loads the first row returned by the FetchTemplateImageImageByPersonGUID procedure, with
        /// both images, or returns null when it returns none. The caller keeps ownership of the
        /// connection.
        /// </summary>
        public static TemplateImage FetchTemplateImageByPersonGuid(DbConnection connection, Guid personGuid, int maxImageHeight)
        {
            string commandText;

            commandText = "EXEC FetchTemplateImageImageByPersonGUID @PersonGUID = " + Toolkit.GuidToQuotedStr(personGuid);

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = commandText;
                // SequentialAccess streams the blobs instead of buffering the whole row, so the
                // procedure's columns have to arrive in the order SetPropertiesWithReader reads
                // them.
                using (DbDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
                {
                    if (reader.Read())
                    {
                        TemplateImage tempImage = new TemplateImage();
                        tempImage.SetPropertiesWithReader(reader, maxImageHeight);
                        return tempImage;
                    }
                }
            }
            return null;
        }
        public static TemplateImage FetchTemplateImageByPersonGuid(DbConnection connection, Guid personGuid)
        {
            return FetchTemplateImageByPersonGuid(connection, personGuid, 0);
        }

        /// <summary>
        /// Borrows a connection from the factory for a single lookup and hands it back through
        /// DisposeConnection, even when the fetch throws.
        /// </summary>
        public static TemplateImage FetchTemplateImageByPersonGuid(IDbConnectionFactory factory, Guid personGuid)
        {
            DbConnection conn = factory.CreateConnection();
            try
            {
                return FetchTemplateImageByPersonGuid(conn, personGuid, 0);
            }
            finally
            {
                factory.DisposeConnection(conn);
            }
        }

        /// <summary>
        /// Looks up one specific image of a person by both keys, with both blobs, using a
        /// connection borrowed from the factory. Returns null when no row matches.
        /// </summary>
        public static TemplateImage FetchTemplateImage(IDbConnectionFactory factory, Guid personGuid, Guid templateImageGuid, int maxImageHeight)
        {
            DbConnection conn = factory.CreateConnection();
            try
            {
                string commandText;
                        
                // Columns are listed explicitly, in the order SetPropertiesWithReader reads them,
                // as the SequentialAccess reader below requires.
                commandText = 
@"SELECT TOP 1 TemplateImages.TemplateImageGUID,
	TemplateImages.PersonGUID,
	TemplateImages.TemplateID,
	TemplateImages.LeftEyeCenterX,
	TemplateImages.LeftEyeCenterY,
	TemplateImages.RightEyeCenterX,
	TemplateImages.RightEyeCenterY,	
	TemplateImages.MouthCenterX,	
	TemplateImages.MouthCenterY,
	TemplateImages.Quality,
	TemplateImages.Image,
	TemplateImages.FaceImage,
	TemplateImages.Rank,
	TemplateImages.ImageTitle
FROM TemplateImages WITH(NOLOCK)
WHERE TemplateImages.PersonGUID = @PersonGUID
AND TemplateImages.TemplateImageGuid = @TemplateImageGuid
";

                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = commandText;
                    // Both keys are bound as parameters rather than joined into the SQL text.
                    ConnectionUtils.AddParameter(cmd, "PersonGUID", personGuid);
                    ConnectionUtils.AddParameter(cmd, "TemplateImageGuid", templateImageGuid);
                    using (DbDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
                    {
                        if (reader.Read())
                        {
                            TemplateImage tempImage = new TemplateImage();
                            tempImage.SetPropertiesWithReader(reader, maxImageHeight);
                            return tempImage;
                        }
                    }
                }
                return null;
            }
            finally
            {
                factory.DisposeConnection(conn);
            }
        }

        /// <summary>
        /// Starts a background load of a person's first template image and returns at once; the
        /// result arrives later in person.TemplateImage. Nothing is started when the person already
        /// has an image.
        /// </summary>
        public static void FetchTemplateImageByPersonThreaded(IDbConnectionFactory factory, Person person)
        {
            if (person.TemplateImage != null)
                return;

            SinClient7.SinConnectionFactory scf = SinClient7.SinConnectionFactory.defaultFactory;
            // Without a Suspect7 id or a default SinClient7 factory, the image comes from the
            // database; otherwise it comes from the Suspect7 service. Each argument list holds
            // values in the order its worker unpacks them: factory then person for the database
            // path, and the person alone for the Suspect7 path.
            if (string.IsNullOrEmpty(person.Suspect7Id) || scf == null)
            {
                var paramsList = new List<object>();
                paramsList.Add(factory);
                paramsList.Add(person);
                ParameterizedThreadStart pts = new ParameterizedThreadStart(FetchTemplateImageByPersonThreaded);
                var t = new Thread(pts);
                t.Start(paramsList);
            }
            else
            {
                var paramsList = new List<object>();
                paramsList.Add(person);
                var t = new Thread(FetchTemplateImageBySuspect7Threaded);
                t.Start(paramsList);
            }
        }

        /// <summary>
        /// Loads the first Suspect7 photo of a person synchronously into person.TemplateImage. The
        /// photo list is fetched once and cached on the person, so later calls reuse it. Nothing is
        /// set when the person has no photos.
        /// </summary>
        public static void FetchTemplateImageBySuspect7(Person person)
        {
            SinClient7.SinConnection2 sc = SinClient7.SinConnectionFactory.defaultFactory.GetConnection(person.Suspect7Source);
            if (person.Suspect7Photos == null)
            {
                Suspect sus = Suspect.GetSuspect(sc, person.Suspect7Id);
                person.Suspect7Photos = sus.photos;
            }

            if (person.Suspect7Photos != null && person.Suspect7Photos.Count > 0)
            {
                Image img = Photo.DownloadImage(sc, person.Suspect7Photos[0]);

                var tmpImg = new TemplateImage();
                // Photo7Id and Photo7Source record where the picture came from, which is enough
                // for FetchTemplateImage(photo7Id, photo7Source) to load it again.
                tmpImg.Photo7Id = person.Suspect7Photos[0].id;
                tmpImg.Photo7Source = person.Suspect7Source;
                tmpImg.Bitmap = new Renronia.ImageRef();
                tmpImg.Bitmap.SetImageExt(img);

                person.TemplateImage = tmpImg;
            }

        }

        /// <summary>
        /// Downloads one photo by id from the named source and wraps it in a new TemplateImage that
        /// has no landmarks and was not loaded from the database.
        /// </summary>
        public static TemplateImage FetchTemplateImage(string photo7Id, string photo7Source)
        {
            Image img = Photo.DownloadImage(
                SinClient7.SinConnectionFactory.defaultFactory.GetConnection(photo7Source), 
                photo7Id);

            var tmpImg = new TemplateImage();
            tmpImg.Photo7Id = photo7Id;
            tmpImg.Photo7Source = photo7Source;
            tmpImg.Bitmap = new Renronia.ImageRef();

            tmpImg.Bitmap.SetImageExt(img);

            return tmpImg;
        }


        /// <summary>
        /// Same as the callback overload without a callback, so every photo is downloaded.
        /// </summary>
        public static List<TemplateImage> FetchTemplateImageListBySuspect7(Person person)
        {
            return FetchTemplateImageListBySuspect7(person, null);
        }

        /// <summary>
        /// Downloads every Suspect7 photo of the person, in list order. After each image is added,
        /// the callback may set requestCancel to stop, and the list returned then holds the images
        /// so far, the current one included. For example, with four photos and a cancel on the
        /// second call, two images are returned.
        /// </summary>
        public static List<TemplateImage> FetchTemplateImageListBySuspect7(Person person, TemplateImageCallback callback)
        {
            SinClient7.SinConnection2 sc = SinClient7.SinConnectionFactory.defaultFactory.GetConnection(person.Suspect7Source);

            // A person with no Suspect7 id gets an empty list, not null.
            if (string.IsNullOrEmpty(person.Suspect7Id))
                return new List<TemplateImage>();
            if (person.Suspect7Photos == null)
            {
                Suspect sus = Suspect.GetSuspect(sc, person.Suspect7Id);
                person.Suspect7Photos = sus.photos;
            }

            List<TemplateImage> retList = new List<TemplateImage>();

            bool requestCancel = false;


            if (person.Suspect7Photos != null && person.Suspect7Photos.Count > 0)
            {
                foreach (var photo in person.Suspect7Photos)
                {
                    Image img = Photo.DownloadImage(sc, photo);

                    var tmpImg = new TemplateImage();
                    tmpImg.Photo7Id = photo.id;
                    // Here the source name comes from the connection, while the single-photo paths
                    // use person.Suspect7Source.
                    tmpImg.Photo7Source = sc.SourceName;
                    tmpImg.Bitmap = new Renronia.ImageRef();
                    tmpImg.Bitmap.SetImageExt(img);


                    retList.Add(tmpImg);

                    if (callback != null)
                    {
                        // requestCancel is reset before each call, so a callback that leaves it
                        // alone means carry on.
                        requestCancel = false;
                        callback(tmpImg, ref requestCancel);
                        if (requestCancel)
                            return retList;
                    }

                }
            }

            return retList;
        }

        /// <summary>
        /// Runs FetchTemplateImageListBySuspect7 on a new thread, stores that thread in
        /// person.TemplateImageThread and returns at once. Images reach the caller through the
        /// callback and person.TemplateImageList.
        /// </summary>
        public static void FetchTemplateImageListBySuspect7Threaded(Person person, TemplateImageCallback callback)
        {
            var paramsList = new List<object>();
            paramsList.Add(person);
            paramsList.Add(callback);
            ParameterizedThreadStart pts = new ParameterizedThreadStart(FetchTemplateImageListBySuspect7Threaded);
            person.TemplateImageThread = new Thread(pts);
            person.TemplateImageThread.Start(paramsList);
        }


        /// <summary>
        /// Runs the body at most once. It is skipped if person.cts is already cancelled, and
        /// tryAgain is cleared after the first pass. On error it logs and calls the callback with
        /// null, so the receiver sees that the fetch has ended; a normal finish makes no null call
        /// here.
        /// </summary>
        private static void FetchTemplateImageListBySuspect7Threaded(Object objList)
        {
            var paramsList = objList as List<object>;
            Person person = paramsList[0] as Person;
            //  just one time
            bool tryAgain = true;
            while (!person.cts.IsCancellationRequested && tryAgain)
            {
                TemplateImageCallback callback = paramsList[1] as TemplateImageCallback;

                try
                {
                    List<TemplateImage> templateImageList = FetchTemplateImageListBySuspect7(person, callback);
                    // Appends rather than replaces, so images from an earlier fetch stay in the
                    // list.
                    person.TemplateImageList.AddRange(templateImageList);
                }
                catch (Exception x)
                {
                    ApplicationLogs.AddLog("TemplateImage.FetchTemplateImageListByPersonThreaded", x.Message + ": " + x.StackTrace, LogLevel.Debug);
                    if (callback != null)
                    {
                        bool requestCancel = false;
                        callback(null, ref requestCancel);
                    }
                }
                // Clearing drops the references that the argument list held.
                paramsList.Clear();
                tryAgain = false;
            }
        }

        /// <summary>
        /// Thread entry point; the first attempt may be retried once.
        /// </summary>
        private static void FetchTemplateImageBySuspect7Threaded(Object objList)
        {
            FetchTemplateImageBySuspect7Threaded(objList, true);
        }
        /// <summary>
        /// Loads the first Suspect7 photo into person.TemplateImage. Any exception on the first
        /// attempt is logged and the whole method runs again with tryAgain set to false; a second
        /// failure is only logged.
        /// </summary>
        private static void FetchTemplateImageBySuspect7Threaded(Object objList, bool tryAgain)
        {
            try
            {
                var paramsList = objList as List<object>;
                SinClient7.SinConnectionFactory scf = SinClient7.SinConnectionFactory.defaultFactory;
                Person person = paramsList[0] as Person;

                try
                {
                    // The short pause and the killThreads check let a caller stop the load by
                    // setting killThreads before any network request is made.
                    Thread.Sleep(200);

                    if (person.killThreads == false)
                    {
                        SinClient7.SinConnection2 sc = scf.GetConnection(person.Suspect7Source);
                        if (person.Suspect7Photos == null)
                        {
                            Suspect sus = Suspect.GetSuspect(sc, person.Suspect7Id);
                            person.Suspect7Photos = sus.photos;
                        }

                        if (person.Suspect7Photos != null && person.Suspect7Photos.Count > 0)
                        {
                            System.Drawing.Image img = Photo.DownloadImage(sc, person.Suspect7Photos[0]);
                            
                            TemplateImage tmpImg = new TemplateImage();
                            tmpImg.Bitmap = new Renronia.ImageRef();

                            // Storing the picture is tried twice with the same image, then once
                            // more with an image from DownloadImageNoCache. Only a failure of that
                            // last try reaches the outer catch.
                            try
                            {
                                tmpImg.Bitmap.SetImageExt(img);
                            }
                            catch
                            {
                                try
                                {
                                    tmpImg.Bitmap.SetImageExt(img);
                                }
                                catch
                                {
                                    img = Photo.DownloadImageNoCache(sc, person.Suspect7Photos[0]);
                                    tmpImg.Bitmap.SetImageExt(img);
                                }
                            }

                            person.TemplateImage = tmpImg;
                        }
                    }
                }
                finally
                {
                    // The argument list is cleared only on the final attempt, so the retry still
                    // finds the person in it.
                    if (!tryAgain)
                        paramsList.Clear();
                }
            }
            catch (Exception x)
            {
                ApplicationLogs.AddLog("TemplateImage", "FetchTemplateImageBySuspect7Threaded: " + x.Message + ", " + x.StackTrace, LogLevel.Debug);
                if (tryAgain)
                    TemplateImage.FetchTemplateImageBySuspect7Threaded(objList, false);
            }
        }

        /// <summary>
        /// Loads the person's first database image after the same 200 ms pause and killThreads
        /// check, and stores it in person.TemplateImage. Errors are swallowed, so a failure leaves
        /// TemplateImage as it was.
        /// </summary>
        private static void FetchTemplateImageByPersonThreaded(Object objList)
        {
            try
            {
                var paramsList = objList as List<object>;
                IDbConnectionFactory factory = paramsList[0] as IDbConnectionFactory;
                Person person = paramsList[1] as Person;

                DbConnection conn = factory.CreateConnection();
                try
                {
                    Thread.Sleep(200);

                    if (person.killThreads == false)
                    {
                        person.TemplateImage =
                            TemplateImage.FetchTemplateImageByPersonGuid(conn, person.RecordID);
                    }
                }
                finally
                {
                    // The list is cleared and the connection handed back in every case, including
                    // when the fetch throws.
                    paramsList.Clear();
                    factory.DisposeConnection(conn);
                }
            }
            catch
            {
                Guid newGuid = Guid.NewGuid();
            }
        }

        /// <summary>
        /// Runs without a transaction and without a callback.
        /// </summary>
        public static List<TemplateImage> FetchTemplateImageListByPersonGuid(DbConnection connection, Guid personGuid)
        {
            return FetchTemplateImageListByPersonGuid(connection, null, personGuid);
        }
        public static List<TemplateImage> FetchTemplateImageListByPersonGuid(DbConnection connection, DbTransaction tx, Guid personGuid)
        {
            return FetchTemplateImageListByPersonGuid(connection, tx, personGuid, null);
        }

        /// <summary>
        /// Loads all images of a person in two passes. The first pass reads every header row
        /// without blobs, ordered by Rank and then by Quality descending; the second runs one query
        /// per header for its Image and FaceImage. The callback sees each header after its blob
        /// query and may cancel, and a final null argument marks normal completion. A header whose
        /// blob query finds no row is left out of the result but is still passed to the callback.
        /// </summary>
        public static List<TemplateImage> FetchTemplateImageListByPersonGuid(DbConnection connection, DbTransaction tx, Guid personGuid, TemplateImageCallback callback)
        {
            List<TemplateImage> retList = new List<TemplateImage>();
            List<TemplateImage> firstRetList = new List<TemplateImage>();
            string commandText;

            commandText = @"SELECT TemplateImages.TemplateImageGUID,
	TemplateImages.PersonGUID,
	TemplateImages.TemplateID,
	TemplateImages.LeftEyeCenterX,
	TemplateImages.LeftEyeCenterY,
	TemplateImages.RightEyeCenterX,
	TemplateImages.RightEyeCenterY,	
	TemplateImages.MouthCenterX,	
	TemplateImages.MouthCenterY,
	TemplateImages.Quality,
	--TemplateImages.Image,
	--TemplateImages.FaceImage,
	TemplateImages.Rank,
	TemplateImages.ImageTitle
FROM TemplateImages WITH(NOLOCK)
WHERE TemplateImages.PersonGUID = @PersonGUID
ORDER BY Rank, TemplateImages.Quality DESC
";

            bool requestCancel = false;
            //  Fetch headers first
            using (DbCommand cmd = connection.CreateCommand())
            {
                ConnectionUtils.AddParameter(cmd, "PersonGUID", personGuid);
                cmd.CommandText = commandText;
                cmd.Transaction = tx;
                // The header reader is read to the end and closed before any blob query runs, so
                // only one reader is open on the connection at a time.
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        TemplateImage tempImage = new TemplateImage();
                        // hasImages is false because this query leaves out the blob columns.
                        tempImage.SetPropertiesWithReader(reader, false, 0);

                        firstRetList.Add(tempImage);
                    }
                }


                foreach (var var in firstRetList)
                {
                    commandText = @"SELECT TemplateImages.Image,
	TemplateImages.FaceImage	
FROM TemplateImages WITH(NOLOCK)
WHERE TemplateImages.TemplateImageGuid = @TemplateImageGuid
";

                    using (DbCommand cmd2 = connection.CreateCommand())
                    {
                        ConnectionUtils.AddParameter(cmd2, "TemplateImageGuid", var.TemplateImageGuid);
                        cmd2.CommandText = commandText;
                        cmd2.Transaction = tx;
                        // SequentialAccess lets the two blobs stream in column order, Image first
                        // and then FaceImage.
                        using (DbDataReader reader2 = cmd2.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
                        {
                            if (reader2.Read())
                            {
                                var.SetImagePropertiesWithReader(reader2, 0);
                                retList.Add(var);
                            }
                        }

                        if (callback != null)
                        {
                            requestCancel = false;
                            callback(var, ref requestCancel);
                            // A cancel returns the images loaded so far and skips the final null
                            // notification.
                            if (requestCancel)
                                return retList;
                        }
                    }
                }

                // Null tells the callback that the loop finished without a cancel.
                if (callback != null)
                {
                    requestCancel = false;
                    callback(null, ref requestCancel);
                }


            }
            return retList;
        }

        /// <summary>
        /// Runs FetchTemplateImageListByPersonGuid on a new thread with a connection from the
        /// factory, and stores that thread in person.TemplateImageThread.
        /// </summary>
        public static void FetchTemplateImageListByPersonThreaded(IDbConnectionFactory factory, Person person, TemplateImageCallback callback)
        {
            var paramsList = new List<object>();
            paramsList.Add(factory);
            paramsList.Add(person);
            paramsList.Add(callback);
            ParameterizedThreadStart pts = new ParameterizedThreadStart(FetchTemplateImageListByPersonThreaded);
            person.TemplateImageThread = new Thread(pts);
            person.TemplateImageThread.Start(paramsList);
        }

        /// <summary>
        /// Unpacks factory, person and callback in the order FetchTemplateImageListByPersonThreaded
        /// added them. Results are appended to person.TemplateImageList. An error is logged and
        /// reported to the callback as null, the same signal that marks completion.
        /// </summary>
        private static void FetchTemplateImageListByPersonThreaded(Object objList)
        {
            var paramsList = objList as List<object>;
            IDbConnectionFactory factory = paramsList[0] as IDbConnectionFactory;
            Person person = paramsList[1] as Person;
            TemplateImageCallback callback = paramsList[2] as TemplateImageCallback;

            DbConnection conn = factory.CreateConnection();
            try
            {
                List<TemplateImage> templateImageList = TemplateImage.FetchTemplateImageListByPersonGuid(conn, null, person.RecordID, callback);
                person.TemplateImageList.AddRange(templateImageList);
                return;
            }
            catch (Exception x)
            {
                ApplicationLogs.AddLog("TemplateImage.FetchTemplateImageListByPersonThreaded", x.Message + ": " + x.StackTrace, LogLevel.Debug);
                if (callback != null)
                {
                    bool requestCancel = false;
                    callback(null, ref requestCancel);
                }
            }
            finally
            {
                // Runs on both success and error, so the connection is always handed back.
                paramsList.Clear();
                factory.DisposeConnection(conn);
            }

        }

        //  Callbacks
        static void DoImageDumpCallback(ImageDumpCallback callback, string str)
        {
            if (callback != null)
                callback(str);
        }

        /// <summary>
        /// Writes the Image blob of every matching row to a file in path, reporting progress text
        /// through the callback. The where text is appended after the join, so it can hold WHERE
        /// and ORDER BY clauses, with their values bound from queryParams.
        /// </summary>
        public static void DumpImages(DbConnection connection, DbTransaction trans,
            string path, string where, Dictionary<string, object> queryParams, ImageDumpCallback callback)
        {
            DoImageDumpCallback(callback, "Executing Query");
            string queryString = @"SELECT Persons.PersonId, TemplateImages.Image FROM TemplateImages WITH(NOLOCK)
INNER JOIN Persons
ON Persons.PersonGuid = TemplateImages.PersonGuid
" + where;

            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = queryString;
                cmd.Transaction = trans;
                ConnectionUtils.AddParameters(cmd, queryParams);
                // i numbers the rows across the whole result, so file names stay distinct when a
                // person has several images. For example, the third row, for person id P7, becomes
                // P7-3.jpg under the full form of path.
                int i = 0;
                using (DbDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
                {
                    while (reader.Read())
                    {
                        i++;
                        // PersonId is read before Image, as SequentialAccess requires.
                        string personId = System.IO.Path.GetFullPath(path) + @"\" + ReaderUtils.ReadString(reader, "PersonId") + "-" + i + ".jpg";
                        try
                        {
                            DoImageDumpCallback(callback, "Saving " + personId);
                            using (var stream = ReaderUtils.ReadBlobStreamTemp(reader, "Image"))
                            {
                                stream.WriteTo(personId);
                            }
                            DoImageDumpCallback(callback, "Saved " + personId);
                        }
                        catch (Exception x)
                        {
                            DoImageDumpCallback(callback, personId + ": " + x.Message + ":" + x.StackTrace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attachment name: the title plus .jpg, or the rank plus .jpg when there is no title. For
        /// example, Rank 2 with no title gives 2.jpg.
        /// </summary>
        public string FileName
        {
            get
            {
                if (string.IsNullOrEmpty(ImageTitle))
                    return Rank.ToString() + ".jpg";
                else
                    return ImageTitle + ".jpg";
            }
            set { }
        }

        public string Description { get; set; }

        /// <summary>
        /// Size of the JPEG encoding, computed through GetFileBytes on first use; 0 if no bytes
        /// were produced.
        /// </summary>
        public int AttachmentSize
        {
            get
            {
                if (fileBytes == null)
                    GetFileBytes();
                if (fileBytes == null)
                    return 0;
                return fileBytes.Length;
            }
            set { }
        }

        public DateTime CreationDate { get; set; }

        byte[] fileBytes;
        /// <summary>
        /// The JPEG bytes are built once and then kept for the life of the object.
        /// </summary>
        public byte[] FileBytes
        {
            get
            {
                if (fileBytes != null)
                    return fileBytes;
                GetFileBytes();
                return fileBytes;
            }
            set { }
        }

        public Stream FileStreamTemp { get; set; }

        /// <summary>
        /// Encodes the original picture, not the face crop, as JPEG into fileBytes. The ref chosen
        /// by useRenroniaImageRefs must be set, and the image from GetImage is disposed after
        /// encoding.
        /// </summary>
        private void GetFileBytes()
        {
            if (SourceFoundationSDK7.IsolatedFace.useRenroniaImageRefs)
            {
                using (Image img = Bitmap.GetImage())
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        fileBytes = ms.ToArray();
                    }
                }
            }
            else
            {
                using (Image img = BioBitmap.GetImage())
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        img.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                        fileBytes = ms.ToArray();
                    }
                }
            }
        }


        Image thumbnailImage;
        /// <summary>
        /// A 150 by 150 thumbnail, built on first read and then cached. In ImageRef mode it falls
        /// back to the face picture when there is no original; in BioImageRef mode it always uses
        /// BioBitmap. The cast requires GetImage to return a System.Drawing.Bitmap.
        /// </summary>
        public Image ThumbnailImage
        {
            get
            {
                if (thumbnailImage == null)
                {
                    if (SourceFoundationSDK7.IsolatedFace.useRenroniaImageRefs)
                    {
                        if (Bitmap != null)
                        {
                            using (var img = Bitmap.GetImage())
                            {
                                thumbnailImage = ImageManipulation.ResizeBitmap((System.Drawing.Bitmap)img, new Size(150, 150));
                            }
                        }
                        else
                        {
                            using (var img = FaceBitmap.GetImage())
                            {
                                thumbnailImage = ImageManipulation.ResizeBitmap((System.Drawing.Bitmap)img, new Size(150, 150));
                            }
                        }
                    }
                    else
                    {
                        using (var img = BioBitmap.GetImage())
                        {
                            thumbnailImage = ImageManipulation.ResizeBitmap((System.Drawing.Bitmap)img, new Size(150, 150));
                        }
                    }

                }
                return thumbnailImage;
            }
            // Setting a different image disposes the cached one, so this object owns whatever
            // thumbnail it holds. Assigning the same instance again keeps it alive.
            set
            {
                if (thumbnailImage != null && thumbnailImage != value)
                    thumbnailImage.Dispose();
                thumbnailImage = value;
            }
        }

        public bool IncludeInReport { get; set; }

        public string Photo7Id { get; set; }
        public string Photo7Source { get; set; }

        /// <summary>
        /// Receives progress and error text from DumpImages.
        /// </summary>
        public delegate void ImageDumpCallback(string str);
        /// <summary>
        /// Gets each loaded image, or null at the end or on an error. Setting requestCancel to true
        /// stops the fetch that made the call.
        /// </summary>
        public delegate void TemplateImageCallback(TemplateImage templateImage, ref bool requestCancel);


        /// <summary>
        /// Shared by every FetchRandom call and seeded from the millisecond part of the current
        /// time.
        /// </summary>
        static Random random = new Random(DateTime.Now.Millisecond);

    }
}
