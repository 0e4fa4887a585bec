/*
 * Loads and saves a logo image kept as a binary blob in the ReportImages table, on top of the
 * DbObject record mapping. The encoded bytes live in memoryStream, and a Bitmap is decoded from
 * them only on demand. DisposeMemoryStream releases both together, and every setter or load calls
 * it before replacing either. The static Fetch overloads pick the custom logo, then the standard
 * one, then a caller-supplied image, and GetImage and GetImageBytes scale that result to a
 * requested height.
 */
using System;
using System.Data.Common;
using System.IO;
using Renronia;
using Renronia.Data;
using GalnoBex.Data;
using Ionic.Zlib;

namespace Alravik.VisualCasino
{
    internal class ReportImage : DbObject, IDisposable
    {
        private const string tableName = "ReportImages";
        private const string recordIDFieldName = "ReportImageGUID";
        private MemoryStream memoryStream;
        private System.Drawing.Bitmap bitmap;

        // property fields
        private string filename;
        private DateTime creationDate;

        public string Filename
        {
            get => filename;
            set => filename = value;
        }

        public DateTime CreationDate => creationDate;

        public MemoryStream MemoryStream
        {
            get => memoryStream;
            set
            {
                // Dropping the old stream also drops the Bitmap decoded from it, so the next
                // Bitmap read decodes the new bytes.
                DisposeMemoryStream();
                memoryStream = value;
            }
        }

        public System.Drawing.Bitmap Bitmap
        {
            get
            {
                // Decodes once from the stored bytes, rewinding first because the stream may sit
                // at its end after being written. An empty or missing stream leaves Bitmap null.
                if (bitmap == null && memoryStream is { Length: > 0 })
                {
                    memoryStream.Position = 0;
                    bitmap = new System.Drawing.Bitmap(memoryStream);
                    return bitmap;
                }

                return bitmap;
            }
            set
            {
                // The old stream and bitmap are released first, so a null value just clears the
                // image. A non-null bitmap is kept and re-encoded as BMP so SaveChildren has bytes
                // to write; the filename is blanked and the creation date reset to now.
                DisposeMemoryStream();
                if (value is not null)
                {
                    bitmap = value;
                    memoryStream = new MemoryStream();
                    bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
                    filename = string.Empty;
                    creationDate = DateTime.Now;
                }
            }
        }

        public static readonly Guid AlravikReportImageGuid = new Guid("{AE5ADFAD-E39A-455d-B48F-40842515B9D3}");
        public static readonly Guid CustomReportImageGuid = new Guid("{841ACDD5-F35B-4aac-8A4E-F07821E9B2F8}");

        public ReportImage()
        {
            TableName = tableName;
            RecordIDFieldName = recordIDFieldName;
        }

        ~ReportImage()
        {
            // The finalizer path releases nothing; the stream and bitmap are released only through
            // Dispose.
            Dispose(false);
        }

        private void DisposeMemoryStream()
        {
            if (bitmap != null)
            {
                bitmap.Dispose();
                bitmap = null;
            }

            if (memoryStream != null)
            {
                memoryStream.Close();
                memoryStream.Dispose();
                memoryStream = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeMemoryStream();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public override void Clear()
        {
            // Resets only the filename and date; any loaded image stream stays in place.
            base.Clear();
            filename = string.Empty;
            creationDate = DateTime.Now;
        }

        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            filename = SQLUtils.ReadString(reader, "Filename");
            creationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
            // The previous stream, and any bitmap decoded from it, is released before the Image
            // column's blob replaces it.
            DisposeMemoryStream();
            memoryStream = SQLUtils.ReadBlob(reader, "Image");
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            // Only Filename goes through the base field list; the Image blob is written separately
            // by SaveChildren.
            values.AddFieldValue("Filename", filename);
        }

        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            // The image is written only for a changed or not-yet-stored record. It goes inside the
            // caller's transaction as a parameterized update keyed on RecordID, and a null stream
            // stores NULL.
            if (IsModified || InDatabase == false)
            {
                var command = con.CreateCommand();

                try
                {
                    if (memoryStream != null)
                    {
                        command.Transaction = tx;
                        command.CommandText = "UPDATE ReportImages SET Image = @Image WHERE ReportImageGUID = " +
                                              Toolkit.GuidToQuotedStr(RecordID);
                        var parameter = command.CreateParameter();
                        parameter.ParameterName = "@Image";
                        parameter.DbType = System.Data.DbType.Binary;
                        parameter.Direction = System.Data.ParameterDirection.Input;
                        // GetBuffer hands over the stream's whole internal buffer, which can be
                        // longer than its Length, so Size carries the real byte count.
                        parameter.Size = (int)memoryStream.Length;
                        parameter.Value = memoryStream.GetBuffer();
                        command.Parameters.Add(parameter);
                    }
                    else
                    {
                        command.Transaction = tx;
                        command.CommandText = "UPDATE ReportImages SET Image = NULL WHERE ReportImageGUID = " +
                                              Toolkit.GuidToQuotedStr(RecordID);
                    }

                    command.ExecuteNonQuery();
                }
                finally
                {
                    command.Dispose();
                }
            }
        }

        public bool Fetch(DbConnection dbConnection, Guid reportImageGuid)
        {
            // TOP 1 with ascending CreationDate picks the oldest row if several share the GUID.
            var sql = "SELECT TOP 1 "
                      + "ReportImages.ReportImageGUID, "
                      + "ReportImages.Filename, "
                      + "ReportImages.CreationDate, "
                      + "ReportImages.Image "
                      + "FROM ReportImages "
                      + "WHERE ReportImages.ReportImageGUID = " + Toolkit.GuidToQuotedStr(reportImageGuid) + " "
                      + "ORDER BY ReportImages.CreationDate ASC ";

            return base.Fetch(dbConnection, sql);
        }

