/*
 * A FileStream over a file it creates or truncates itself, and deletes after closing while
 * OwnsFile is true. One constructor copies an existing file into the new file in 1 KB blocks and
 * rewinds, so the caller works on a copy and the source is only read. The other constructor only
 * creates the file. WriteTo and ToBase64String read the contents back out.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;

namespace GalnoBex.IO
{
    public class FileStreamTemp : FileStream
    {
        private string fileName = "";
        public string FileName
        {
            get
            {
                return fileName;
            }
        }

        public bool OwnsFile { get; set; }

        public FileStreamTemp(string fileToOpen, string tempFileName)
            : base(tempFileName, FileMode.Create, FileAccess.ReadWrite)
        {
            OwnsFile = true;
            using (FileStream fs = new FileStream(fileToOpen, FileMode.Open))
            {
                fs.Position = 0;
                byte[] buffer;
                int bytesRead = 0;
                while (true)
                {
                    buffer = new byte[1024];
                    bytesRead = fs.Read(buffer, 0, 1024);
                    if (bytesRead <= 0)
                    {
                        break;
                    }
                    this.Write(buffer, 0, bytesRead);
                }
            }
            // Rewinding lets the caller read the copied bytes from the first one.
            Position = 0;
            this.fileName = tempFileName;            
        }
        public FileStreamTemp(string fileName)
            : base(fileName, FileMode.Create, FileAccess.ReadWrite)
        {
            OwnsFile = true;
            this.fileName = fileName;
        }

        public static FileStreamTemp CreateTempFile()
        {
            return new FileStreamTemp(PathHelper.GetTempFileName("FileSreamTemp", "tmp", false));
        }

        public void WriteTo(string newFileName)
        {
            // Copies the file on disk by name and overwrites newFileName. It neither uses nor
            // moves this stream's position.
            File.Copy(fileName, newFileName, true);
        }
        public void WriteTo(Stream destStream)
        {
            // Reading starts at 0, and the position is reset to 0 afterwards, whatever it was
            // before the call.
            Position = 0;
            byte[] buffer;
            int bytesRead = 0;
            while (true)
            {
                buffer = new byte[1024];
                bytesRead = this.Read(buffer, 0, 1024);
                if (bytesRead <= 0)
                {
                    break;
                }
                destStream.Write(buffer, 0, bytesRead);
            }
            Position = 0;
        }

        protected override void Dispose(bool disposing)
        {
            // The base stream is closed first, so the file is no longer held open when it is
            // deleted. Set OwnsFile to false to keep the file. Any error while deleting is
            // ignored.
            base.Dispose(disposing);
            try
            {
                if (OwnsFile)
                {
                    System.IO.File.Delete(fileName);
                }
            }
            catch (Exception)
            {

            }

        }

        public string ToBase64String()
        {
            byte[] buffer;
            int bytesRead = 0;

            string strBase64="";
            // Reads from the start to the end and leaves the position at the end.
            this.Position = 0;
            using (MemoryStream allBytes = new MemoryStream())
            {
                while (true)
                {
                    buffer = new byte[1024];
                    bytesRead = this.Read(buffer, 0, 1024);
                    if (bytesRead <= 0)
                    {
                        break;
                    }

                    allBytes.Write(buffer, 0, bytesRead);
                }

                strBase64 = Convert.ToBase64String(allBytes.ToArray());
            }

            return strBase64;
        }
    }
}
