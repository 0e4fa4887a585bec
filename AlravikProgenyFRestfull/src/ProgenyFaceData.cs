/*
 * Describes one detected face: its bounding rectangle, landmark points, a cropped JPEG of the face
 * and the path of a stored face image. It is built in three ways: from a gallery string parsed by
 * ProgenyWrapper, from JSON through the parameterless constructor followed by FixAfterJson, or
 * from an XML FaceData node written by the gallery loader. The first two paths derive seven named
 * landmarks from the points and crop the face from the source image. The XML path restores only
 * the rectangle and the image file path. OverlayQuality draws the rectangle and landmark outlines
 * on a copy of an image.
 */
using Alravik.FRInterfaces;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;

namespace Alravik.ProgenyFRestfull
{
    public class ProgenyFaceData : IFaceData, IFaceDataOverlay
    {
        /// <summary>
        /// Holds the face rectangle as floats, filled only from JSON. FixAfterJson rounds these
        /// values into FaceRect, and nothing else here reads them.
        /// </summary>
        public float rectX;
        public float rectY; 
        public float rectWidth; 
        public float rectHeight;

        /// <summary>
        /// Read by QualityDetails, where any value above 0 reports a face. It starts at 0 and is
        /// set to 1 only by the gallery-string constructor, apart from the Quality setter.
        /// </summary>
        private int quality = 0;

        [JsonIgnore]
        IFaceLandmark[] landmarks;

        /// <summary>
        /// Filled from a JSON array of {x, y} objects. It defaults to an empty array, so the point
        /// helpers receive an array even when no points are supplied.
        /// </summary>
        [JsonConverter(typeof(JsonPointConverter))]
        public Point[] points = new Point[0];

        /// <summary>
        /// Parses the rectangle and points from the gallery string through ProgenyWrapper, then
        /// crops the face from original. ImageFile stays null until the loader stores the face.
        /// </summary>
        public ProgenyFaceData(string testGalleryData, Image original)
        {
            FaceRect = ProgenyWrapper.GetRect(testGalleryData);
            points = ProgenyWrapper.GetPoints(testGalleryData);

            quality = 1;

            landmarks = new IFaceLandmark[7];
            landmarks[0] = new ProgenyFaceLandmark("Left Eyebrow", ProgenyWrapper.GetLeftEyeBrowPoints(points));
            landmarks[1] = new ProgenyFaceLandmark("Left Eye", ProgenyWrapper.GetLeftEyePoints(points));
            landmarks[2] = new ProgenyFaceLandmark("Right Eyebrow", ProgenyWrapper.GetRightEyeBrowPoints(points));
            landmarks[3] = new ProgenyFaceLandmark("Right Eye", ProgenyWrapper.GetRightEyePoints(points));
            landmarks[4] = new ProgenyFaceLandmark("Nose Bridge", ProgenyWrapper.GetNoseBridgePoints(points));
            landmarks[5] = new ProgenyFaceLandmark("Nose Bottom", ProgenyWrapper.GetNoseBottomPoints(points));
            landmarks[6] = new ProgenyFaceLandmark("Mouth", ProgenyWrapper.GetOuterMouthPoints(points));

            FaceImage = GetFaceImage(original);

            ImageFile = null;
        }

        /// <summary>
        /// Used for JSON deserialization. The object lacks FaceRect, landmarks and FaceImage until
        /// FixAfterJson is called.
        /// </summary>
        public ProgenyFaceData()
        {
        }

        /// <summary>
        /// Must run after deserialization. It rounds the float rectangle fields into FaceRect,
        /// rebuilds landmarks from points, and crops FaceImage from original, which has to be the
        /// image the JSON coordinates refer to.
        /// </summary>
        public void FixAfterJson(Image original)
        {
            // Example: rectX 10.6 and rectWidth 99.5 give X 11 and Width 100.
            FaceRect = new Rectangle((int)Math.Round(rectX), (int)Math.Round(rectY), (int)Math.Round(rectWidth), (int)Math.Round(rectHeight));

            landmarks = new IFaceLandmark[7];
            landmarks[0] = new ProgenyFaceLandmark("Left Eyebrow", ProgenyWrapper.GetLeftEyeBrowPoints(points));
            landmarks[1] = new ProgenyFaceLandmark("Left Eye", ProgenyWrapper.GetLeftEyePoints(points));
            landmarks[2] = new ProgenyFaceLandmark("Right Eyebrow", ProgenyWrapper.GetRightEyeBrowPoints(points));
            landmarks[3] = new ProgenyFaceLandmark("Right Eye", ProgenyWrapper.GetRightEyePoints(points));
            landmarks[4] = new ProgenyFaceLandmark("Nose Bridge", ProgenyWrapper.GetNoseBridgePoints(points));
            landmarks[5] = new ProgenyFaceLandmark("Nose Bottom", ProgenyWrapper.GetNoseBottomPoints(points));
            landmarks[6] = new ProgenyFaceLandmark("Mouth", ProgenyWrapper.GetOuterMouthPoints(points));

            FaceImage = GetFaceImage(original);
            ImageFile = null;
        }

        /// <summary>
        /// Restores only the rectangle and image path from attributes written by
        /// ProgenyFaceGalleryLoader; points keep their empty default and FaceImage is null. A
        /// missing attribute makes GetNamedItem return null, and the .Value access then throws.
        /// </summary>
        public ProgenyFaceData(XmlNode node)
        {
            int faceRectX = int.Parse(node.Attributes.GetNamedItem("FaceRectX").Value);
            int faceRectY = int.Parse(node.Attributes.GetNamedItem("FaceRectY").Value);
            int faceRectWidth = int.Parse(node.Attributes.GetNamedItem("FaceRectWidth").Value);
            int faceRectHeight = int.Parse(node.Attributes.GetNamedItem("FaceRectHeight").Value);

            FaceRect = new Rectangle(faceRectX, faceRectY, faceRectWidth, faceRectHeight);

            ImageFile = node.Attributes.GetNamedItem("ImageFile").Value;

            FaceImage = null;
        }

