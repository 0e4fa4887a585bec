/*
 * Runs a face-recognition search session on the server. StartFrSession opens the session, and
 * photos are uploaded into it as numbered frames. EndFrSession closes it, and GetResults then
 * fetches the match list, polling once a second while the server reports PENDING. The session id
 * returned by StartFrSession links every later call, and all calls go through the same
 * SinConnection2. TestFrSearch runs this whole sequence on a fixed set of local image files and
 * returns a timestamped text log of each step.
 */
using GalnoBex.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing.Imaging;

namespace Alravik.VisualCasino.SinClient7.BL
{
    /// <summary>
    /// One ranked match from a search result, filled from the server's JSON: rank, score, name, id,
    /// search date as a 64-bit number, and an untyped match object.
    /// </summary>
    public class FrMatch
    {
        public int rank;

        public float matchScore;
        public string matchName;
        public string matchId;
        public Int64 matchSearchDate;
        public object matchObject;
        /// <summary>
        /// Takes the id from the result's "session" binder and throws on an empty value, so callers
        /// get either a non-empty session id or an exception.
        /// </summary>
        public static string StartFrSession(SinConnection2 connection)
        {
            JsonResult jr = connection.SendRequest("/api/v1/fr/startSession");
            IdObject io = jr.GetResultIdBinder("session");
            string rVal = io.id;
            if (rVal.Length <= 0)
            {
                throw new Exception("Invalid Request");
            }
            return rVal;
        }

        /// <summary>
        /// Puts the session id into the path and returns the "sessionId" value from the response.
        /// An empty value throws.
        /// </summary>
        public static string EndFrSession(SinConnection2 connection, string sessionId)
        {
            JsonResult jr = connection.SendRequest("/api/v1/fr/endSession/:sessionId".Replace(":sessionId", sessionId));
            string rVal = jr.GetResultValue("sessionId");
            if (rVal.Length <= 0)
            {
                throw new Exception("Invalid Request");
            }
            return rVal;
        }


        /// <summary>
        /// Uploads the stream into the given session and frame under the fixed file name
        /// vc6Upload.png. It returns the id from the response's id binder.
        /// </summary>
        public static string SendFrSearchPhoto(SinConnection2 connection, string sessionId, string frameId, System.IO.Stream stream)
        {
            string address = "/api/v1/fr/uploadForFr/:sessionId/:frameId".Replace(":sessionId", sessionId).Replace(":frameId", frameId);
            return connection.SendFileRequest(address, "vc6Upload.png", stream).GetResultIdBinder().id;
        }

        /// <summary>
        /// Encodes the image as PNG into memory and rewinds to position 0. Image.Save leaves the
        /// stream at its end, so without the rewind the upload would read nothing.
        /// </summary>
        public static string SendFrSearchPhoto(SinConnection2 connection, string sessionId, string frameId, System.Drawing.Image image)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                return SendFrSearchPhoto(connection, sessionId, frameId, stream);
            }
        }

        /// <summary>
        /// While the status is PENDING, this sleeps one second and calls itself again. It returns
        /// only once the server reports another status, blocks the calling thread the whole time,
        /// and adds a stack frame per retry.
        /// </summary>
        public static List<FrMatch> GetResults(SinConnection2 connection, string sessionId)
        {
            JsonResult jr = connection.SendRequest("/api/v1/fr/listResultsRaw/:groupId".Replace(":groupId", sessionId));
            if (jr.status.Equals("PENDING", StringComparison.OrdinalIgnoreCase))
            {
                Thread.Sleep(1000);
                return GetResults(connection, sessionId);
            }
            return jr.ToObject<List<FrMatch>>(new List<FrMatch>());
        }

        /// <summary>
        /// With retryIfPending true, this behaves like the two-argument overload. With false, a
        /// PENDING status returns null at once and sets isPending to true, so the caller can poll
        /// on its own schedule. Otherwise isPending is false and the converted list is returned.
        /// </summary>
        public static List<FrMatch> GetResults(SinConnection2 connection, string sessionId, bool retryIfPending, out bool isPending)
        {
            JsonResult jr = connection.SendRequest("/api/v1/fr/listResultsRaw/:groupId".Replace(":groupId", sessionId));
            if (jr.status.Equals("PENDING", StringComparison.OrdinalIgnoreCase))
            {
                if (retryIfPending)
                {
                    Thread.Sleep(1000);
                    return GetResults(connection, sessionId, retryIfPending, out isPending);
                }
                else
                {
                    isPending = true;
                    return null;
                }
            }
            isPending = false;
            return jr.ToObject<List<FrMatch>>(new List<FrMatch>());
        }

        public static string TestFrSearch(SinConnection2 connection)
        {
            string rVal = DateTime.Now.ToString() + " Starting Session" + "\r\n";

            // StartFrSession throws on an empty session id, which ends the test before any file is
            // opened.
            string sessionId = FrMatch.StartFrSession(connection);
            rVal += DateTime.Now.ToString() + " Session ID: " + sessionId + "\r\n";

            List<string> fileSearch = new List<string>();
            fileSearch.Add("C:\\Users\\testuser\\Pictures\\_Faces\\PersonA.JPG");
            fileSearch.Add("C:\\Users\\testuser\\Pictures\\_Faces\\PersonB.bmp");
            fileSearch.Add("C:\\Users\\testuser\\Pictures\\_Faces\\PersonC.jpg");
            fileSearch.Add("C:\\Users\\testuser\\Pictures\\_Faces\\TestUser.png");
            // Frame ids start at 0 and go up by one per file, so the four files are sent as frames
            // 0 to 3.
            int frameId = 0;
            foreach (string file in fileSearch)
            {
                rVal += DateTime.Now.ToString() + " Sending File: " + file + "\r\n";
                string photoId = "";
                // Each file is opened read-only and closed as soon as its upload returns.
                using (System.IO.FileStream fs = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    photoId = FrMatch.SendFrSearchPhoto(connection, sessionId, frameId.ToString(), fs);
                }
                frameId++;
                rVal += DateTime.Now.ToString() + " Sent File: " + photoId + "\r\n";
            }
            
            rVal += DateTime.Now.ToString() + " Ending Session" + "\r\n";
            // The session is ended before results are requested; GetResults then waits out any
            // PENDING status.
            string endResult = FrMatch.EndFrSession(connection, sessionId);

            rVal += DateTime.Now.ToString() + " Ended Session: " + sessionId + ": " + endResult + "\r\n";

            rVal += DateTime.Now.ToString() + " Getting Matches" + "\r\n";
            List<FrMatch> results = FrMatch.GetResults(connection, sessionId);

            foreach (FrMatch matchResult in results)
            {
                rVal += DateTime.Now.ToString() + " Match Details: Rank: " + matchResult.rank.ToString() + ", Match Score: " + matchResult.matchScore.ToString() + ", Match Name: " + matchResult.matchName + "\r\n";
            }
            return rVal;
        }
    }
}
