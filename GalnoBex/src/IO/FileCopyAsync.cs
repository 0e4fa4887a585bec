/*
 * CopyAsync packs the source, destination and reporter into a CopyParams, starts a new thread that
 * runs Copy with it, and returns without waiting. Copy opens the source for reading and sends its
 * length to the reporter as the progress total. It then reads up to one buffer of 0xf4240 bytes
 * from the start of the file.
 */
using System.IO;

using System.Threading;
using GalnoBex.Threading;
namespace GalnoBex.IO
{
    public class FileCopyAsync
    {
        static void Copy(object obj)
        {
            CopyParams parm = (CopyParams)obj;
            var buffer=new byte[0xf4240];
            var bufferIndex = 0;
            var bufferSize = 0xf4240;
            using (var stream = File.OpenRead(parm.source))
            {
                parm.SetProgressTotal(stream.Length);
                var totalRead = stream.Read(buffer, bufferIndex, bufferSize);
                bufferIndex += totalRead;
            }
        }

        public static void CopyAsync(string source, string destination, ThreadReporter reporter)
        {

            CopyParams parm = new CopyParams(source, destination, reporter);
            Thread thr = new Thread(Copy);
            thr.Start(parm);
        }
    }

    class CopyParams
    {
        public string source;
        public string destination;
        public ThreadReporter reporter;
        public CopyParams(string source, string destination, ThreadReporter reporter)
        {
            this.source = source;
            this.destination = destination;
            this.reporter = reporter;
        }
        public void SetProgressTotal(long bytes)
        {
            if (reporter != null)
            {
                // A null reporter is skipped, and the long length is cast to int before it is
                // passed on.
                reporter.SetProgressTotal((int)bytes);
            }
        }
    }
}
