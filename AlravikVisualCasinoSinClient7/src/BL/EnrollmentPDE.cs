/*
 * Describes a person enrolled in an enrollment database, with aliases, photos, physical traits and
 * name parts, and exchanges it with the enrollment endpoints. Save posts this object and keeps the
 * returned id, GetList fetches the entries of one database, and FromReferenceId fetches one entry
 * by its reference id. Query strings are completed by replacing each empty key= pair with the key
 * followed by its value. Failures are logged at Debug level with the raw result.
 */
using GalnoBex.Json;
using GalnoBex.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class EnrollmentPDE : IdObject
    {
        internal const string saveEnrollmentPDEPage = "/api/v1/enrollment";
        /// <summary>
        /// The database id is appended directly after the trailing equals sign.
        /// </summary>
        internal const string listEnrollmentPDEPage = "/api/v1/enrollment?enrollmentDatabaseId=";
        /// <summary>
        /// Both parameters are empty here and are filled by text replacement in FromReferenceId.
        /// </summary>
        internal const string getEnrollmentPDEByReferencePage = "/api/v1/enrollment/byReference?enrollmentDatabaseId=&referenceId=";
        
        public string referenceId;
        public List<Alias> aliases = new List<Alias>();
        public List<Photo> photos = new List<Photo>();

        public EnrollmentDatabase enrollmentDatabase;
        public string enrollmentDatabaseId;

        public Gender gender;
        public Race race;

        public EyeColor eyeColor;
        public HairColor hairColor;

        public string weight;
        public string height;

        public string description;

        /// <summary>
        /// Not serialized; it travels as text through dateOfBirth and stays at its default of
        /// MinValue until set.
        /// </summary>
        [JsonIgnore]
        public DateTime dateOfBirth_date;
        public string dateOfBirth
        {
            get
            {
                return SinConnection2.DateTimeToString(this.dateOfBirth_date);
            }
            set
            {
                this.dateOfBirth_date = SinConnection2.StringToDateTime(value);
            }
        }

        public string fullNameSort;
        public string name, suffix, prefix, firstName, middleName, lastName;

        public bool refusal = false;

        /// <summary>
        /// As with EnrollmentDatabase, only the id is read from the success response.
        /// </summary>
        public JsonResult Save(SinConnection2 connection)
        {
            JsonResult jsonResult = connection.SendPostRequest(saveEnrollmentPDEPage, this);

            if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                Photo result = jsonResult.result.ToString().ToObject<Photo>();
                this.id = result.id;
            }
            else
            {
                ApplicationLogs.AddLog(typeof(EnrollmentPDE).Name, jsonResult.result.ToString(), Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return jsonResult;
        }

        /// <summary>
        /// Returns an empty list when the status is not SUCCESS, and the raw response always comes
        /// back through jsonResult.
        /// </summary>
        public static List<EnrollmentPDE> GetList(SinConnection2 connection, EnrollmentDatabase enrollmentDatabase, out JsonResult jsonResult)
        {
            List<EnrollmentPDE> results = new List<EnrollmentPDE>();
            jsonResult = connection.SendRequest(listEnrollmentPDEPage+enrollmentDatabase.id);

            if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                results = jsonResult.result.ToString().ToObject<List<EnrollmentPDE>>();
            }
            else
            {
                ApplicationLogs.AddLog(typeof(EnrollmentPDE).Name, jsonResult.result.ToString(), Microsoft.Extensions.Logging.LogLevel.Debug);
            }

            return results;
        }

        /// <summary>
        /// Fills both query values, so database D1 and reference R9 give
        /// byReference?enrollmentDatabaseId=D1&amp;referenceId=R9. On failure it returns a blank
        /// new instance, or null when nullIfEmpty is true.
        /// </summary>
        public static EnrollmentPDE FromReferenceId(SinConnection2 sinConnection, EnrollmentDatabase enrollmentDatabase, string referenceId, bool nullIfEmpty)
        {
            EnrollmentPDE result = new EnrollmentPDE();

            String page = getEnrollmentPDEByReferencePage;
            page = page.Replace("enrollmentDatabaseId=", "enrollmentDatabaseId=" + enrollmentDatabase.id);
            page = page.Replace("referenceId=", "referenceId=" + referenceId);
            JsonResult jsonResult = sinConnection.SendRequest(page);
            if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                result = jsonResult.result.ToString().ToObject<EnrollmentPDE>();
            }
            else
            {
                if (nullIfEmpty)
                {
                    result = null;
                }
                ApplicationLogs.AddLog(typeof(EnrollmentPDE).Name, jsonResult.result.ToString(), Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return result;
        }

    }
}
