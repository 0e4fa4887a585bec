using System.Data.Common;
using System.IO;

using System.Drawing;
using System.Drawing.Imaging;

namespace Renronia.Reporting
{
    public class ReportData
    {
        /// <summary>
        /// An empty array, not null, means no image, because HasImage reads Length.
        /// </summary>
        private byte[] imageArray = new byte[0];
        private string title = "";
        private string subTitle = "";

        #region Properties
        /// <summary>
        /// Assign a non-null array. HasImage reads its Length.
        /// </summary>
        public byte[] ImageArray
        {
            get {return imageArray;}
            set {imageArray = value;}
        }

        //Funcion logica que indica si existe una imagen asociada al reporte
        public bool HasImage
        {
            get
            {
                if (imageArray.Length == 0)
                    return false;
                else
                    return true;
            }
        }

        //Funcion logica sobrescrita para ocultar la imagen
        public bool HiddenImage
        {
            get{ return !(HasImage); }
        }

        //Titulo del reporte
        public string Title
        {
            get {return title;}
            set {title = value;}
        }

        //Subtitulo del reporte
        public string SubTitle
        {
            get {return subTitle;}
            set {subTitle = value;}
        }

        #endregion

        //Constructor que recibe una imagen, titulo y subtitulo del reporte
        public ReportData(Image image, string title, string subTitle)
        {
            // A null image keeps the empty array, so HasImage is false and HiddenImage is true.
            if ( image != null )
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    // The image is re-encoded as PNG whatever its source format, so the bytes this
                    // constructor stores are always PNG.
                    image.Save(memStream, ImageFormat.Png);
                    memStream.Position = 0;

                    this.imageArray = memStream.ToArray();
                }
            }

            this.title = title;
            this.subTitle = subTitle;
        }

        //Este metodo limpia todos los datos de la clase
        public void CleanUp ()
        {
            this.imageArray = null;
			// Ends with an empty array rather than null, so HasImage and HiddenImage still work
			// after cleanup.
			this.imageArray = new byte[0];
            this.title = "";
            this.subTitle = "";
        }
	}
}
