/*
 * Keeps a captured bitmap twice, once as given and once as a clone, each registered through
 * VC6ImageStore.AddRef inside its own IsolatedFace, and offers thumbnails and face location on
 * either copy. Instance face location fetches the stored image, builds a template from it and
 * disposes the fetched image. Static helpers run the same detection on standalone bitmaps or
 * streams in full or fast template mode. They also straighten faces: NormalizeFace rotates by the
 * angle between given eye centres, while NormalizeLowQualityFace searches fixed rotations with
 * fast detection, then refines from the measured eye tilt and keeps the better-quality result.
 * Dispose releases both descriptors.
 */
using Alravik.VisualCasino.SourceFoundationSDK8_4;

using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;



namespace Alravik.VisualCasino.BL
{
    public class ImageAcquisitionData : IDisposable
    {
        /// <summary>
        /// Both descriptors are created with the object and never reassigned, so the properties
        /// below never return null.
        /// </summary>
        private IsolatedFace originalFaceDescriptor = new IsolatedFace();
        public IsolatedFace OriginalFaceDescriptor
        {
            get
            {
                return originalFaceDescriptor;
            }
        }

        private IsolatedFace normalizedFaceDescriptor = new IsolatedFace();
        public IsolatedFace NormalizedFaceDescriptor { get { return normalizedFaceDescriptor; } }

        /// <summary>
        /// Casts the store's thumbnail to Bitmap; a null OriginalImage throws here.
        /// </summary>
        public Bitmap BitmapThumbnail
        {
            get
            {
                return (Bitmap )originalFaceDescriptor.OriginalImage.ThumbnailImage; 
            }
        }

        public Bitmap NormalizedBitmapThumbnail
        {
            get
            {
                return (Bitmap)normalizedFaceDescriptor.OriginalImage.ThumbnailImage;
            }
        }

        public ImageAcquisitionData( Bitmap bitmap )
        {
            // AddRef takes bitmap by ref, so the null test below sees the variable as AddRef left
            // it.
            this.originalFaceDescriptor.OriginalImage = VC6ImageStore.AddRef( ref bitmap );
            if ( bitmap != null )
            {
                // The normalized descriptor gets its own clone so that work on it cannot alter the
                // original image; with a null bitmap it keeps its default image.
                Image image = (Image)bitmap.Clone();
                this.normalizedFaceDescriptor.OriginalImage = VC6ImageStore.AddRef( ref image );
            }
        }


        ~ImageAcquisitionData()
        {
            Dispose( false );
        }

        /// <summary>
        /// Descriptors are released only on an explicit Dispose; the finalizer path does not touch
        /// them.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if ( disposing )
            {
                originalFaceDescriptor.Dispose();
                normalizedFaceDescriptor.Dispose();
            }


        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }


        /// <summary>
        /// Returns false at once when there is no stored image, otherwise the result of
        /// InitTemplate on the original descriptor.
        /// </summary>
        public bool LocateFace()
        {
            bool result;
            if ( originalFaceDescriptor.OriginalImage != null )
            {
                Image image  = originalFaceDescriptor.OriginalImage.GetImage();
                try
                {
                    result = originalFaceDescriptor.InitTemplate( ref image );
                }
                finally
                {
                    // Disposes the image fetched from the store even when InitTemplate throws;
                    // since InitTemplate takes it by ref, this is whatever instance the call left
                    // in the variable.
                    image.Dispose();
                }
            }
            else
                return false;


            return result;

        }
        /// <summary>
        /// Same steps as LocateFace, applied to the normalized descriptor.
        /// </summary>
        public bool LocateFaceNormalized()
        {
            bool result;
            if ( normalizedFaceDescriptor.OriginalImage != null )
            {

                Image image = normalizedFaceDescriptor.OriginalImage.GetImage();
                try
                {
                    result = normalizedFaceDescriptor.InitTemplate( ref image );
                }
                finally
                {
                    image.Dispose();
                }

            }
            else
                return false;

            return result;
        }

        public ImageAcquisitionData Clone()
        {
            // The copy is rebuilt from the original image only, so any template or normalization
            // state on this instance is not carried over.
            ImageAcquisitionData cloned = new ImageAcquisitionData( (Bitmap ) this.originalFaceDescriptor.OriginalImage.GetImage() );

            return cloned;
        }

