using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Renronia
{
    /// <summary>
    /// State carried by UpdateEventArgs: the first five are the task's own, the rest are the
    /// states the import and export tasks report.
    /// </summary>
    public enum UpdateStatus
    {
        Running, Paused, Cancelled, Completed, Error,
        InProgress, NonCriticalError, Ended, Busy, Success,
        UpdateNone, UpdatePaused, UpdateError, UpdateComplete
    }

    public delegate void UpdateEventEventHandler(object sender, UpdateEventArgs e);

    /// <summary>
    /// A combo box entry showing Text and carrying Value.
    /// </summary>
    public class ComboBoxItem
    {
        public string Text { get; set; }
        public object Value { get; set; }

        public ComboBoxItem(string text, object value)
        {
            Text = text;
            Value = value;
        }

        public override string ToString()
        {
            return Text;
        }
    }

    public static class BytesAndBits
    {
        /// <summary>
        /// Reverses the bit order inside each byte, so bit 0 of a byte is its most significant bit.
        /// </summary>
        public static BitArray SwapBits(BitArray bits)
        {
            BitArray result = new BitArray(bits.Count);
            for (int i = 0; i < bits.Count; i++)
                result[i] = bits[(i & ~7) + 7 - (i & 7)];
            return result;
        }
    }

    public class ADUserInformation
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Mail { get; set; }
        public string EmployeeID { get; set; }
        public string Description { get; set; }
        public Guid ObjectGUID { get; set; }
    }

    /// <summary>
    /// Holds one image for an ImageStore. GetImage hands out a copy the caller disposes.
    /// </summary>
    public class ImageRef
    {
        private Image image;
        private Image thumbnail;

        public object Tag { get; set; }

        public ImageRef() { }

        public ImageRef(Image image)
        {
            this.image = image;
        }

        public Image GetImage()
        {
            return image == null ? null : new Bitmap(image);
        }

        public void SetImage(Image image)
        {
            this.image = image;
            thumbnail = null;
        }

        /// <summary>
        /// A Bitmap at most 150 pixels on its longer side, made on first use.
        /// </summary>
        public Image ThumbnailImage
        {
            get
            {
                if (thumbnail == null && image != null)
                {
                    double scale = Math.Min(1.0, 150.0 / Math.Max(image.Width, image.Height));
                    thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
                }
                return thumbnail;
            }
        }

        public void Save(string path)
        {
            image.Save(path, ImageFormat.Jpeg);
        }

        internal void Dispose()
        {
            image?.Dispose();
            thumbnail?.Dispose();
            image = null;
            thumbnail = null;
        }
    }

    /// <summary>
    /// Reference-counted images: each AddRef needs a RemoveRef, and the image is disposed when the
    /// last reference goes.
    /// </summary>
    public class ImageStore
    {
        private readonly Dictionary<ImageRef, int> counts = new Dictionary<ImageRef, int>();

        public int CountImages
        {
            get { lock (counts) return counts.Count; }
        }

        public ImageRef AddRef(Image image)
        {
            return AddRef(new ImageRef(image));
        }

        public ImageRef AddRef(ImageRef imageRef)
        {
            lock (counts)
            {
                counts.TryGetValue(imageRef, out int count);
                counts[imageRef] = count + 1;
            }
            return imageRef;
        }

        public void RemoveRef(ImageRef imageRef)
        {
            if (imageRef == null)
                return;
            lock (counts)
            {
                if (!counts.TryGetValue(imageRef, out int count))
                    return;
                if (count > 1)
                {
                    counts[imageRef] = count - 1;
                    return;
                }
                counts.Remove(imageRef);
            }
            imageRef.Dispose();
        }
    }

    /// <summary>
    /// Toolkit.AddToken called on the text it adds to, as the search criteria write it.
    /// </summary>
    public static class StringExtensions
    {
        public static string AddToken(this string s, string token, string separator) { return Toolkit.AddToken(s, token, separator); }
    }
}