        public static ReportImage Fetch(DbConnection connection)
        {
            // Without a fallback image, this returns null when neither logo row exists.
            return Fetch(connection, (System.Drawing.Image)null);
        }

        /// <summary>
        /// Lookup order is the custom logo, then the Alravik logo, then defaultImage encoded as
        /// BMP. Null is returned only when all three are missing. The caller must dispose the
        /// result.
        /// </summary>
        public static ReportImage Fetch(DbConnection connection, System.Drawing.Image defaultImage)
        {
            var reportImage = new ReportImage();
            // The same object is reused, so a failed lookup for the custom logo is followed by a
            // lookup for the standard one.
            if (reportImage.Fetch(connection, CustomReportImageGuid))
            {
                return reportImage;
            }

            if (reportImage.Fetch(connection, AlravikReportImageGuid))
            {
                return reportImage;
            }

            if (defaultImage != null)
            {
                // The fallback image is encoded as BMP into a fresh stream.
                reportImage.DisposeMemoryStream();
                reportImage.memoryStream = new MemoryStream();
                defaultImage.Save(reportImage.memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
                return reportImage;
            }

            // Disposed here so the unused object releases its stream now rather than at
            // finalization.
            reportImage.Dispose();
            return null;
        }

        public static byte[] GetImageBytes(DbConnection connection)
        {
            // Returns the stored bytes unchanged, in whatever format they were saved. ToArray
            // copies exactly Length bytes, and an absent image gives an empty array, never null.
            using (var reportImage = Fetch(connection))
            {
                if (reportImage is null || reportImage.MemoryStream == null)
                {
                    return new byte[0];
                }

                reportImage.MemoryStream.Position = 0;
                return reportImage.MemoryStream.ToArray();
            }
        }

        public static System.Drawing.Image GetImage(DbConnection connection, int maxHeight)
        {
            return GetImage(connection, maxHeight, null);
        }

        public static System.Drawing.Image GetImage(DbConnection connection, int maxHeight, System.Drawing.Image defaultImage)
        {
            using (var reportImage = Fetch(connection, defaultImage))
            {
                if (reportImage is null)
                {
                    return null;
                }

                if (reportImage.MemoryStream == null)
                {
                    return null;
                }

                reportImage.MemoryStream.Position = 0;
                var image = System.Drawing.Image.FromStream(reportImage.MemoryStream);
                var w = 4 * maxHeight;
                var h = maxHeight;
                var maxRatio = (float)w / h;
                // The height is fixed at maxHeight and the width follows the source aspect ratio:
                // a 300x100 logo with maxHeight 50 becomes 150x50. A 1000x100 logo gives 500x50,
                // which also raises w from 200 to 500.
                var ratio = (float)image.Width / image.Height;
                var newHeight = h;
                var newWidth = (int)Math.Round(ratio * newHeight);
                if (newWidth > w)
                {
                    w = newWidth;
                }

                // maxHeight and the rounded width must each be at least 1, since a Bitmap cannot
                // be created with a zero size; a very tall, narrow source can round the width to
                // 0.
                using (System.Drawing.Image bmp = new System.Drawing.Bitmap(newWidth, newHeight))
                {
                    // The returned image is a new Bitmap holding its own pixels, so it stays valid
                    // after the source stream is disposed with reportImage. The caller must
                    // dispose it.
                    System.Drawing.Image scaledImage = new System.Drawing.Bitmap(image, newWidth, newHeight);
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        g.DrawImage(scaledImage, w - newWidth, (h - newHeight) / 2);
                    }

                    return scaledImage;
                }
            }
        }

        public static byte[] GetImageBytes(DbConnection connection, int maxHeight,
            System.Drawing.Imaging.ImageFormat imageFormat)
        {
            return GetImageBytes(connection, maxHeight, imageFormat, null);
        }

        public static byte[] GetImageBytes(DbConnection connection, int maxHeight,
            System.Drawing.Imaging.ImageFormat imageFormat, System.Drawing.Image defaultImage)
        {
            using (var reportImage = Fetch(connection, defaultImage))
            {
                if (reportImage is null)
                {
                    return new byte[0];
                }

                if (reportImage.MemoryStream == null)
                {
                    return new byte[0];
                }

                reportImage.MemoryStream.Position = 0;
                var srcImage = System.Drawing.Image.FromStream(reportImage.MemoryStream);

                var w = 4 * maxHeight;
                var h = maxHeight;
                var maxRatio = (float)w / h;
                var ratio = (float)srcImage.Width / srcImage.Height;
                var newHeight = h;
                // Scaled the same way as in GetImage: for example, a 400x200 source with maxHeight
                // 60 gives 120x60.
                var newWidth = (int)Math.Round(ratio * newHeight);

                if (newWidth > w)
                {
                    w = newWidth;
                }

                using (System.Drawing.Image bmp = new System.Drawing.Bitmap(newWidth, newHeight))
                {
                    using (System.Drawing.Image scaledImage = new System.Drawing.Bitmap(srcImage, newWidth, newHeight))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.DrawImage(scaledImage, w - newWidth, (h - newHeight) / 2);
                        }

                        var memoryStream = new MemoryStream();
                        // The scaled copy is encoded in the requested format and returned as a
                        // byte array; an absent image yields an empty array.
                        scaledImage.Save(memoryStream, imageFormat);
                        return memoryStream.ToArray();
                    }
                }
            }
        }
    }
}