        #region Methods

        /// <summary>
        /// Swaps the points so that leftEyeCenter ends up with the larger X; e.g. left (100,50) and
        /// right (160,52) become left (160,52) and right (100,50). Equal X leaves them unchanged.
        /// </summary>
        static public void OrientEyePositions( ref PointF leftEyeCenter, ref PointF rightEyeCenter )
        {
            if ( leftEyeCenter.X < rightEyeCenter.X )
            {
                PointF temp = leftEyeCenter;
                leftEyeCenter = rightEyeCenter;
                rightEyeCenter = temp;
            }
        }

        /// <summary>
        /// Procesa la bitmap en busca de un rostro 
        /// </summary>
        /// <param name="bitmap">la bitmap a procesar</param>
        /// <param name="isolatedFace">The isolated face</param>
        /// <returns></returns>
        public static bool LocateFace( Bitmap bitmap, out IsolatedFace isolatedFace )
        {
            // Works on a clone so the caller keeps ownership of bitmap; isolatedFace is assigned
            // even when InitTemplate fails.
            var image = (Image )bitmap.Clone();
            
            //probando image pipeline
            isolatedFace = new IsolatedFace();
            isolatedFace.UseFastTempalte = false; 
            return isolatedFace.InitTemplate( image, true);
        }

        /// <summary>
        /// Obsoleta: usa FromStream del framework
        /// </summary>
        /// <param name="memoryStream"></param>
        /// <param name="isolatedFace"></param>
        /// <returns></returns>
        public static bool LocateFaceStreamDepricated( MemoryStream memoryStream, out IsolatedFace isolatedFace)
        {
            if ( memoryStream != null )
            {
                // Rewinds so decoding starts at the first byte even if the stream was just
                // written.
                memoryStream.Position = 0;

                var image = System.Drawing.Image.FromStream( memoryStream ); 
                //probando image pipeline
                isolatedFace = new IsolatedFace();
                isolatedFace.UseFastTempalte = false;
                return isolatedFace.InitTemplate( image, true );

            }
            // A null stream yields no face and false.
            isolatedFace = null;
            return false;

        }

        public static bool LocateFaceFast( Bitmap bitmap, out IsolatedFace isolatedFace )
        {
            var image = (Image)bitmap.Clone();

            //probando image pipeline
            isolatedFace = new IsolatedFace();
            // The only difference from LocateFace is the fast template flag.
            isolatedFace.UseFastTempalte = true;
            return isolatedFace.InitTemplate( image, true );
        }
        /// <summary>
        /// Obsoleta: usa FromStream del framework
        /// </summary>
        /// <param name="memoryStream"></param>
        /// <param name="isolatedFace"></param>
        /// <returns></returns>
        public static bool LocateFaceFastStreamDepricated( MemoryStream memoryStream, out IsolatedFace isolatedFace )
        {
            if ( memoryStream != null )
            {
                // Same as LocateFaceStreamDepricated except for the fast template flag.
                memoryStream.Position = 0;

               var image = Image.FromStream( memoryStream );

                //probando image pipeline
                isolatedFace = new IsolatedFace();
                isolatedFace.UseFastTempalte = true;
                return isolatedFace.InitTemplate( image, true );

            }
            isolatedFace = null;
            return false;
        }

        public static Bitmap NormalizeFace( Bitmap bitmap, PointF leftEyeCenter, PointF rightEyeCenter, out float angle )
        {
            // The points are passed by value, so the swap only affects the local copies used here.
            OrientEyePositions( ref leftEyeCenter, ref rightEyeCenter );
            angle = GalnoBex.Drawing.ImageManipulation.CalculateAngle( leftEyeCenter, rightEyeCenter );
            // Rotating by the negative of the measured angle levels the eyes, and the angle is
            // returned through the out parameter.
            return (Bitmap ) GalnoBex.Drawing.ImageManipulation.RotateBitmap( bitmap, -(float)angle );
        }

