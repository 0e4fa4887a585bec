/*
 * Keeps images as files on disk under a store folder in the shared application-data folder, inside
 * a temp subfolder that PathHelper names when the type loads. Each instance saves its image to a
 * new file with a "bmp" extension there when constructed, reads it back through GetImage and
 * deletes it on Dispose. Every save calls InitPath, which creates the folders if needed and starts
 * a background Clean that deletes each other subfolder of the store and keeps the current temp
 * folder.
 */
using System;
using System.Drawing;
using System.IO;

namespace GalnoBex.IO
{
    public class BioImageRef : IDisposable
    {
        static string imageStoreLocation = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\BioImageRef";
        static string imageStoreLocationTemp = PathHelper.GetTempFileNameFull(imageStoreLocation, "");
        public static string ImageStoreLocation
        {
            get
            {
                return imageStoreLocation;
            }
            set
            {
                // Setting the same path again does nothing, so no new temp folder is made and no
                // clean runs.
                if (!imageStoreLocation.Equals(value))
                {
                    imageStoreLocation = value;
                    imageStoreLocationTemp = PathHelper.GetTempFileNameFull(imageStoreLocation, "");
                    InitPath();
                }
            }
        }

        public static string ImageStoreLocationTemp
        {
            get { return imageStoreLocationTemp; }
        }
       

        public static void InitPath()
        {
            if (!Directory.Exists(imageStoreLocation))
            {                
                PathHelper.CreateDirectoryEveryoneFullControl(imageStoreLocation);
            }
            if (!Directory.Exists(imageStoreLocationTemp))
            {
                PathHelper.CreateDirectoryEveryoneFullControl(imageStoreLocationTemp);
            }
            StartClean();
        }
        public static void StartClean()
        {
            System.Threading.Thread thr = new System.Threading.Thread(Clean);
            thr.Start();
        }
        static bool inClean = false;
        private static void Clean()
        {
            // A clean started while another is running returns at once, and the finally block
            // clears the flag even when a delete fails.
            if (inClean)
            {
                return;
            }
            inClean = true;
            try
            {
                DirectoryInfo info = new DirectoryInfo(imageStoreLocation);

                foreach (DirectoryInfo di in info.GetDirectories())
                {
                    string di_path = Path.GetFullPath(di.FullName);
                    // Both paths go through GetFullPath, so the live temp folder still matches
                    // when it is written another way, and it is kept.
                    string st_path = Path.GetFullPath(imageStoreLocationTemp);

                    if (!di_path.Equals(st_path))
                    {
                        // Any exception, such as a folder that is in use, is swallowed and ends
                        // the whole sweep.
                        Directory.Delete(di_path, true);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                inClean = false;
            }
        }


        public string ImageFileName
        {
            get;
            set;
        }

        public System.Drawing.Image GetImage()
        {            
            // Image.FromFile keeps the file open until the returned image is disposed. Dispose the
            // image before disposing this instance, or the delete in Dispose fails silently.
            return Image.FromFile(ImageFileName);
        }



        public BioImageRef Copy()
        {

            // The loaded image is disposed only after the new instance has saved it to a file of
            // its own.
            using (Image img = GetImage())
            {
                return new BioImageRef(img);
            }

        }

        public BioImageRef(System.Drawing.Image image)
        {
            Save(image);
        }

        void Save(System.Drawing.Image image)
        {
            InitPath();

            ImageFileName = PathHelper.GetTempFileNameFull(imageStoreLocationTemp, "bmp");
            
            image.Save(ImageFileName);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (System.IO.File.Exists(ImageFileName))
                    {
                        System.IO.File.Delete(ImageFileName);
                    }
                }
                catch { }
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

     

    }
}