        /// <summary>
        /// Crops FaceRect out of original after clamping the rectangle to the image bounds, and
        /// returns the crop as JPEG bytes. Example: with X -10 and Width 100 on an 80-pixel-wide
        /// image, X becomes 0, and the right-edge check then cuts Width to 80.
        /// </summary>
        private byte[] GetFaceImage(Image original)
        {
            Rectangle source = FaceRect;
            Rectangle dest = new Rectangle();

            if (source.X < 0)
            {
                source.X = 0;
            }

            if (source.Y < 0)
            {
                source.Y = 0;
            }

            if ((source.X + source.Width) > original.Width)
            {
                source.Width = original.Width - source.X;
            }

            if ((source.Y + source.Height) > original.Height)
            {
                source.Height = original.Height - source.Y;
            }

            // The destination rectangle has the same size as the clamped source, so DrawImage
            // copies pixels one to one without scaling.
            using (Bitmap bitmap = new Bitmap(source.Width, source.Height))
            {
                dest.X = 0;
                dest.Y = 0;
                dest.Width = source.Width;
                dest.Height = source.Height;

                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.DrawImage(original, dest, source, GraphicsUnit.Pixel);
                    g.Flush();
                }

                using (var ms = new MemoryStream())
                {
                    // ToArray copies the stream contents, so the returned bytes outlive the
                    // disposed stream and bitmap.
                    bitmap.Save(ms, ImageFormat.Jpeg);
                    return ms.ToArray();
                }
            }
        }

		#region IFaceData Members

        [JsonIgnore]
        public object Quality
        {
            get
            {
                return quality;
            }
            set
            {
                // This is an unboxing cast: the setter accepts only a boxed int, and any other
                // type throws InvalidCastException.
                quality = (int)value;
            }
        }

        public string QualityDetails
        {
            get
            {
                if (quality > 0)
                    return "Face Detected";
                else
                    return "No Face";
            }
        }
        /// <summary>
        /// Returns an empty array, and SerializeIn ignores its input, so face data is not carried
        /// through this pair of methods.
        /// </summary>
        public byte[] SerializeOut()
        {
            return new byte[0];
        }

        public void SerializeIn(byte[] data)
        {
            // no op
        }

        /// <summary>
        /// JPEG bytes of the cropped face; null for faces read from XML.
        /// </summary>
        public byte[] FaceImage { get; set; }

        /// <summary>
        /// Set by the gallery loader after it writes the face image to disk; null until then.
        /// </summary>
        public string ImageFile { get; set; }

        public Rectangle FaceRect { get; set; }

        /// <summary>
        /// Recomputed from points through ProgenyWrapper on every read, as are RightEye and Mouth;
        /// nothing is cached.
        /// </summary>
        [JsonIgnore]
        public Point LeftEye
        {
            get
            {
                return ProgenyWrapper.GetLeftEyeCenter(points);
            }
        }

        [JsonIgnore]
        public Point RightEye
        {
            get
            {
                return ProgenyWrapper.GetRightEyeCenter(points);
            }
        }

        [JsonIgnore]
        public Point Mouth
        {
            get
            {
                return ProgenyWrapper.GetMouthCenter(points);
            }
        }

        [JsonIgnore]
        public IFaceLandmark[] Landmarks
        {
            get
            {
                return landmarks;
            }
        }

        /// <summary>
        /// Returns a new bitmap owned by the caller: a copy of original with the face rectangle
        /// drawn in red and the eye, eyebrow, nose and lip outlines in green. When disposeOriginal
        /// is true, original is disposed and the caller's variable, passed by ref, is set to null.
        /// </summary>
        public Image OverlayQuality(ref Image original, bool disposeOriginal)
        {
            Rectangle bounds = new Rectangle(0, 0, original.Width, original.Height);
            Image overlaid = new Bitmap(original.Width, original.Height);

            using (Graphics g = Graphics.FromImage(overlaid))
            {
                // The image is drawn at full size first so the outlines land on top of it.
                g.DrawImage(original, bounds);
                g.DrawRectangle(Pens.Red, FaceRect);

                // draw around points
                foreach (Point point in points)
                {
                    g.DrawLines(Pens.LimeGreen, ProgenyWrapper.GetLeftEyeBrowPoints(points));
                    g.DrawLines(Pens.LimeGreen, ProgenyWrapper.GetRightEyeBrowPoints(points));
                    g.DrawPolygon(Pens.LimeGreen, ProgenyWrapper.GetLeftEyePoints(points));
                    g.DrawPolygon(Pens.LimeGreen, ProgenyWrapper.GetRightEyePoints(points));
                    g.DrawLines(Pens.LimeGreen, ProgenyWrapper.GetNoseBridgePoints(points));
                    g.DrawLines(Pens.LimeGreen, ProgenyWrapper.GetNoseBottomPoints(points));
                    g.DrawPolygon(Pens.LimeGreen, ProgenyWrapper.GetUpperLipPoints(points));
                    g.DrawPolygon(Pens.LimeGreen, ProgenyWrapper.GetLowerLipPoints(points));
                }
            }

            if (disposeOriginal)
            {
                original.Dispose();
                original = null;
            }

            return overlaid;
        }
		#endregion
	}
}
