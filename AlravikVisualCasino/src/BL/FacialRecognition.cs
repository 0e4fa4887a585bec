/*
 * Wraps a face-recognition gallery and the SQL that feeds it. FacialRecognition holds the gallery
 * reference and matching settings, and answers demographic searches against the SearchPersons and
 * IDRecords tables through a DbConnection. It also turns TemplateImage objects into templates on a
 * native ID record: it locates a face, draws a TemplateID from the database, swaps the stored face
 * bitmap for the isolated one, then adds the thumbnail to the record.
 * FacialRecognitionPersonManager does no recognition itself; UpdateData, CommitChanges and
 * IsSDKLicensed each raise an event and return the handler's FacialRecognitionError, or
 * InterfaceUnavailable when nobody has subscribed. The two EventArgs classes carry the connection,
 * transaction, images and record data to those handlers.
 */
using System;
using System.Data.Common;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

using Alravik.VisualCasino.ManagedFR;
using Alravik.VisualCasino.SourceFoundationSDK8_4;
using Gallery = Alravik.VisualCasino.ManagedFR.Gallery;
using Renronia.Data;


namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Owns one gallery reference and the thresholds used with it; disposing it drops the gallery
	/// and tears down the native globals through UninitializeRecognitionDatabase.
	/// </summary>
	public class FacialRecognition : IDisposable
	{
        private Gallery _gallery = null;
        public Gallery gallery
        {
            set { _gallery = value; }
            get { return _gallery; }
        }

        public DateTime lastInitDatabaseDateTime = DateTime.MinValue;
        public string lastExceptionMessage = "";

        public int failedCount = 0;
        public int lastFailedPersonId=0;


        const int defaultBufferLength = 15360; // not really used anywhere
        const int maxBufferLength = 51200; // not really used anywhere
        const int maxRecordCount = 500;
        /// <summary>
        /// Reads the count from the gallery, or returns 0 while no gallery is assigned, so it can
        /// be queried before initialization.
        /// </summary>
        public int IdRecordCount
		{
			get 
			{
				if (gallery != null)
				{
					return gallery.IdRecordCount;
                }
				else
                {
					return 0;
                }
            }
		}

        public bool forceInitFromDatabase = true;
        public bool ForceInitFromDatabase
        {
            set { forceInitFromDatabase = value; }
            get { return forceInitFromDatabase; }
        }

		// This Max Match Count value is serverside. The system stops looking for matches after the MaxMatch Count has been reached. Setting this value higher, or 
		// to 0 will cause more memory to be used during server verification, and degrade performance. When the system does not find matches, sometimes it
		// simply is because it has exceeded the MaxMatchCount. It should only be set low if the system will not be used with very large numbers of 
		// people and if memory usage is a concern.
		private int maxMatchCount = 100;
        /// <summary>
        /// ResetMaxMatchCount restores this value, not the field's starting value of 100, so a
        /// reset on a fresh instance raises the limit from 100 to 400.
        /// </summary>
        const int defaultMaxMatchCount = 400;
        public int MaxMatchCount
		{
			set
			{
                maxMatchCount = value;
			}
			get
			{
				return maxMatchCount;
			}
		}

		/// <summary>
		/// Reads and writes the public identificationThreshold field declared further down, so the
		/// property and the field are two names for the same value.
		/// </summary>
		public float IdentificationThreshold
		{
			set
			{
				identificationThreshold = value;
			}
			get
			{
				return identificationThreshold;
			}
		}
		public void ResetMaxMatchCount()
		{
			MaxMatchCount = defaultMaxMatchCount;
		}
        /// <summary>
        /// Serves both as the field's starting value and as the target of
        /// ResetIdentificationThreshold.
        /// </summary>
        const float defaultIdentificationThreshold = 2.0f;
        public float identificationThreshold = defaultIdentificationThreshold;
        public void ResetIdentificationThreshold()
        {
            IdentificationThreshold = defaultIdentificationThreshold;
        }

        public FacialRecognition()
		{ }
		/// <summary>
		/// The finalizer does no cleanup; native globals are released through Dispose or a direct
		/// UninitializeRecognitionDatabase call, not by finalization.
		/// </summary>
		~FacialRecognition()
		{

		}

		/// <summary>
		/// Only the disposing path tears down recognition; a false argument leaves everything
		/// untouched.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing) 
			{
				UninitializeRecognitionDatabase();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			// Finalization is suppressed because cleanup has already run.
			GC.SuppressFinalize(this);
		}

        /// <summary>
        /// UninitGlobals runs whether or not a gallery was assigned, after the gallery reference
        /// has been cleared.
        /// </summary>
        public void UninitializeRecognitionDatabase()
        {
            if (gallery != null)
            {
                gallery = null;
            }
            FbsGlobalManaged.UninitGlobals();
        }

		public static void TestMemoryUsage(DbConnection connection, Gallery gallery, bool disposeGallery)
		{
            string sqlPart2 = "";
            string sql = "SELECT Top 500 Data FROM IDRecords INNER JOIN Persons ON Persons.PersonGUID = IDRecords.PersonGUID AND Persons.IsActive <> 0 WHERE DATALENGTH(Data) > 0 " + sqlPart2;
		}

		public void Test()
		{
		}

		/// <summary>
		/// transactionId is set to 0 first so callers get a defined value when nothing is deleted,
		/// which happens when no gallery is assigned or personId is 0.
		/// </summary>
		public void RemoveIdRecord(uint databaseId, uint personId, out UInt64 transactionId)
		{
			transactionId = 0;
			if (gallery != null && personId > 0)
			{
				gallery.DeleteIdRecord(databaseId, personId, out transactionId);
			}
		}

		/// <summary>
		/// Returns null, not an empty list, when the search data has no criteria. Otherwise each
		/// row becomes a score entry with score 0.0 and a running order index, so the list keeps
		/// the ORDER BY sequence: the third row read gets order 2.
		/// </summary>
		public ResultList FetchDemographicLimitedIdList(DbConnection connection, DemographicSearchData demographicSearchData)
		{
			if (demographicSearchData.IsEmpty)
			{
				return null;
			}
			ResultList resultList = new ResultList();
			// The LEFT JOIN keeps persons with no IDRecords row; ISNULL then falls back to
			// SearchPersons.CreatedByCustomerId as DatabaseID and SearchPersons.PersonId as
			// PersonID, so such persons still get a combined id.
			string sql = @"SELECT ISNULL(IDRecords.DatabaseID, SearchPersons.CreatedByCustomerId) AS DatabaseID, 
                             ISNULL(IDRecords.PersonID, SearchPersons.PersonId) as PersonID, 
                             SearchPersons.CreatedByCustomerId FROM SearchPersons LEFT JOIN IDRecords ";
			string criteriaIsActive = "SearchPersons.IsActive <> 0 ";
			if (demographicSearchData.IncludeInactive)
			{
				// 'SearchPersons.IsActive > -1000', is intentional, it will match IsActive in the range -999 to +999, where the plus means active and meaning inactivity
				criteriaIsActive = "SearchPersons.IsActive > -1000 ";
			}
			// Completes the join text left open in the base query. The activity filter always
			// comes first in the WHERE clause, so any further criteria can be appended with AND.
			sql = sql + "ON IDRecords.PersonGUID = SearchPersons.PersonGUID WHERE " + criteriaIsActive;

			// An empty criteria string adds no AND clause, leaving only the activity filter.
			string criteriaSQL = demographicSearchData.BuildCriteriaWhereClause();
			if (!criteriaSQL.Equals(String.Empty))
			{
				sql += "AND " + criteriaSQL + " ";
			}

			sql += demographicSearchData.BuildOrderClause("SearchPersons", false);

			int scoreOrder = 0;
			using (DbCommand command = connection.CreateCommand())
			{
				command.CommandText = sql;
				using (DbDataReader dataReader = command.ExecuteReader())
				{
					UInt64 idRecordCombinedId = 0;
					uint personId = 0;
					UInt64 createdByCustomerID = 0;
					while (dataReader.Read())
					{
						personId = (uint)SQLUtils.ReadInt(dataReader, "PersonID");
						// CombineUInt32 packs the database id and person id into one 64-bit key.
						// Both come from ints cast to uint, so a negative column value turns into
						// a large unsigned number.
						idRecordCombinedId = FbsIdRecordManaged.CombineUInt32((uint)SQLUtils.ReadInt(dataReader, "DatabaseID"), personId);
                        createdByCustomerID = (uint)SQLUtils.ReadInt(dataReader, "CreatedByCustomerID");
						resultList.AddScore(idRecordCombinedId, createdByCustomerID, 0.0f, scoreOrder);
						++scoreOrder;
					}
				}
			}
			return resultList;
		}

		/// <summary>
		/// Unlike FetchDemographicLimitedIdList, empty search data is not rejected: the query then
		/// has no WHERE clause at all, so every SearchPersons row is counted, active or not.
		/// Returns 0 when the query yields no row.
		/// </summary>
		public int FetchDemographicCount(DbConnection connection, DemographicSearchData demographicSearchData)
		{
			string criteriaSQL = string.Empty;
			if (!demographicSearchData.IsEmpty)
			{
				criteriaSQL = demographicSearchData.BuildCriteriaWhereClause();
			}

			string sql = "SELECT COUNT(*) AS RecordCount FROM SearchPersons ";
			if (!criteriaSQL.Equals(String.Empty))
			{
				sql += "WHERE " + criteriaSQL + " ";
			}

			using (DbCommand command = connection.CreateCommand())
			{
				command.CommandText = sql;
				using (DbDataReader dataReader = command.ExecuteReader())
				{
					if (dataReader.Read())
					{
						return SQLUtils.ReadInt(dataReader, "RecordCount");
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Returns an empty list, never null. With empty search data every SearchPersons row is
		/// listed in the order-clause sequence. DatabaseId is filled from CreatedByCustomerID, the
		/// same fallback FetchDemographicLimitedIdList uses for persons without an IDRecords row.
		/// </summary>
		public List<FaceSearchPersonKey> FetchDemographicFaceSearchPersonKeyList(DbConnection connection, 
			DemographicSearchData demographicSearchData)
		{
			List<FaceSearchPersonKey> faceSearchPersonKeyList = new List<FaceSearchPersonKey>();
			string criteriaSQL = string.Empty;
			if (!demographicSearchData.IsEmpty)
			{
				criteriaSQL = demographicSearchData.BuildCriteriaWhereClause();
			}

			string sql = "SELECT SearchPersons.PersonGUID, SearchPersons.CreatedByCustomerID, SearchPersons.PersonID FROM SearchPersons ";
			if (!criteriaSQL.Equals(String.Empty))
			{
				sql += "WHERE " + criteriaSQL + " ";
			}
			// The order clause is appended even when no WHERE clause was added.
			sql += demographicSearchData.BuildOrderClause("SearchPersons", false);

			using (DbCommand command = connection.CreateCommand())
			{
				command.CommandText = sql;

				using (DbDataReader dataReader = command.ExecuteReader())
				{
					while (dataReader.Read())
					{
						FaceSearchPersonKey faceSearchPersonKey = new FaceSearchPersonKey();
						faceSearchPersonKey.PersonGuid = SQLUtils.ReadGuid(dataReader, "PersonGUID");
						faceSearchPersonKey.DatabaseId = SQLUtils.ReadInt(dataReader, "CreatedByCustomerID");
						faceSearchPersonKey.PersonId = SQLUtils.ReadInt(dataReader, "PersonID");
						faceSearchPersonKeyList.Add(faceSearchPersonKey);
					}
				}
			}
			return faceSearchPersonKeyList;
		}


        /// <summary>
        /// Adds one image straight to the ID record with the accurate template creator, without
        /// locating a face first; sampleId is passed through as given.
        /// </summary>
        public static bool CreateTemplate(Image image, IntPtr IdRecordHandle, ulong personId, ulong transactionId, ulong sampleId, bool isProbe)
        {
            return FbsIdRecordManaged.AddImage(
                FbsGlobalManaged.TemplateCreatorAccurate,
                IdRecordHandle,
                image,
                personId,
                transactionId,
                sampleId,
                isProbe);
        }

        /// <summary>
        /// Tries the image sources in a fixed priority: the stored face bitmap's thumbnail, then
        /// the normalized bitmap, then the raw bitmap. Only the first non-null source is used, and
        /// with none set result stays false.
        /// </summary>
        public static bool CreateTemplate(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction,TemplateImage templateImage, IntPtr IdRecordHandle, ulong personId, ulong transactionId, bool isProbe)
        {
            bool result = false;
            IsolatedFace isolatedFace = null;

            if (templateImage.FaceBitmap!= null)
            {
                result =
                    ImageAcquisitionData.LocateFace((Bitmap) templateImage.FaceBitmap.ThumbnailImage, out isolatedFace);
            }
            else if (templateImage.NormalizedBitmap != null)
            {
                // The image from GetImage is disposed as soon as LocateFace returns; only
                // isolatedFace is used after this.
                using (Image image = templateImage.NormalizedBitmap.GetImage())
                {
                    result = ImageAcquisitionData.LocateFace((Bitmap) image, out isolatedFace);
                }
            }
            else if (templateImage.Bitmap != null)
            {
                using (Image image = templateImage.Bitmap.GetImage())
                {
                    result = ImageAcquisitionData.LocateFace((Bitmap) image, out isolatedFace);
                }
            }

            // On failure the template fields are zeroed so the image is recorded as having no
            // template; no TemplateID is drawn and nothing is added to the ID record.
            if (!result)
            {
                templateImage.TemplateId = 0;
                templateImage.LeftEyeCenter = new PointF(0.0f, 0.0f);
                templateImage.RightEyeCenter = new PointF(0.0f, 0.0f);
                templateImage.MouthCenter = new PointF(0.0f, 0.0f);
                templateImage.Quality = 0.0;

            }
            else
            {
                
                // The new TemplateID is drawn inside the caller's transaction and is also passed
                // to AddImage as the sample id, tying the native template to this row.
                templateImage.TemplateId = SQLUtils.GetNextAutoInc(connection, transaction, "TemplateID");
                // The reference to the old face bitmap is released before the isolated face
                // replaces it, keeping the image store's reference counts balanced.
                VC6ImageStore.RemoveRef(templateImage.FaceBitmap);
                templateImage.FaceBitmap = VC6ImageStore.AddRef(isolatedFace.Image);

                // AddImage's return value is ignored; the method reports only whether a face was
                // located.
                FbsIdRecordManaged.AddImage(
                    FbsGlobalManaged.TemplateCreatorAccurate,
                    IdRecordHandle,
                    isolatedFace.Image.ThumbnailImage,
                    personId,
                    transactionId,
                    (ulong)templateImage.TemplateId,
                    isProbe);

                // isolatedFace is disposed only after AddRef and AddImage have used its image.
                isolatedFace.Dispose();
            }
            
            
            return result;
        }

        /// <summary>
        /// Each TemplateImage is located and given its own TemplateID as in the single-image
        /// overload, but all located thumbnails go to one AddImage call. The first successful
        /// TemplateID becomes the sample id for the whole batch: with three images where only the
        /// second and third have faces and get IDs 41 and 42, the sample id is 41. The return value
        /// reflects only the last image in the list. An empty list returns false but still calls
        /// AddImage with no images and sample id 0.
        /// </summary>
        public static bool CreateTemplate(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, List<TemplateImage> templateImages, IntPtr IdRecordHandle, ulong personId, ulong transactionId, bool isProbe)
        {
            bool result = false;
            IsolatedFace isolatedFace = null;
            List<Image> isolatedFaceImages = new List<Image>();
            ulong templateSampleId = 0;
            List<IsolatedFace> isolatedFaces = new List<IsolatedFace>();
            foreach (TemplateImage templateImage in templateImages)
            {
                // Reset for each image so one image's success does not carry over to the next.
                result = false;
                isolatedFace = null;
                
                if (templateImage.FaceBitmap != null)
                {
                    result =
                        ImageAcquisitionData.LocateFace((Bitmap) templateImage.FaceBitmap.ThumbnailImage,
                                                        out isolatedFace);
                }
                else
                {
                    if (templateImage.NormalizedBitmap != null)
                    {
                        using (Image image = templateImage.NormalizedBitmap.GetImage())
                        {
                            result = ImageAcquisitionData.LocateFace((Bitmap) image, out isolatedFace);
                        }
                    }
                    else if (templateImage.Bitmap != null)
                    {
                        using (Image image = templateImage.Bitmap.GetImage())
                        {
                            result = ImageAcquisitionData.LocateFace((Bitmap) image, out isolatedFace);
                        }
                    }

                }

                
                if (!result)
                {
                    templateImage.TemplateId = 0;
                    templateImage.LeftEyeCenter = new PointF(0.0f, 0.0f);
                    templateImage.RightEyeCenter = new PointF(0.0f, 0.0f);
                    templateImage.MouthCenter = new PointF(0.0f, 0.0f);
                    templateImage.Quality = 0.0;
                }
                else
                {
                    
                    templateImage.TemplateId = SQLUtils.GetNextAutoInc(connection, transaction, "TemplateID");
                    // Only the first located face sets the sample id; later TemplateIDs are stored
                    // on their images but not passed to AddImage.
                    if (templateSampleId == 0)
                    {
                        templateSampleId = (ulong) templateImage.TemplateId;
                    }
                    VC6ImageStore.RemoveRef(templateImage.FaceBitmap);
                    templateImage.FaceBitmap = VC6ImageStore.AddRef(isolatedFace.Image);
                    // Thumbnails are collected rather than added one at a time, and the
                    // IsolatedFace objects are kept alive until the batch AddImage call has
                    // finished.
                    isolatedFaceImages.Add(isolatedFace.Image.ThumbnailImage);
                    isolatedFaces.Add(isolatedFace);
                    
                }
            }
            
            // The finally block disposes every collected face even if AddImage throws.
            try
            {
                FbsIdRecordManaged.AddImage(
                    FbsGlobalManaged.TemplateCreatorAccurate,
                    IdRecordHandle,
                    isolatedFaceImages,
                    personId,
                    transactionId,
                    templateSampleId,
                    isProbe);
            }
            finally
            {
                foreach (IsolatedFace isolatedFace1 in isolatedFaces)
                {
                    isolatedFace1.Dispose();
                }
            }


            return result;
        }


        /// <summary>
        /// Copies the face's properties into templateImage only when the face is valid; otherwise
        /// templateImage is left unchanged and false is returned.
        /// </summary>
        public static bool CreateTemplateImage(IsolatedFace isolatedFace, TemplateImage templateImage)
        {
            if (isolatedFace.IsValid)
            {
                templateImage.SetPropertiesWithIsolatedFace(isolatedFace);
                return true;
            }
            return false;
        }
	}

    /// <summary>
    /// Carries one person's template images and ID record, plus the open connection and
    /// transaction, to an IdRecordUpdate handler. FacialRecognitionError is not set by the
    /// constructor.
    /// </summary>
    public class IdRecordUpdateEventArgs
    {
        public IdRecordUpdateEventArgs(DbConnection dbConnection, DbTransaction dbTransaction, List<TemplateImage> templateImageList, IdRecordData idRecordData)
        {
            this.dbConnection = dbConnection;
            this.dbTransaction = dbTransaction;
            this.templateImageList = templateImageList;
            this.idRecordData = idRecordData;
        }
        public DbConnection DbConnection
        {
            set { dbConnection = value; }
            get { return dbConnection; }
        }
        public DbTransaction DbTransaction
        {
            set { dbTransaction = value; }
            get { return dbTransaction; }
        }
        public List<TemplateImage> TemplateImageList
        {
            set { templateImageList = value; }
            get { return templateImageList; }
        }
        public IdRecordData IdRecordData
        {
            set { idRecordData = value; }
            get { return idRecordData; }
        }

        public FacialRecognitionError FacialRecognitionError
        {
            set { facialRecognitionError = value; }
            get { return facialRecognitionError; }
        }
        private DbConnection dbConnection;
        private DbTransaction dbTransaction;
        private List<TemplateImage> templateImageList;
        private IdRecordData idRecordData;
        private FacialRecognitionError facialRecognitionError;
    }
    
    /// <summary>
    /// Identifies a person by database id and person id together with the record data, for
    /// RecognitionUpdate handlers.
    /// </summary>
    public class RecognitionUpdateEventArgs
    {
        public int DatabaseId
        {
            get { return databaseId; }
            set { databaseId = value; }
        }

        public int PersonId
        {
            get { return personId; }
            set { personId = value; }
        }
        public IdRecordData IdRecordData
        {
            set { idRecordData = value; }
            get { return idRecordData; }
        }

        public RecognitionUpdateEventArgs(int databaseId, int personId, IdRecordData idRecordData)
        {
            this.databaseId = databaseId;
            this.personId = personId;
            this.idRecordData = idRecordData;
        }
        private int databaseId;
        private int personId;
        private IdRecordData idRecordData;
    }

    /// <summary>
    /// Hands recognition work to whoever subscribes to its events, and reports InterfaceUnavailable
    /// when an event has no subscriber.
    /// </summary>
    public class FacialRecognitionPersonManager
    {
        public event IdRecordUpdateEventHandler IdRecordUpdate;
        public event RecognitionUpdateEventHandler RecognitionUpdate;
        public event SDKLicensedEventHandler SDKLicensed;

        /// <summary>
        /// With several subscribers the multicast delegate returns only the last handler's error.
        /// </summary>
        virtual protected FacialRecognitionError OnIdRecordUpdate(IdRecordUpdateEventArgs idRecordUpdateEventArgs)
        {
            if (IdRecordUpdate != null)
            {
                return IdRecordUpdate(this, idRecordUpdateEventArgs);
            }
            return FacialRecognitionError.InterfaceUnavailable;
        }

        virtual protected FacialRecognitionError OnRecognitionUpdate(RecognitionUpdateEventArgs recognitionUpdateEventArgs)
        {
            if (RecognitionUpdate != null)
            {
                return RecognitionUpdate(this, recognitionUpdateEventArgs);
            }
            return FacialRecognitionError.InterfaceUnavailable;
        }

        virtual protected FacialRecognitionError OnSDKLicensed()
        {
            if (SDKLicensed != null)
            {
                return SDKLicensed(this);
            }
            return FacialRecognitionError.InterfaceUnavailable;
        }
        

        /// <summary>
        /// Raises IdRecordUpdate with the person's images and ID record, then destroys the native
        /// ID record handle whenever it is non-zero, whether the handler succeeded, failed or
        /// threw.
        /// </summary>
        public FacialRecognitionError UpdateData(DbConnection connection, DbTransaction transaction,Person person)
        {

            IdRecordUpdateEventArgs idRecordUpdateEventArgs = new IdRecordUpdateEventArgs(connection, transaction, person.TemplateImageList, person.IdRecordData);
           

            try
            {
                return OnIdRecordUpdate(idRecordUpdateEventArgs);
            }
            finally
            {
                if (idRecordUpdateEventArgs.IdRecordData.IdRecordHandle != IntPtr.Zero )
                {
                    // The handle is copied to a local because DestroyIdRecord takes it by ref; any
                    // change it makes to that argument reaches only the local, not IdRecordData.
                    IntPtr idRecordHandle = idRecordUpdateEventArgs.IdRecordData.IdRecordHandle;
                    FbsIdRecordManaged.DestroyIdRecord(ref idRecordHandle);
                }
            }
           
        }

       
        public FacialRecognitionError CommitChanges(Person person)
        {
            
            // CreatedByCustomerId is passed as the database id, the same mapping the demographic
            // queries use.
            RecognitionUpdateEventArgs recognitionUpdateEventArgs= new RecognitionUpdateEventArgs(person.CreatedByCustomerId,person.PersonId, person.IdRecordData);
            
            return OnRecognitionUpdate(recognitionUpdateEventArgs);
           
        }

        /// <summary>
        /// The SDKLicensed handler decides licensing; with none attached the answer is
        /// InterfaceUnavailable, not NotLicensed.
        /// </summary>
        public FacialRecognitionError IsSDKLicensed()
        {
            return OnSDKLicensed();
        }

        /// <summary>
        /// Maps each known error to fixed text; any other enum value yields "Unknown:" followed by
        /// its name, or its number if it has no name.
        /// </summary>
        public static string GetErrorText(FacialRecognitionError facialRecognitionError)
        {
            switch(facialRecognitionError)
            {
                case FacialRecognitionError.None:
                    return "None";
                case FacialRecognitionError.CreateTemplate:
                    return "Could not create facial recognition tempalte";
                case FacialRecognitionError.GeneratePersonId:
                    return "Cannot generate a PersonId";
                case FacialRecognitionError.InvalidPersonId:
                    return "PersonId is not valid";
                case FacialRecognitionError.InterfaceUnavailable:
                    return "Facial recognition interface is unavailable";
                case FacialRecognitionError.NotLicensed:
                    return "Facial recognition SDK not licensed.";
                default:
                    return "Unknown:" + facialRecognitionError.ToString();
            }
        }

    }




}
