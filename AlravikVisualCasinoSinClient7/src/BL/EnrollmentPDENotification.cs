/*
 * Represents a match notification produced for an enrollment database, with its matches, trigger
 * photos, status fields and acknowledgement flag. FromReferenceId fetches notifications for one
 * reference id, or for the whole database through GetList with an empty reference. The request
 * always states whether acknowledged notifications are included. Acknowledged sends this
 * notification's acknowledgement state, and RunTest calls the test route for a database. Every
 * call builds its route by text replacement on a constant and logs the raw result at Debug level
 * when the status is not SUCCESS.
 */
using Alravik.VisualCasino.SinClient7;
using GalnoBex.Json;
using GalnoBex.Logging;
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class EnrollmentPDENotification : IdObject
    {
        internal const string getEnrollmentPDENotificationByReferencePage = "/api/v1/enrollment/notification?enrollmentDatabaseId=&referenceId=";
        /// <summary>
        /// The template has three slots: the :id path segment and two empty query values.
        /// </summary>
        internal const string acknowldedgeEnrollmentPDENotificationPage = "/api/v1/enrollment/notification/:id?enrollmentDatabaseId=&acknowledge=";
        internal const string testPage = "/api/v1/enrollment/test/:enrollmentDatabaseId";

        public Dictionary<string, NotificationBinder> notifications = new Dictionary<string, NotificationBinder>();
        public Dictionary<string, EnrollmentPDEMatchBinder> matches = new Dictionary<string, EnrollmentPDEMatchBinder>();
        public List<Photo> triggerPhotos = new List<Photo>();
        public string frResultId;
        public EnrollmentDatabase enrollmentDatabase;
        public string enrollmentDatabaseId;
        public string searchStatus;
        public string error;
        public string notificationStatus;
        public string notificationError;
        public string triggerEnrollmentPDEId;
        public string triggerSuspectId;
        public string triggerName;
        public float topScore;
        public bool acknowledged;
        public int matchCount;

        /// <summary>
        /// Fills in the id, this notification's enrollmentDatabaseId and the flag in lowercase,
        /// because bool.ToString yields True or False; on success the id is re-read from the
        /// response.
        /// </summary>
        public JsonResult Acknowledged(SinConnection2 connection, bool acknowledged)
        {
            string page = acknowldedgeEnrollmentPDENotificationPage;
            page = page.Replace(":id", id);
            page = page.Replace("enrollmentDatabaseId=", "enrollmentDatabaseId=" + enrollmentDatabaseId);
            page = page.Replace("acknowledge=", "acknowledge=" + acknowledged.ToString().ToLower());
            JsonResult jsonResult = connection.SendRequest(page);

            if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                Photo result = jsonResult.result.ToString().ToObject<Photo>();
                this.id = result.id;
            }
            else
            {
                ApplicationLogs.AddLog(typeof(EnrollmentPDENotification).Name, jsonResult.result.ToString(), Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return jsonResult;
        }


        /// <summary>
        /// Passes an empty reference id with nullIfEmpty false, so a failure yields an empty list
        /// rather than null.
        /// </summary>
        public static List<EnrollmentPDENotification> GetList(SinConnection2 connection, EnrollmentDatabase enrollmentDatabase, bool includeAcknowledged, out JsonResult jsonResult)
        {
            return FromReferenceId(connection, enrollmentDatabase, "", includeAcknowledged, false, out jsonResult);
        }

        /// <summary>
        /// The includeAcknowledged parameter is always appended, so database D1, an empty reference
        /// and false give
        /// notification?enrollmentDatabaseId=D1&amp;referenceId=&amp;includeAcknowledged=false. On
        /// failure the list is empty, or null when nullIfEmpty is true.
        /// </summary>
        public static List<EnrollmentPDENotification> FromReferenceId(SinConnection2 sinConnection, EnrollmentDatabase enrollmentDatabase, string referenceId, bool includeAcknowledged, bool nullIfEmpty, out JsonResult jsonResult)
        {

            List<EnrollmentPDENotification> results = new List<EnrollmentPDENotification>();

            String page = getEnrollmentPDENotificationByReferencePage;
            page = page.Replace("enrollmentDatabaseId=", "enrollmentDatabaseId=" + enrollmentDatabase.id);
            page = page.Replace("referenceId=", "referenceId=" + referenceId);
            if (includeAcknowledged)
            {
                page = page + "&includeAcknowledged=true";
            }
            else
            {
                page = page + "&includeAcknowledged=false";
            }
            jsonResult = sinConnection.SendRequest(page);
            if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                results = jsonResult.result.ToString().ToObject<List<EnrollmentPDENotification>>();
            }
            else
            {
                if (nullIfEmpty)
                {
                    results = null;
                }
                ApplicationLogs.AddLog(typeof(EnrollmentPDENotification).Name, jsonResult.result.ToString(), Microsoft.Extensions.Logging.LogLevel.Debug);
            }

            return results;
        }

        /// <summary>
        /// Returns nothing; a status other than SUCCESS is only logged.
        /// </summary>
        public static void RunTest(SinConnection2 pdeConnection, EnrollmentDatabase enrollmentDatabase)
        {
            String page = testPage;
            page = page.Replace(":enrollmentDatabaseId", enrollmentDatabase.id);
            JsonResult jsonResult = pdeConnection.SendRequest(page);
            if (!jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                ApplicationLogs.AddLog("EnrollmentPDENotification.RunTest", jsonResult.result.ToString(), Microsoft.Extensions.Logging.LogLevel.Debug);
            }
        }

    }
}
