/*
 * Downloads a URL to a local file on a background thread using HttpWebRequest's asynchronous
 * calls. StartDownload creates a ManualResetEvent and a RequestState, which opens the destination
 * file, then starts a thread that fetches the size with a HEAD request, begins the GET with a
 * timeout watcher and blocks on the event. RespCallback and ReadCallBack run on pool threads,
 * copying chunks of up to 1024 bytes into the file and setting the event at end of stream or on
 * error; CancelDownload sets it by aborting. The thread then marks Completed, closes what is open
 * and raises DownloadCompleted.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Net.Cache;

namespace GalnoBex.Net
{
    public class Downloader
    {
        int fileSize = -1;
        string source = "";
        string destination = "";
        WebProxy proxy;
        int timeout;
        bool completed = false;
        DateTime startTime = DateTime.Now;
        private const int BUFFER_SIZE = 1024;

        public static WebProxy GetProxy(string address, int port, bool bypassProxyOnLocal, string userName, string password)
        {
            WebProxy proxy = new WebProxy();
            proxy.BypassProxyOnLocal = bypassProxyOnLocal;
            proxy.Address = new Uri(address + ":" + port.ToString());
            if (userName.Trim().Length == 0)
            {
                proxy.Credentials = null;
                proxy.UseDefaultCredentials = true;
            }
            else
            {
                proxy.UseDefaultCredentials = false;
                proxy.Credentials = new NetworkCredential(userName, password);
            }
            return proxy;
        }

        // Gets the size of a file, in bytes.
        public static int GetFileSize(string source, WebProxy proxy, int timeout)
        {
            // Sends a HEAD request and parses Content-Length. A missing header, a value above
            // int.MaxValue such as 3,000,000,000, or any exception gives -1.
            try
            {
                WebRequest req = WebRequest.Create(source);
                req.Proxy = proxy;
                req.Method = "HEAD";
                req.Timeout = timeout;

                int contentLength;
                using (WebResponse resp = req.GetResponse())
                {
                    if (int.TryParse(resp.Headers.Get("Content-Length"), out contentLength))
                        return contentLength;
                    else
                        return -1;
                }
            }
            catch
            {
                return -1;
            }
        }

        public bool Completed
        {
            get { return completed; }
            set { completed = value; }
        }

        /// <summary>
        /// Reads the shared RequestState, so these are live values updated by the callbacks, and
        /// they are only usable once StartDownload has created that state.
        /// </summary>
        public int FileSize
        {
            get { return myRequestState.fileSize; }
        }

        public int DownloadedSize
        {
            get { return myRequestState.downloadedSize; }
        }

        public event System.EventHandler DownloadCompleted;

        private void DoDownloadCompleted()
        {
            if (DownloadCompleted != null)
                DownloadCompleted(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns at once. The destination is created or truncated here, in RequestState's
        /// constructor, before the worker thread starts, so a bad path throws to the caller.
        /// </summary>
        public void StartDownload(string source, string destination, WebProxy proxy, int timeout)
        {
            this.source = source;
            this.destination = destination;
            this.proxy = proxy;
            this.timeout = timeout;
            // A fresh event for each start: StartSend waits on it, and the callbacks or Abort set
            // it.
            allDone = new ManualResetEvent(false);

            myRequestState = new RequestState(destination, allDone);

            Thread downloadThread = new Thread(new ThreadStart(StartSendThreaded));
            downloadThread.Start();
        }

        private RequestState myRequestState;

        /// <summary>
        /// Runs on a pool thread when the wait expires before the response arrives. Aborting makes
        /// EndGetResponse throw a WebException in RespCallback, which records the error and sets
        /// the event.
        /// </summary>
        private static void TimeoutCallback(object state, bool timedOut)
        {
            if (timedOut)
            {
                HttpWebRequest request = state as HttpWebRequest;
                if (request != null)
                {
                    request.Abort();
                }
            }
        }

        private void StartSendThreaded()
        {
            StartSend(source, destination);
        }

        private void StartSend(string url, string destination)
        {
            try
            {
                // A HEAD size of -1 means the size is unknown, and the GET still proceeds.
                fileSize = GetFileSize(source, proxy, timeout);

                startTime = DateTime.Now;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = proxy;

                // creates a request object
                this.myRequestState.request = req;

                myRequestState.fileSize = fileSize;
                // asynchronous call to retrieve data
                IAsyncResult r = req.BeginGetResponse(new AsyncCallback(RespCallback), this.myRequestState);

                // The timeout covers only the wait for the response; once RespCallback runs, the
                // chunk reads have no time limit.
                ThreadPool.RegisterWaitForSingleObject(r.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), req, timeout, true);
                allDone.WaitOne();
                // Set whether the download finished, failed or was cancelled; error and
                // errorString on the state tell these cases apart.
                Completed = true;

                // On success ReadCallBack has already closed the file; these closes also cover the
                // error and cancel paths.
                if (myRequestState.response != null)
                    myRequestState.response.Close();
                if (myRequestState.fileStream != null)
                    myRequestState.fileStream.Close();
            }
            catch (Exception ex)
            {
                // Failures on this thread, such as an invalid URL, are recorded in the state
                // instead of escaping the thread.
                myRequestState.error = true;
                myRequestState.errorString = ex.Message;
            }
            finally
            {
                // Raised on the worker thread in every case, so handlers run there.
                DoDownloadCompleted();
            }
        }

        ManualResetEvent allDone;

        /// <summary>
        /// Static, so it reaches the download only through AsyncState. On success it starts the
        /// first read and returns without setting the event. A WebException, including one caused
        /// by a timeout abort, records the error and falls through to set it.
        /// </summary>
        private static void RespCallback(IAsyncResult asynchronousResult)
        {
            // creates a RequestState based on the AsyncResult passed-in, to relate
            // this callback to its corresponding asynchronous operation
            RequestState myRequestState =
                (RequestState)asynchronousResult.AsyncState;
            try
            {

                // calls the HTTPWebRequest.EndGetResponse method to receive
                // the response and keeps its stream in the RequestState
                HttpWebRequest req = myRequestState.request;
                myRequestState.response =
                    (HttpWebResponse)req.EndGetResponse(asynchronousResult);
                Stream responseStream = myRequestState.response.GetResponseStream();
                myRequestState.streamResponse = responseStream;

                // begins an asynchronous read operation into the BufferRead
                // of the RequestState, passing the RequestState created earlier
                responseStream.BeginRead(myRequestState.BufferRead, 0,
                    BUFFER_SIZE, new AsyncCallback(ReadCallBack), myRequestState);
                return;
            }
            catch (WebException e)
            {
                myRequestState.error = true;
                myRequestState.errorString = e.Message;
            }
            myRequestState.allDone.Set();
        }

        private static void ReadCallBack(IAsyncResult asyncResult)
        {
            RequestState myRequestState = null;
            try
            {
                myRequestState = (RequestState)asyncResult.AsyncState;
                Stream responseStream = myRequestState.streamResponse;
                // EndRead returns 0 at end of stream, which is the only success exit.
                int read = responseStream.EndRead(asyncResult);

                // if the stream has 0 bytes remaining, end the asynchronous call
                // and close
                if (read > 0)
                {
                    // write the bytes read to the file and increment the bytesRead
                    myRequestState.fileStream.Write(myRequestState.BufferRead, 0, read);
                    myRequestState.downloadedSize += read;

                    // Each callback starts the next read, so only one read is pending at a time
                    // and chunks reach the file in order.
                    responseStream.BeginRead(myRequestState.BufferRead, 0,
                        BUFFER_SIZE, new AsyncCallback(ReadCallBack), myRequestState);
                    // continue reading, until remaining bytes is 0
                }
                else
                {
                    myRequestState.fileStream.Flush();
                    myRequestState.fileStream.Close();
                    responseStream.Close();

                    myRequestState.allDone.Set();
                }

            }
            catch (WebException e)
            {
                Console.WriteLine("\nReadCallBack Exception raised!");
                Console.WriteLine("\nMessage:{0}", e.Message);
                Console.WriteLine("\nStatus:{0}", e.Status);
                if (myRequestState != null)
                {
                    myRequestState.error = true;
                    myRequestState.errorString = e.Message;
                    myRequestState.allDone.Set();
                }
            }
            catch (ObjectDisposedException)
            {
                // The streams were closed while a chunk was being handled, as happens on cancel.
                if (myRequestState != null)
                    myRequestState.allDone.Set();
            }
            catch (Exception e)
            {
                if (myRequestState != null)
                {
                    myRequestState.error = true;
                    myRequestState.errorString = e.Message;
                    myRequestState.allDone.Set();
                }
            }
        }

        public void CancelDownload()
        {
            // Abort only acts once StartSend has stored the request; called earlier, it does
            // nothing and the download continues.
            myRequestState.Abort();
        }
    }

    // holds the RequestState
    public class RequestState
    {
        // this will hold all the data retrieved from the server
        public StringBuilder requestData;
        // size of our buffer into which we read, may be any size you want
        private const int BUFFER_SIZE = 1024;

        public byte[] BufferRead;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream streamResponse;
        public FileStream fileStream;
        public int downloadedSize = 0;
        public int fileSize = -1;
        public bool error = false;
        public string errorString = "";
        public ManualResetEvent allDone;

        public RequestState(string destination, ManualResetEvent allDone)
        {
            BufferRead = new byte[BUFFER_SIZE];
            requestData = new StringBuilder("");
            request = null;
            error = false;
            errorString = "";
            this.allDone = allDone;
            streamResponse = null;
            // With an empty destination no file is opened, and fileStream stays null.
            if (destination != "")
                fileStream = new FileStream(destination, FileMode.Create);
        }

        public void Abort()
        {
            if (request != null)
            {
                request.Abort();
                // Setting the event here wakes StartSend without waiting for the callbacks. A
                // callback still in flight may then meet closed streams, which ReadCallBack
                // handles.
                allDone.Set();
            }
        }
    }
}