        /// <summary>
        /// Rotar bitmap en 8 direcciones a 45 grados de a 22.5 grados en busca de los ojos.
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="isolatedFace"></param>
        /// <param name="normalizedBitmap"></param>
        /// <returns></returns>
        public static bool NormalizeLowQualityFace( Bitmap bitmap, out IsolatedFace isolatedFace, out Bitmap normalizedBitmap, out float angle )
        {
            // Tries the positive and then the negative rotation of each candidate angle, up to
            // eight fast detections, stopping at the first that finds a face, then refines from
            // the measured eye tilt.
            bool success = false;

            isolatedFace = null;
            normalizedBitmap = null;

            int count = 0;

            // Primera rotación, 22.5 grados
            float[] angles = new float[] { 22.5f, 45.0f, 67.5f, 78.75f };
            angle = 0.0f;
            // If every attempt fails, result stays false, both out values end up null, and angle
            // is left at the last value tried, 78.75.
            bool result = false; //caso of de exception

            for (int i=0; i< angles.Length; i++ ) 
            {
                angle = angles[i];
                // The source is never tried unrotated: the smallest rotation is ±22.5 degrees, and
                // each attempt rotates the original bitmap, not the previous result.
                normalizedBitmap = (Bitmap)GalnoBex.Drawing.ImageManipulation.RotateBitmap( bitmap, angle ) as Bitmap;
                if ( normalizedBitmap != null )
                {
                    count++;
                    result = LocateFaceFast( normalizedBitmap, out isolatedFace );
                    if ( result )
                    {
                        break;
                    }
                    else
                    {
                        // A failed attempt disposes its bitmap and face so that only the
                        // successful pair survives the loop.
                        normalizedBitmap.Dispose();
                        isolatedFace.Dispose();
                        isolatedFace = null;

                        normalizedBitmap = (Bitmap ) GalnoBex.Drawing.ImageManipulation.RotateBitmap( bitmap, -angle ) as Bitmap;
                        if( normalizedBitmap != null )
                        {
                            count++;
                            result = LocateFaceFast( normalizedBitmap, out isolatedFace );
                            if ( result )
                            {
                                // Negated so that angle reports the rotation actually applied.
                                angle = -angle;
                                break;
                            }
                            else
                            {
                                normalizedBitmap.Dispose();
                                isolatedFace.Dispose();
                                isolatedFace = null;
                                normalizedBitmap = null;
                            }
                        }
                    }
                }
                
            }

            if ( result )
            {
                // Se intenta una segunda rotación para maximizar el ángulo de inclinación del rostro.
                PointF leftEye = isolatedFace.LeftEyeCenter;
                PointF rightEye = isolatedFace.RightEyeCenter;
                PointF diff = new PointF( leftEye.X - rightEye.X, leftEye.Y - rightEye.Y );
                // Tilt in degrees of the line from the right eye to the left eye; e.g. left
                // (160,60) and right (100,54) give atan2(6,60) ≈ 5.7, so an angle of 22.5 becomes
                // about 16.8.
                float error = (float)( Math.Atan2( diff.Y, diff.X ) * 180.0 / Math.PI );
                // Tilts of 2 degrees or less keep the first result as it is.
                if ( Math.Abs( error ) > 2.0f )
                {
                    // Segunda rotación
                    angle = angle + -error;
                    // The combined angle is applied to the source bitmap in one rotation rather
                    // than rotating the already rotated image again.
                    Bitmap bitmap1 =(Bitmap) GalnoBex.Drawing.ImageManipulation.RotateBitmap( bitmap, angle );
                    if ( bitmap1 != null )
                    {
                        IsolatedFace isolatedFace2;
                        // Uses the full, not fast, template for the refined image.
                        success = LocateFace( bitmap1, out isolatedFace2 );
                        if ( success == true )
                        {
                            // Ties go to the refined image, and the first-pass bitmap and face are
                            // disposed when they are replaced.
                            if ( isolatedFace2.Quality >= isolatedFace.Quality )
                            {
                                normalizedBitmap.Dispose();
                                normalizedBitmap = bitmap1;

                                if ( isolatedFace != null )
                                    isolatedFace.Dispose();
                                isolatedFace = isolatedFace2;
                            }
                            else
                            {
                                bitmap1.Dispose();
                                if ( isolatedFace2 != null )
                                    isolatedFace2.Dispose();
                            }
                        }
                        else
                        {
                            bitmap1.Dispose();
                            if ( isolatedFace2 != null )
                                isolatedFace2.Dispose();
                        }
                    }
                }
            }

            // Reports the first pass, so a failed or rejected refinement still returns true.
            return result;
        }
        #endregion



    }
}
