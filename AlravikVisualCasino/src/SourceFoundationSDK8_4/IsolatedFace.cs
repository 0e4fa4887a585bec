/*
 * Holds one face cut out of a larger picture: crop and source images, eye and mouth points, the
 * crop's offset in the source, a roll angle and a quality value with a text log of how it was
 * reached. InitTemplate is the entry point; when FbsGlobalManaged.InitializedPassed is false it
 * uses the managed FaceQualityScorer and ManagedFaceDetector, otherwise it runs under a static
 * lock through InitInputImage, InitLandmarks (which calls SetLandmarks and ExtractFace) and
 * InitQuality. The static useRenroniaImageRefs picks whether images live as reference-counted
 * VC6ImageStore entries or as BioImageRef objects. Both paths can paint the found face over in the
 * source image, and ExtractFaceList relies on that when it calls InitTemplate repeatedly on one
 * image. Image setters release or dispose the value they replace, Dispose(true) clears them all,
 * and a static counter tracks live instances.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using Alravik.VisualCasino.ManagedFR;
using GalnoBex;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;


namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
	public class IsolatedFace : IDisposable
    {
        /// <summary>
        /// Set only by the public non-ref InitTemplate: 1 by default, or 40000 divided by the pixel
        /// area when the source is under 40000 pixels, e.g. a 100x100 image gives 4.0.
        /// </summary>
        private double resizeRatio = 1;
        /// <summary>
        /// The four Renronia.ImageRef fields are store entries: each setter calls
        /// VC6ImageStore.RemoveRef on the old value before keeping the new one, so assigning null
        /// releases the entry.
        /// </summary>
        protected Renronia.ImageRef image;
        protected Renronia.ImageRef originalImage;
        protected Renronia.ImageRef normalizedImage;
        protected Renronia.ImageRef deinterlacedImage;
        /// <summary>
        /// The four BioImageRef fields are used instead of the store entries when
        /// useRenroniaImageRefs is false; their setters dispose the previous object before storing
        /// the new one.
        /// </summary>
        protected GalnoBex.IO.BioImageRef bioImage;
        protected GalnoBex.IO.BioImageRef bioOriginalImage;
        protected GalnoBex.IO.BioImageRef bionormalizedImage;
        protected GalnoBex.IO.BioImageRef biodeinterlacedImage;
        protected uint personIdLow;
        private object tag;
        /// <summary>
        /// Within this class it is only copied by the copy constructor.
        /// </summary>
        public float Score;
        /// <summary>
        /// Degrees from Math.Atan2 on the managed path, or the value the native landmark list
        /// reports on the other; 0 when the native call fails.
        /// </summary>
        public float rollAngle;
        /// <summary>
        /// Top-left corner of the crop in source-image pixels; adding it to the crop-relative
        /// landmark fields gives source coordinates, as the ...Original properties do.
        /// </summary>
        private PointF offsetFromOriginal = new PointF(0, 0);
        /// <summary>
        /// After a successful InitTemplate these three points are relative to the crop; inside
        /// InitLandmarks they briefly hold source coordinates until the offset is subtracted at its
        /// end.
        /// </summary>
        private PointF leftEyeCenter = new PointF(0, 0);
        private PointF rightEyeCenter = new PointF(0, 0);
        /// <summary>
        /// The normalized eye points are set only by the managed path (equal to the crop-relative
        /// eyes), by their setters and by the copy constructor.
        /// </summary>
        private PointF normalizedLeftEyeCenter = new PointF(0, 0);
        private PointF normalizedRightEyeCenter = new PointF(0, 0);
        private PointF mouthCenter = new PointF(0, 0);
        /// <summary>
        /// Starts at -1 so IsValid is false until a positive quality is assigned.
        /// </summary>
        private double quality = -1;
        /// <summary>
        /// Text log returned by ToString; the native path appends to it on every call, while the
        /// managed path overwrites it.
        /// </summary>
        private string qualityDetails = "";
        /// <summary>
        /// Changed by ExtractFaceList and the UseFastTempalte property; copied by neither
        /// constructor.
        /// </summary>
        private bool useFastTemplate = true;
        /// <summary>
        /// Static, so it switches storage form for every instance and every later call at once.
        /// </summary>
        public static  bool useRenroniaImageRefs = true;
        /// <summary>
        /// When true, both InitTemplate paths fill the found face rectangle in the source image
        /// with blankBrush after cropping it.
        /// </summary>
        private bool blackoutFaces = true;
        public Brush blankBrush = Brushes.Black;
        /// <summary>
        /// Together these count constructed instances minus those disposed with Dispose(true);
        /// every read and write goes through the same lock.
        /// </summary>
        private static object counterLocker = new object();
        private static int assignCounter = 0;
        private static void IncCounter(int increment)
        {
            lock(counterLocker)
            {
                assignCounter += increment;
            }
        }
        
        /// <summary>
        /// Read under the same lock as IncCounter so a caller never sees a half-applied increment.
        /// </summary>
        public static int AssignCounter
        {
            get
            {
                lock(counterLocker)
                {
                    return assignCounter;
                }
            }
        }
        
        public object Tag
        {
            get
            {
                return this.tag;
            }
            set
            {
                this.tag = value;
            }
        }
        public bool BlackoutFaces
        {
            get
            {
                return this.blackoutFaces;
            }
            set
            {
                this.blackoutFaces = value;
            }
        }
        public bool UseFastTempalte
        {
            get
            {
                return this.useFastTemplate;
            }
            set
            {
                this.useFastTemplate = value;
            }
        }
        /// <summary>
        /// Falls back to the full source image when no crop exists, e.g. after the managed path
        /// found no face and left Image unset.
        /// </summary>
        public Renronia.ImageRef ImageForFr
        {
            get
            {
                if (this.Image == null)
                {
                    return OriginalImage;
                }
                return Image;
            }
        }
        public Renronia.ImageRef Image
        {
            get
            {
                return this.image;
            }
            set
            {
                Alravik.VisualCasino.BL.VC6ImageStore.RemoveRef(this.image);
                this.image = value;
            }
        }
        public Renronia.ImageRef OriginalImage
        {
            get
            {
                return this.originalImage;
            }
            set
            {
                Alravik.VisualCasino.BL.VC6ImageStore.RemoveRef(this.originalImage);
                this.originalImage = value;
            }
        }
        
        public Renronia.ImageRef NormalizedImage
        {
            get
            {
                return this.normalizedImage;
            }
            set
            {
                Alravik.VisualCasino.BL.VC6ImageStore.RemoveRef(this.normalizedImage);
                this.normalizedImage = value;
            }
        }
        public Renronia.ImageRef DeinterlacedImage
        {
            get
            {
                return this.deinterlacedImage;
            }
            set
            {
                Alravik.VisualCasino.BL.VC6ImageStore.RemoveRef(this.deinterlacedImage);
                this.deinterlacedImage = value;
            }
        }
        
        public GalnoBex.IO.BioImageRef BioImage
        {
            get
            {
                return this.bioImage;
            }
            set
            {
                if(this.bioImage != null)
                {
                    this.bioImage.Dispose();
                    this.bioImage = null;
                }
                this.bioImage = value;
            }
        }
        public GalnoBex.IO.BioImageRef BioOriginalImage
        {
            get
            {
                return this.bioOriginalImage;
            }
            set
            {
                if(this.bioOriginalImage != null)
                {
                    this.bioOriginalImage.Dispose();
                    this.bioOriginalImage = null;
                }
                this.bioOriginalImage = value;
            }
        }
        
        public GalnoBex.IO.BioImageRef BioNormalizedImage
        {
            get
            {
                return this.bionormalizedImage;
            }
            set
            {
                if(this.bionormalizedImage != null)
                {
                    this.bionormalizedImage.Dispose();
                    this.bionormalizedImage = null;
                }
                this.bionormalizedImage = value;
            }
        }
        public GalnoBex.IO.BioImageRef BioDeinterlacedImage
        {
            get
            {
                return this.biodeinterlacedImage;
            }
            set
            {
                if(this.biodeinterlacedImage != null)
                {
                    this.biodeinterlacedImage.Dispose();
                    this.biodeinterlacedImage = null;
                }
                this.biodeinterlacedImage = value;
            }
        }
		
		public uint PersonIdLow
		{
		    get
		    {
		        return this.personIdLow;
		    }
		    set
		    {
		        this.personIdLow = value;
		    }
		}
		
		/// <summary>
		/// One static lock object for all instances; the native branch of InitTemplate runs
		/// entirely inside it, so native calls from different threads take turns.
		/// </summary>
		public static object IsolatedFaceLocker
		{
            get
            {
                return isolatedFaceLocker;
            }
        }
        
        public float RollAngle
        {
            get
            {
                return rollAngle;
            }
        }


        /// <summary>
        /// Read-only from outside; only the InitTemplate paths and the copy constructor assign it.
        /// </summary>
        public PointF OffsetFromOriginal
        {
            get
            {
                return this.offsetFromOriginal;
            }
        }

        
        public PointF NormalizedLeftEyeCenter
        {
            get
            {
                return this.normalizedLeftEyeCenter;
            }
            set
            {
                this.normalizedLeftEyeCenter = value;
            }
        }
        public PointF NormalizedRightEyeCenter
        {
            get
            {
                return this.normalizedRightEyeCenter;
            }
            set
            {
                this.normalizedRightEyeCenter = value;
            }
        }
        public PointF LeftEyeCenter
        {
            get
            {
                return this.leftEyeCenter;
            }
            set
            {
                this.leftEyeCenter = value;
            }
        }
        public PointF RightEyeCenter
        {
            get
            {
                return this.rightEyeCenter;
            }
            set
            {
                this.rightEyeCenter = value;
            }
        }
        public PointF MouthCenter
        {
            get
            {
                return this.mouthCenter;
            }
            set
            {
                this.mouthCenter = value;
            }
        }
        /// <summary>
        /// Example: a crop-relative eye at (30,40) with offset (100,50) gives (130,90) in the
        /// source image; the two properties below work the same way.
        /// </summary>
        public PointF LeftEyeCenterOriginal
        {
            get
            {
                return new PointF(this.leftEyeCenter.X + this.offsetFromOriginal.X, this.leftEyeCenter.Y + this.offsetFromOriginal.Y);
            }
        }
        public PointF RightEyeCenterOriginal
        {
            get
            {
                return new PointF(this.rightEyeCenter.X + this.offsetFromOriginal.X, this.rightEyeCenter.Y + this.offsetFromOriginal.Y);
            }
        }
        public PointF MouthCenterOriginal
        {
            get
            {
                return new PointF(this.mouthCenter.X + this.offsetFromOriginal.X, this.mouthCenter.Y + this.offsetFromOriginal.Y);
            }
        }
        /// <summary>
        /// Any quality of 0 or below counts as invalid, including the default -1 and the 0 and -1
        /// values InitQuality assigns for failed checks.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return (this.Quality > 0);
            }
        }
        public double Quality
        {
            get
            {
                return this.quality;
            }
            set
            {
                this.quality = value;
            }
        }
        public string QualityDetails
        {
            get
            {
                return this.qualityDetails;
            }
        }

        /// <summary>
        /// Every constructed instance adds one to AssignCounter; only Dispose(true) takes it away.
        /// </summary>
        public IsolatedFace()
		{
			IncCounter(1);
		}
		
		/// <summary>
		/// Deep copy: scalars are copied, each store image is fetched with GetImage and added as a
		/// new store entry so this instance holds its own reference, and BioImageRef objects are
		/// duplicated with Copy. Deinterlaced images, tag, blankBrush, blackoutFaces,
		/// useFastTemplate and resizeRatio are not copied and keep their defaults.
		/// </summary>
		public IsolatedFace(IsolatedFace isolatedFace)
		{
			IncCounter(1);
			this.offsetFromOriginal = isolatedFace.offsetFromOriginal;
            this.normalizedLeftEyeCenter = isolatedFace.normalizedLeftEyeCenter;
            this.normalizedRightEyeCenter = isolatedFace.normalizedRightEyeCenter;
            this.leftEyeCenter = isolatedFace.LeftEyeCenter;
            this.rightEyeCenter = isolatedFace.RightEyeCenter;
            this.mouthCenter = isolatedFace.MouthCenter;
            this.quality = isolatedFace.Quality;
            this.qualityDetails = isolatedFace.QualityDetails;
            this.rollAngle = isolatedFace.rollAngle;
            this.Score = isolatedFace.Score;
            if(isolatedFace.OriginalImage != null)
            {
                // AddRef takes the variable by ref, so the finally disposes whatever img holds
                // after the call, even if AddRef throws.
                var img = isolatedFace.OriginalImage.GetImage();
                try
                {
                    this.originalImage = Alravik.VisualCasino.BL.VC6ImageStore.AddRef(ref img);
                }
                finally
                {
                    img?.Dispose();
                }
            }
            if(isolatedFace.NormalizedImage != null)
            {
                var img = isolatedFace.NormalizedImage.GetImage();
                try
                {
                    this.normalizedImage = Alravik.VisualCasino.BL.VC6ImageStore.AddRef(ref img);
                }
                finally
                {
                    img?.Dispose();
                }
            }
            if(isolatedFace.Image != null)
            {
                var img = isolatedFace.Image.GetImage();
                try
                {
                    this.image = Alravik.VisualCasino.BL.VC6ImageStore.AddRef(ref img);
                }
                finally
                {
                    img?.Dispose();
                }
            }
            // The Bio images are read through their fields, not their properties, and duplicated
            // with Copy so disposing either instance leaves the other's objects alone.
            if(isolatedFace.bioOriginalImage != null)
            {
                this.bioOriginalImage = isolatedFace.bioOriginalImage.Copy();
            }
            if(isolatedFace.bionormalizedImage != null)
            {
                this.bionormalizedImage = isolatedFace.bionormalizedImage.Copy();
            }
            if(isolatedFace.bioImage != null)
            {
                this.bioImage = isolatedFace.bioImage.Copy();
            }
            this.personIdLow = isolatedFace.PersonIdLow;
		}
		
		/// <summary>
		/// The finalizer passes false, and Dispose(bool) does nothing then, so images are released
		/// and the counter decremented only through an explicit Dispose().
		/// </summary>
		~IsolatedFace()
		{
			Dispose(false);
		}
		
		/// <summary>
		/// Same result as the copy constructor, including a new counter increment.
		/// </summary>
		public IsolatedFace Clone()
		{
			return new IsolatedFace(this);
		}
		/// <summary>
		/// Setting each property to null runs its setter, which releases the store entry or
		/// disposes the BioImageRef it held.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(disposing)
			{
				IncCounter(-1);
                Image = null;
                OriginalImage = null;
                NormalizedImage = null;
                DeinterlacedImage = null;
                BioImage = null;
                BioOriginalImage = null;
                BioNormalizedImage = null;
                BioDeinterlacedImage = null;
			}
		}
		public void Dispose()
		{
			Dispose(true);
			// Suppresses the finalizer because Dispose(true) has already done all the cleanup.
			GC.SuppressFinalize(this);
		}
        /// <summary>
        /// Reads every landmark from a native list and keeps the last left-eye, right-eye and
        /// mouth-center positions it sees, in the coordinates the list gives; other types are only
        /// logged. Returns false, changing nothing, when the list reports zero or fewer landmarks.
        /// </summary>
        private bool SetLandmarks(IntPtr landmarkListHandle)
        {
            int numberOfLandmarks = 0;
            FbsLandmarkListManaged.LandmarkListGetNumberOfLandmarks(landmarkListHandle, ref numberOfLandmarks);
            if (numberOfLandmarks <= 0)
                return false;
            for (int lindex = 0; lindex < numberOfLandmarks; lindex++)
            {
                // The initial value is overwritten by the next call, which fills x, y and the type
                // by ref.
                FbsLandmarkType landmarkType = FbsLandmarkType.fbsLandmarkTypeFpCoreC;
                int x = 0;
                int y = 0;
                FbsLandmarkListManaged.LandmarkListGetFaceLandmark(landmarkListHandle, lindex, ref x, ref y, ref landmarkType);
                // Each landmark adds one line to qualityDetails in the form index:type:x, y.
                qualityDetails += lindex.ToString() + ":" + landmarkType.ToString() + ":" + x.ToString() + ", " + y.ToString() + "\r\n";
                if (landmarkType == FbsLandmarkType.fbsLandmarkTypeLeftEyeC)
                {
                    this.leftEyeCenter = new PointF(x, y);
                }
                else if (landmarkType == FbsLandmarkType.fbsLandmarkTypeRightEyeC)
                {
                    this.rightEyeCenter = new PointF(x, y);
                }
                else if (landmarkType == FbsLandmarkType.fbsLandmarkTypeMouthCenterC)
                {
                    this.mouthCenter = new PointF(x, y);
                }
            }
            return true;
        }
        /// <summary>
        /// Zero eye points mean no manual eyes, since both InitTemplate paths treat (0,0) as not
        /// provided.
        /// </summary>
        public bool InitTemplate(Image originalImage, bool setOriginalImage)
        {
            return InitTemplate(originalImage, setOriginalImage, new PointF(0, 0), new PointF(0, 0));
        }
        /// <summary>
        /// x64 Migration: If FoundationBridge is not initialized, use managed FR (RetinaFace) for detection.
        /// </summary>
        public bool InitTemplate(Image originalImage, bool setOriginalImage, PointF manualLeftEyeCenter, PointF manualRightEyeCenter)
        {
            // When asked, the source is first kept as this face's original image, releasing any
            // earlier one.
            if(setOriginalImage)
            {
                if(useRenroniaImageRefs)
                {
                    Alravik.VisualCasino.BL.VC6ImageStore.RemoveRef(this.originalImage);
                    this.originalImage = Alravik.VisualCasino.BL.VC6ImageStore.AddRef(ref originalImage);
                }
                else
                {
                    bioOriginalImage = new GalnoBex.IO.BioImageRef(originalImage);
                }
                resizeRatio = 1;
                // Small sources are enlarged: the ratio is rounded to an integer and applied to
                // each side, e.g. 150x150 gives 40000/22500 ≈ 1.78, rounded to 2, so a 300x300
                // copy.
                if (originalImage.Width * originalImage.Height < 40000)
                {
                    resizeRatio = 40000d / (originalImage.Width * originalImage.Height);
                    if (useRenroniaImageRefs)
                    {
                        // SetImageExt swaps the enlarged bitmap into the store entry that was just
                        // created.
                        this.originalImage.SetImageExt(new Bitmap(originalImage, new Size(originalImage.Width * (int)Math.Round(resizeRatio), originalImage.Height * (int)Math.Round(resizeRatio))));
                    }
                    else
                    {
                        // Goes through the BioOriginalImage setter, which disposes the unenlarged
                        // BioImageRef built a few lines earlier.
                        using (var bmp = new Bitmap(originalImage, new Size(originalImage.Width * (int)Math.Round(resizeRatio), originalImage.Height * (int)Math.Round(resizeRatio))))
                        {
                            BioOriginalImage = new GalnoBex.IO.BioImageRef(bmp);
                        }
                    }
                }
            }

            // The ref overload may paint on or replace the image it gets, so it receives either an
            // image fetched from the stored original or a clone of the argument, never the
            // argument itself.
            Image originalImageToUse;
            if (setOriginalImage)
            {
                if (useRenroniaImageRefs)
                {
                    if (this.originalImage == null)
                    {
                        // Store path only: a null entry here means AddRef returned null.
                        throw new InvalidOperationException("OriginalImage is null. This usually means AddRef failed (check logs for 'ImageREf.AddRef Exception').");
                    }
                    originalImageToUse = this.originalImage.GetImage();
                }
                else
                {
                    if (bioOriginalImage == null)
                        throw new InvalidOperationException("BioOriginalImage is null.");
                    originalImageToUse = bioOriginalImage.GetImage();
                }
            }
            else
            {
                if (useRenroniaImageRefs)
                {
                    originalImageToUse = (Image)originalImage.Clone();
                }
                else
                {
                    originalImageToUse = (Image)originalImage.Clone();
                }
            }

            try
            {
                // The ref overload can reassign originalImageToUse (the managed store branch swaps
                // in a copy), so the finally disposes whatever object it holds on return.
                return InitTemplate(ref originalImageToUse, manualLeftEyeCenter, manualRightEyeCenter);
            }
            finally
            {
                originalImageToUse.Dispose();
            }
        }
        /// <summary>
        /// No manual eyes; passes (0,0) for both.
        /// </summary>
        public bool InitTemplate(ref Image originalImage)
        {
            return InitTemplate(ref originalImage, new PointF(0, 0), new PointF(0, 0));
        }
        /// <summary>
        /// x64 Migration: If FoundationBridge is not initialized, use managed FR (RetinaFace) for detection.
        /// </summary>
        public bool InitTemplate(ref Image originalImage, PointF manualLeftEyeCenter, PointF manualRightEyeCenter)
        {
            // x64 Migration: Check if FoundationBridge is initialized and use managed FR if not
            if (!FbsGlobalManaged.InitializedPassed)
            {
                // Managed path: it returns true whenever nothing throws outside the inner try,
                // even if no face was found; then Image stays as it was and only quality and
                // qualityDetails change. Errors in cropping are logged and still end in true; only
                // failures before or after cropping give false.
                try
                {
                    // FoundationBridge not initialized - use managed FR with RetinaFace
                    if (useRenroniaImageRefs)
                    {
                        Alravik.VisualCasino.BL.VC6ImageStore.RemoveRef(this.originalImage);
                        this.originalImage = Alravik.VisualCasino.BL.VC6ImageStore.AddRef(ref originalImage);
                        // The store keeps the given image; the caller gets a copy to dispose.
                        originalImage = new Bitmap(originalImage);
                    }
                    else
                    {
                        bioOriginalImage = new GalnoBex.IO.BioImageRef(originalImage);
                    }
                    
                    // Use managed FR's FaceQualityScorer for quality assessment
                    var qualityScorer = new FaceQualityScorer();
                    System.Drawing.Rectangle faceRect;
                    System.Drawing.PointF[] landmarks;
                    // Create a bitmap from the image for FaceQualityScorer
                    using (var faceQualityBitmap = new Bitmap(originalImage))
                    {
                        // The scorer also hands back the face rectangle and landmark array used
                        // below; a score of 85 becomes a quality of 0.85, which is above 0 and so
                        // IsValid.
                        int qualityScore = qualityScorer.ScoreFaceImage(faceQualityBitmap, out faceRect, out landmarks);
                        quality = qualityScore / 100f; // Convert to 0-1 range
                    }
                    qualityDetails = "X64 Migration: Using managed FR - FoundationBridge not required. Image loaded successfully.";
                    
                    // Extract face region and preserve original image (so we can rollback if validation fails)
                    // Also calculate landmarks and normalized image using managed FR
                    try
                    {
                        bool faceDetected = false;
                        
                        // FaceQualityScorer already ran RetinaFace detection and gave us the face rectangle
                        if (!faceRect.IsEmpty && landmarks != null && landmarks.Length >= 5)
                        {
                            // Store offset (face rect position in original image)
                            this.offsetFromOriginal = new PointF(faceRect.Left, faceRect.Top);
                            
                            // Extract landmarks from array
                            // RetinaFace returns landmarks with X=0,Y=0 for occluded/missing eyes.
                            // We must NOT assign those to leftEyeCenter/rightEyeCenter; keep manual or previously set values.
                            PointF left = landmarks[0];
                            // Index order as used here: 0 left eye, 1 right eye, 2 nose, 3 and 4
                            // mouth corners; the mouth point is the corners' midpoint, e.g.
                            // (40,80) and (60,84) give (50,82).
                            PointF right = landmarks[1];
                            PointF nose = landmarks[2];
                            PointF mouthLeft = landmarks[3];
                            PointF mouthRight = landmarks[4];
                            PointF mouth = new PointF(
                                (mouthLeft.X + mouthRight.X) / 2f,
                                (mouthLeft.Y + mouthRight.Y) / 2f);
                            
                            // Convert landmarks to face-relative coordinates (relative to face rect)
                            PointF leftRel = new PointF(left.X - faceRect.X, left.Y - faceRect.Y);
                            // Source points become crop-relative by subtracting the rectangle's
                            // corner, e.g. an eye at (140,90) with the rectangle at (100,50)
                            // becomes (40,40).
                            PointF rightRel = new PointF(right.X - faceRect.X, right.Y - faceRect.Y);
                            PointF noseRel = new PointF(nose.X - faceRect.X, nose.Y - faceRect.Y);
                            PointF mouthLeftRel = new PointF(mouthLeft.X - faceRect.X, mouthLeft.Y - faceRect.Y);
                            PointF mouthRightRel = new PointF(mouthRight.X - faceRect.X, mouthRight.Y - faceRect.Y);
                            PointF mouthRel = new PointF(mouth.X - faceRect.X, mouth.Y - faceRect.Y);
                            
                            // Only set eye centers when landmarks are non-empty (0,0 = occluded, e.g. sunglasses)
                            if (!left.IsEmpty)
                            {
                                // Each eye sets both its raw and normalized field to the same
                                // crop-relative point.
                                this.leftEyeCenter = leftRel;
                                this.normalizedLeftEyeCenter = leftRel;
                            }
                            if (!right.IsEmpty)
                            {
                                this.rightEyeCenter = rightRel;
                                this.normalizedRightEyeCenter = rightRel;
                            }
                            if (!mouth.IsEmpty)
                                this.mouthCenter = mouthRel;
                            
                            // Calculate roll angle from the (valid) eye landmarks
                            if (!left.IsEmpty && !right.IsEmpty)
                            {
                                // Left minus right: eyes at (60,50) and (20,40) give dx 40, dy 10
                                // and atan2(10,40) ≈ 14.04 degrees; level eyes give 0.
                                float deltaX = leftRel.X - rightRel.X;
                                float deltaY = leftRel.Y - rightRel.Y;
                                // Coincident eyes would give no direction, so rollAngle keeps its
                                // previous value.
                                if (deltaX != 0 || deltaY != 0)
                                {
                                    this.rollAngle = (float)(Math.Atan2(deltaY, deltaX) * 180.0 / Math.PI);
                                }
                            }
                            
                            // Extract normalized face region.
                            // IMPORTANT: Align using the same geometric normalization + direction correction as the
                            // managed FR pipeline (AlignFace5Landmarks) so templates match live camera framing.
                            var faceRegion = new Bitmap(faceRect.Width, faceRect.Height);
                            // Copies the face rectangle's pixels one to one into a bitmap of the
                            // same size.
                            using (var g = Graphics.FromImage(faceRegion))
                            {
                                g.DrawImage(originalImage, 
                                    new Rectangle(0, 0, faceRect.Width, faceRect.Height),
                                    faceRect, GraphicsUnit.Pixel);
                            }
                                
                            // Try geometric alignment in face-relative coordinates (subtract faceRect origin).
                            // If alignment fails or landmarks are invalid, fall back to the original cropped face.
                            Bitmap alignedImgTemplate = null;
                            try
                            {
                                // Any exception from alignment leaves alignedImgTemplate null, so
                                // the unaligned crop is used instead.
                                alignedImgTemplate = ManagedFaceDetector.AlignFace5Landmarks(
                                    faceRegion,
                                    leftRel, rightRel, noseRel, mouthLeftRel, mouthRightRel,
                                    112, // Align template to standard 112-size, matching aligned live images
                                    true,
                                    ManagedFaceDetector.Instance);
                            }
                            catch (Exception)
                            {
                                // Geometric alignment failed; keep original faceRegion
                                alignedImgTemplate = null;
                            }
                            Bitmap bestImg = alignedImgTemplate ?? faceRegion;

                            if (bestImg != null)
                            {
                                if (useRenroniaImageRefs)
                                {
                                    // The old crop entry is released before the new one is added;
                                    // AddRef may replace temp, and in that case bestImg is no
                                    // longer the stored object and is disposed here.
                                    Alravik.VisualCasino.BL.VC6ImageStore.RemoveRef(image);
                                    var temp = (Image)bestImg;
                                    image = Alravik.VisualCasino.BL.VC6ImageStore.AddRef(ref temp);
                                    if(temp != bestImg)
                                    {
                                        bestImg.Dispose();
                                    }
                                }
                                else
                                {
                                    // bioImage is disposed and nulled first, so the BioImage
                                    // setter below finds nothing to dispose; bestImg is disposed
                                    // once wrapped.
                                    if (bioImage != null)
                                    {
                                        bioImage.Dispose();
                                        bioImage = null;
                                    }
                                    BioImage = new GalnoBex.IO.BioImageRef(bestImg);
                                    bestImg.Dispose();
                                }
                            }
                            // Dispose the unaligned crop when an aligned image replaced it
                            if (alignedImgTemplate != null && alignedImgTemplate != faceRegion)
                            {
                                // When alignment succeeded the unaligned crop is no longer
                                // referenced and is freed; otherwise it is the stored crop and
                                // must stay alive.
                                faceRegion.Dispose();
                            }
                            // Paints on originalImage, which in the store branch is the copy made
                            // above and is what the caller's ref variable now holds; any
                            // exception, such as Graphics.FromImage rejecting an indexed pixel
                            // format, is ignored.
                            if (blackoutFaces)
                            {
                                try
                                {
                                    using (var g = Graphics.FromImage(originalImage))
                                    {
                                        g.FillRectangle(blankBrush, faceRect);
                                    }
                                }
                                catch
                                {}
                            }
                            
                            ApplicationLogs.AddLog("IsolatedFace", 
                                "InitTemplate: RetinaFace detector located a face; using cropped and aligned image.", 
                                LogLevel.Debug);
                            // Without this flag the log below reports that no face was found and
                            // the full source stays the only image.
                            faceDetected = true;
                        }
                        
                        // Fallback: If RetinaFace didn't detect a face, use the full image
                        if (!faceDetected)
                        {
                            ApplicationLogs.AddLog("IsolatedFace", 
                                "InitTemplate: RetinaFace could not detect a face; using original image.", 
                                LogLevel.Debug);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Cropping errors are only logged; the method still returns true with the
                        // quality from the scorer.
                        ApplicationLogs.AddLog("IsolatedFace", 
                            "InitTemplate: RetinaFace-based face cropping error: " + ex.Message, 
                            LogLevel.Debug);
                    }
                    
                    // Set manual eye centers if provided
                    if (manualLeftEyeCenter.X != 0 || manualLeftEyeCenter.Y != 0)
                    {
                        // Manual points are in source coordinates and override detected eyes once
                        // the offset is removed, e.g. (130,90) with offset (100,50) becomes
                        // (30,40); with no face found the offset is whatever it was before.
                        this.leftEyeCenter = new PointF(manualLeftEyeCenter.X - offsetFromOriginal.X, manualLeftEyeCenter.Y - offsetFromOriginal.Y);
                    }
                    if (manualRightEyeCenter.X != 0 || manualRightEyeCenter.Y != 0)
                    {
                        this.rightEyeCenter = new PointF(manualRightEyeCenter.X - offsetFromOriginal.X, manualRightEyeCenter.Y - offsetFromOriginal.Y);
                    }
                    
                    ApplicationLogs.AddLog("IsolatedFace", "InitTemplate: Using x64 fallback (FoundationBridge not initialized). Image loaded for managed FR.", LogLevel.Debug);
                    return true;
                }
                catch (Exception ex)
                {
                    // Reached when storing the original or scoring throws; nothing set before the
                    // failure is rolled back.
                    ApplicationLogs.AddLog("IsolatedFace", "InitTemplate: Error in x64 fallback: " + ex.Message, LogLevel.Debug);
                    return false;
                }
            }
            // Native path, serialized across all instances by the static lock.
            lock (IsolatedFaceLocker)
            {
                IntPtr imgHandle, imgDescHandle;
                // Both handles are destroyed in the finally below whether landmarks and quality
                // succeed or throw.
                InitInputImage(ref originalImage, out imgHandle, out imgDescHandle);
                try
                {
                    IntPtr hTemplateCreator;
                    // CRITICAL: Always use TemplateCreatorAccurate for landmark extraction
                    // TemplateCreatorFast might not provide accurate landmarks
                    if (useFastTemplate)
                    {
                        // Use accurate for now - fast template creator might not provide landmarks
                        hTemplateCreator = FbsGlobalManaged.TemplateCreatorAccurate;
                    }
                    else
                    {
                        hTemplateCreator = FbsGlobalManaged.TemplateCreatorAccurate;
                    }
                    bool ok = true;
                    Bitmap bit  = new Bitmap(originalImage);
                    if (ok)
                    {
                        // Quality runs only after landmarks succeed; a quality error is logged and
                        // does not turn ok false, so a true result can still leave quality at -1
                        // and IsValid false.
                        ok = InitLandmarks(ref originalImage, imgHandle, imgDescHandle, hTemplateCreator, manualLeftEyeCenter, manualRightEyeCenter);
                    }
                    if (ok)
                    {
                        try
                        {
                            InitQuality(imgHandle, imgDescHandle);
                        }
                        catch(Exception ex_Quality)
                        {
                            qualityDetails += "Error initQuality: " + ex_Quality.Message + "\r\n" + ex_Quality.StackTrace + "\r\n";
                        }
                    }
                    return ok;
                }
                finally
                {
                    // Native handles are freed by ref while still inside the lock.
                    FbsImageManaged.DestroyImage(ref imgHandle);
                    FbsImageDescriptorManaged.DestroyImageDescriptor(ref imgDescHandle);
                }
            }
        }

        /// <summary>
        /// Builds a native image from the managed Image and a descriptor marked as a frontal face;
        /// the caller owns both handles and must destroy them, as InitTemplate does.
        /// </summary>
        public void InitInputImage(ref Image originalImage, out IntPtr imageHandle, out IntPtr imageDescriptorHandle)
        {
            imageHandle = FbsImageManaged.CreateImage(originalImage);
            imageDescriptorHandle = FbsImageDescriptorManaged.CreateImageDescriptor();
            //Modality
            if (!FbsImageDescriptorManaged.ImageDescriptorSetModality(imageDescriptorHandle, FbsModality.fbsModalityFaceC))
            {
                // A failed descriptor setting is handed to FbsException.CheckErrors with true.
                FbsException.CheckErrors(imageDescriptorHandle, true);
            }
            //Instance
            if (!FbsImageDescriptorManaged.ImageDescriptorSetInstance(imageDescriptorHandle, FbsInstance.fbsInstanceFaceFrontalC))
            {
                FbsException.CheckErrors(imageDescriptorHandle, true);
            }
        }

        /// <summary>
        /// No manual eyes; the (0,0) default skips the manual list.
        /// </summary>
        public bool InitLandmarks(ref Image originalImage, IntPtr imageHandle, IntPtr imageDescriptorHandle, IntPtr templateHandle)
        {
            return InitLandmarks(ref originalImage, imageHandle, imageDescriptorHandle, templateHandle, new PointF(0, 0), new PointF(0, 0));
        }

        /// <summary>
        /// Order matters: optional manual eyes go on the descriptor, automatic landmarks are found
        /// and applied by SetLandmarks, then the roll is read, the old crop released, a new crop
        /// cut around the eyes, the face optionally painted out, and finally landmarks shifted to
        /// crop coordinates.
        /// </summary>
        public bool InitLandmarks(ref Image originalImage, IntPtr imageHandle, IntPtr imageDescriptorHandle, IntPtr templateHandle, PointF manualLeftEyeCenter, PointF manualRightEyeCenter)
        {
            IntPtr listHandle = IntPtr.Zero;
            // Set manual landmarks if provided (non-zero)
            if (manualLeftEyeCenter.X != 0 || manualLeftEyeCenter.Y != 0)
            {
                listHandle = FbsLandmarkListManaged.CreateLandmarkListHandle();
                if (!FbsLandmarkListManaged.LandmarkListAddFaceLandmark(listHandle, (int)manualLeftEyeCenter.X, (int)manualLeftEyeCenter.Y, FbsLandmarkType.fbsLandmarkTypeLeftEyeC))
                {
                    FbsException.CheckErrors(listHandle, true);
                }
                if (!FbsLandmarkListManaged.LandmarkListAddFaceLandmark(listHandle, (int)manualRightEyeCenter.X, (int)manualRightEyeCenter.Y, FbsLandmarkType.fbsLandmarkTypeRightEyeC))
                {
                    FbsException.CheckErrors(listHandle, true);
                }
                if (!FbsImageDescriptorManaged.ImageDescriptorSetManualLandmarkList(imageDescriptorHandle, ref listHandle))
                {
                    FbsException.CheckErrors(imageDescriptorHandle, true);
                }
            }
            // Find automatic landmarks (if not using fast template, automatic landmarks will be applied even if manual are provided)
            if (!FbsTemplateCreationManaged.TemplateCreatorFindLandmarks(templateHandle, imageHandle, imageDescriptorHandle))
            {
                FbsException.CheckErrors(templateHandle, true);
            }
            // Get automatic landmark list
            IntPtr autoListHandle;
            if (!FbsImageDescriptorManaged.ImageDescriptorGetAutoLandmarkList(imageDescriptorHandle, out autoListHandle))
            {
                FbsException.CheckErrors(imageDescriptorHandle, true);
            }

            // No automatic landmarks ends the call with false before any crop or offset changes.
            bool rtn = SetLandmarks(autoListHandle);
            if (!rtn)
                return rtn;

            // Reset so a failed roll query below leaves 0 rather than a previous face's angle.
            rollAngle = 0;
            try
            {
                if (!FbsLandmarkListManaged.LandmarkListGetRollAngle(autoListHandle, ref rollAngle))
                {
                    FbsException.CheckErrors(autoListHandle, true);
                }
            }
            catch(Exception ex)
            {
                rollAngle = 0;
                qualityDetails += "Error getting roll: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n";
            }
            qualityDetails += "Roll Angle: " + rollAngle.ToString() + "\r\n";

            // The previous crop is released in both storage forms before the new one is built, so
            // a later false return leaves this face with no crop.
            if (image != null)
            {
                Alravik.VisualCasino.BL.VC6ImageStore.RemoveRef(image);
                image = null;
            }
            BioImage = null;

            // Eyes are still in source coordinates here, as SetLandmarks stored them.
            Rectangle faceRect = ExtractFace(rightEyeCenter, leftEyeCenter);
            this.offsetFromOriginal = new Point(faceRect.Left, faceRect.Top);
            // The offset is already set when this returns false; a zero size occurs when both eyes
            // share the same X, since the width comes only from the horizontal gap.
            if (faceRect.Width == 0 || faceRect.Height == 0)
            {
                return false;
            }
            Rectangle srceRect;
            // Tall crops are scaled to 500 pixels high, keeping the aspect ratio with integer
            // division, e.g. 400x600 becomes 333x500.
            if (faceRect.Height > 500)
            {
                var srceWidth = (500 * faceRect.Width) / faceRect.Height;
                srceRect = new Rectangle(0, 0, srceWidth, 500);
            }
            else
            {
                srceRect = new Rectangle(0, 0, faceRect.Width, faceRect.Height);
            }
            // The new bitmap is handed to the store or wrapped as a BioImageRef and not disposed
            // here.
            Image srcImage = new Bitmap(srceRect.Width, srceRect.Height);
            using (var g = Graphics.FromImage(srcImage))
            {
                g.DrawImage(originalImage, srceRect, faceRect.X, faceRect.Y, faceRect.Width, faceRect.Height, GraphicsUnit.Pixel);
            }
            if (useRenroniaImageRefs)
            {
                image = Alravik.VisualCasino.BL.VC6ImageStore.AddRef(ref srcImage);
            }
            else
            {
                BioImage = new GalnoBex.IO.BioImageRef(srcImage);
            }
            // Painting the face out of the caller's image lets the next InitTemplate call on the
            // same image find a different face; painting errors are ignored.
            if (blackoutFaces)
            {
                try
                {
    		        using (var g = Graphics.FromImage(originalImage))
                    {
                        g.FillRectangle(blankBrush, faceRect);
                    }
                }
                catch
                {}
            }
		
		    // Only the offset is removed, with no scaling, so for a crop shrunk to 500 pixels high
		    // these points are in unscaled crop units.
		    rightEyeCenter.X = rightEyeCenter.X - offsetFromOriginal.X;
		    rightEyeCenter.Y = rightEyeCenter.Y - offsetFromOriginal.Y;
		    
		    leftEyeCenter.X = leftEyeCenter.X - offsetFromOriginal.X;
		    leftEyeCenter.Y = leftEyeCenter.Y - offsetFromOriginal.Y;
		    
		    mouthCenter.X = mouthCenter.X - offsetFromOriginal.X;
		    mouthCenter.Y = mouthCenter.Y - offsetFromOriginal.Y;
		
            return true;
        }

        /// <summary>
        /// Convert a point into coordinates relative to the given bounds. If it lies outside, return Empty to signal invalid.
        /// </summary>
        private static PointF AdjustPointToBounds(PointF point, Rectangle bounds)
        {
            // (0,0) input always returns Empty, as does any point outside the bounds, so a valid
            // point exactly at the bounds' corner also comes back Empty.
            if (point.IsEmpty)
                return PointF.Empty;
            // Edges count as inside: with bounds at (100,50) sized 80x80, (180,90) gives (80,40)
            // but (190,90) gives Empty.
            float x = point.X - bounds.Left;
            float y = point.Y - bounds.Top;
            if (x < 0 || y < 0 || x > bounds.Width || y > bounds.Height)
                return PointF.Empty;
            return new PointF(x, y);
        }

        /// <summary>
        /// Reads the native quality result for the descriptor that InitLandmarks filled, logs it,
        /// and stores it in quality; on a failed overall result it replaces that value with its own
        /// score from the individual checks.
        /// </summary>
        private void InitQuality(IntPtr inputImageHandle, IntPtr inputImageDescriptorHandle)
        {
            // Get normalized image creator handle
            IntPtr normalizedImageCreatorHandle = FbsGlobalManaged.StandardImageCreator;
            // Set quality profile
            if (!FbsImageDescriptorManaged.ImageDescriptorSetQualityProfile(inputImageDescriptorHandle, FbsQualityProfile.fbsQualityProfileFullfrontalCandidateBasicChecksC))
            {
                // Get and handle error
                FbsException.CheckErrors(inputImageDescriptorHandle, true);
            }
            // Get quality handle
            IntPtr qualityHandle = IntPtr.Zero;
            if (!FbsImageDescriptorManaged.ImageDescriptorGetQuality(inputImageDescriptorHandle, ref qualityHandle))
            {
                // Get and handle error
                FbsException.CheckErrors(inputImageDescriptorHandle, true);
            }
            float resultQuality = 0;
            bool passed = false;
            // When the overall result passes, quality is the native overall value and the
            // per-check block below is skipped.
            FbsQualityManaged.QualityGetOverallQualityResult(qualityHandle, ref resultQuality, ref passed);
            this.quality = resultQuality;
            qualityDetails += "Overall Pass: " + passed.ToString() + "\r\nOverall quality: " + this.quality.ToString() + "\r\n";
            if (!passed)
            {
              int total = 0, passedChecks = 0, failedChecks = 0;
              if (!FbsQualityManaged.QualityGetNumberOfAppliedQualityChecks(qualityHandle, ref total))
              {
                  FbsException.CheckErrors(qualityHandle, true);
              }
              if (!FbsQualityManaged.QualityGetNumberOfPassedQualityChecks(qualityHandle, ref passedChecks))
              {
                  FbsException.CheckErrors(qualityHandle, true);
              }
              if (!FbsQualityManaged.QualityGetNumberOfFailedQualityChecks(qualityHandle, ref failedChecks))
              {
                  FbsException.CheckErrors(qualityHandle, true);
              }
              qualityDetails += "passed checks: " + passedChecks.ToString() + "\r\n";
              qualityDetails += "failed checks: " + failedChecks.ToString() + "\r\n";
              // Check if resulting overall quality is fail and set it to -1 to avoid depending on the quality result in the matching process
                if (!passed)
                {
                    // Failed overall result: quality becomes -1 when no checks ran or more than
                    // half failed, e.g. 3 of 4 failed gives 0.75 and so -1; 2 of 4 gives exactly
                    // 0.5 and continues to the averaging.
                    quality = 0;
                    if (total == 0)
                    {
                        quality = -1;
                    }
                    else if (((float)failedChecks / (float)total) > 0.5)
                    {
                        // More than half the raw test for quality failed, so we assume the image is no good for regitration
                        quality = -1;
                    }
                }
              
                // Every check is logged; its value is added only while quality is not -1.
                for (int i = 0; i < total; i++)
              {
                  float singleResultQuality = 0;
                  FbsQualityCheckType qualityCheckType = FbsQualityCheckType.fbsQualityCheckTypeAliasingArtifactsC;
                  bool passedQuality = false;
                  if (!FbsQualityManaged.QualityGetAppliedQualityResult(qualityHandle, i, ref qualityCheckType, ref singleResultQuality, ref passedQuality))
                  {
                      FbsException.CheckErrors(qualityHandle, true);
                  }
                  qualityDetails += "passed: " + passedQuality.ToString() + ", quality: " + singleResultQuality.ToString() + ", type: " + qualityCheckType.ToString() + "\r\n";
                    
                  if (!passed && quality != -1)
                  {
                      quality += singleResultQuality;
                  }
              }
              if (!passed && quality != -1)
              {
                  if (total > 0)
                  {
                      // Average times ten, e.g. four checks scoring 0.5, 0.6, 0.7 and 0.2 sum to
                      // 2.0, giving (2.0/4)*10 = 5.0.
                      quality = (quality / total) * 10;
                  }
              }
            }
            // Eyes and mouth are already crop-relative here because InitLandmarks shifted them
            // before InitQuality runs.
            qualityDetails += "left eye: " + leftEyeCenter.X.ToString() + ", " + leftEyeCenter.Y.ToString() + "\r\n";
            qualityDetails += "right eye: " + rightEyeCenter.X.ToString() + ", " + rightEyeCenter.Y.ToString() + "\r\n";
            qualityDetails += "mouth: " + mouthCenter.X.ToString() + ", " + mouthCenter.Y.ToString() + "\r\n";
        }
        /// <summary>
        /// Euclidean distance in crop coordinates, which equals the source distance since both eyes
        /// share one offset, e.g. (30,40) and (70,40) give 40.
        /// </summary>
        public float DistanceBetweenEyes()
        {
            float dx = this.LeftEyeCenter.X - this.RightEyeCenter.X;
            float dy = this.LeftEyeCenter.Y - this.RightEyeCenter.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Rotates the eyes and mouth about a point given in source coordinates, then stores them
        /// crop-relative again with the offset unchanged; the normalized eye points are not
        /// touched.
        /// </summary>
        public void RotatePoints(PointF centerPoint, float angle)
        {
            var leftEyeP = LeftEyeCenterOriginal;
            var rightEyeP = RightEyeCenterOriginal;
            var mouthP = MouthCenterOriginal;
            leftEyeP = GalnoBex.Drawing.ImageManipulation.RotatePoint(leftEyeP, centerPoint, angle);
            rightEyeP = GalnoBex.Drawing.ImageManipulation.RotatePoint(rightEyeP, centerPoint, angle);
            mouthP = GalnoBex.Drawing.ImageManipulation.RotatePoint(mouthP, centerPoint, angle);
            this.leftEyeCenter = new PointF(leftEyeP.X - offsetFromOriginal.X, leftEyeP.Y - offsetFromOriginal.Y);
            this.rightEyeCenter = new PointF(rightEyeP.X - offsetFromOriginal.X, rightEyeP.Y - offsetFromOriginal.Y);
            this.mouthCenter = new PointF(mouthP.X - offsetFromOriginal.X, mouthP.Y - offsetFromOriginal.Y);
        }

        /// <summary>
        /// Returns four corners in the order right-top, left-top, left-bottom, right-bottom: 20
        /// pixels above the eyes and pushed 20 outward, and 20 below the mouth. Example: right eye
        /// (50,40), left eye (90,40), mouth Y 80 gives (30,20), (110,20), (110,100), (30,100).
        /// </summary>
        public static PointF[] ExtractFaceTriangle(PointF rightEyeCenter, PointF leftEyeCenter, PointF mouthCenter)
        {
            PointF[] points = new PointF[4];
            int exp = 20;
            points[0] = new PointF(rightEyeCenter.X, rightEyeCenter.Y - exp);
            points[1] = new PointF(leftEyeCenter.X, leftEyeCenter.Y - exp);
            if (points[0].X > points[1].X)
            {
                points[0].X = points[0].X + exp;
                points[1].X = points[1].X - exp;
            }
            else
            {
                points[0].X = points[0].X - exp;
                points[1].X = points[1].X + exp;
            }
            points[2] = new PointF(points[1].X, mouthCenter.Y + exp);
            points[3] = new PointF(points[0].X, mouthCenter.Y + exp);
            return points;
        }
        /// <summary>
        /// Builds a box from the horizontal eye gap w: left is 2*ceil(w) before the leftmost eye X,
        /// top 2.5*ceil(w) above the higher eye, size 5w by 6w with w truncated first. Eyes at
        /// (100,80) and (140,84) give w=40 and the box (20,-20,200,240); the top can be negative
        /// and the vertical eye gap never affects the size.
        /// </summary>
        public static Rectangle ExtractFace(PointF rightEyeCenter, PointF leftEyeCenter)
        {
            PointF topMostPoint = new PointF((float)Math.Min(rightEyeCenter.X, leftEyeCenter.X), (float)Math.Min(rightEyeCenter.Y, leftEyeCenter.Y));
            PointF bottomMostPoint = new PointF((float)Math.Max(rightEyeCenter.X, leftEyeCenter.X), (float)Math.Max(rightEyeCenter.Y, leftEyeCenter.Y));

            float eyeLevelWidth = bottomMostPoint.X - topMostPoint.X;

            return new Rectangle(
                (int)(topMostPoint.X - ((Math.Ceiling(eyeLevelWidth) * 2))),
                (int)(topMostPoint.Y - ((Math.Ceiling(eyeLevelWidth) * 2.5f))),
                (int)eyeLevelWidth * 5,
                (int)eyeLevelWidth * 6);
        }
        
        public static List<IsolatedFace> ExtractFaceList(ref Image originalImage, int maxFaces, bool useFastTemplate, bool blackoutFaces)
        {
            // maxFaces sets the list's starting capacity, so 0 returns an empty list and a
            // negative value makes the List constructor throw.
            List<IsolatedFace> isolatedFaceList = new List<IsolatedFace>(maxFaces);
            for(int i = 0; i < maxFaces; i++)
            {
                IsolatedFace isolatedFace = new IsolatedFace();
                isolatedFace.useFastTemplate = useFastTemplate;
                // Every face but the last paints itself out of the shared image so the next pass
                // sees the remaining faces; the last needs no painting as no later pass reads it.
                isolatedFace.blackoutFaces = blackoutFaces && i < maxFaces - 1;
                // The first three faces get gray, black and white fill; later ones keep the
                // default black.
                if(i == 0)
                {
                    isolatedFace.blankBrush = Brushes.Gray;
                }
                else if(i == 1)
                {
                    isolatedFace.blankBrush = Brushes.Black;
                }
                else if (i == 2)
                {
                    isolatedFace.blankBrush = Brushes.White;
                }
                // Each pass works on the same ref image, which earlier passes may have painted or
                // replaced; the first failure stops the loop, and the failing instance is not
                // added to the list.
                if (isolatedFace.InitTemplate(ref originalImage))
                {
                    isolatedFaceList.Add(isolatedFace);
                }
                else
                {
                    return isolatedFaceList;
                }
            }
            return isolatedFaceList;
        }
        
        /// <summary>
        /// Returns the accumulated quality and landmark log rather than a summary.
        /// </summary>
        public override string ToString()
        {
            return qualityDetails;
        }
		
		/// <summary>
		/// Backing object for IsolatedFaceLocker; static so every instance locks on the same
		/// object.
		/// </summary>
		private static object isolatedFaceLocker = new object();
		
		public static int face = 0;
    }
}
