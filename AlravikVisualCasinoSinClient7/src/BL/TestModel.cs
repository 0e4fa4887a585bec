/*
 * Sends a fixed local image file to the server's test upload route with a message in the path,
 * optionally path-encoded, and returns the result text.
 */
using GalnoBex.Json;
using GalnoBex.Web;
using System;
using System.IO;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class TestModel
    {
        internal static string Test(SinConnection2 sinConnection, string message, bool withEncoded)
        {

            string filename = @"C:\Users\jdoe\Documents\Alravik\Images\button logo print.png";
            JsonResult result = new JsonResult();
            // The stream stays open until the request returns and is disposed afterwards.
            using (FileStream fileStream = new FileStream(filename, FileMode.Open))
            {
                fileStream.Position = 0;

                string url = "/test/upload/:message";
                // Without encoding, the message goes into the path as is, so spaces or slashes
                // reach the server raw.
                if (withEncoded)
                {
                    url = url.Replace(":message", WebRequestHelper.UrlPathEncode(message));
                }
                else
                {
                    url = url.Replace(":message", message);
                }
     
                result = sinConnection.SendFileRequest( url, fileStream);
            }
            return result.result.ToString(); 
        }
    }
}
