/*
 * Describes an enrollment database and reads or writes it through one endpoint path, using a POST
 * to save and a plain request to list. Both calls check the status for SUCCESS case-insensitively
 * and otherwise log the raw result at Debug level.
 */
using Alravik.VisualCasino.SinClient7;
using GalnoBex.Json;
using GalnoBex.Logging;
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class EnrollmentDatabase : IdObject
    {
        internal const string saveEnrollmentDatabasePage = "/api/v1/enrollment/databases";
        internal const string listEnrollmentDatabasePage = "/api/v1/enrollment/databases";

        public bool isActive = true;

        public string propertyId;
        public bool isPublic;
        public string name { get; set; }
        public string email { get; set; }

        /// <summary>
        /// On success only the id is taken from the response, read through a Photo deserialization,
        /// and stored on this instance.
        /// </summary>
        public JsonResult Save(SinConnection2 connection)
        {
            JsonResult jsonResult = connection.SendPostRequest(saveEnrollmentDatabasePage, this);

            if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                Photo result = jsonResult.result.ToString().ToObject<Photo>();
                this.id = result.id;
            }
            else
            {
                ApplicationLogs.AddLog(typeof(EnrollmentDatabase).Name, jsonResult.result.ToString(), Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return jsonResult;
        }

        /// <summary>
        /// The raw response is handed back through jsonResult, and on failure the returned list is
        /// empty.
        /// </summary>
        public static List<EnrollmentDatabase> GetList(SinConnection2 connection, out JsonResult jsonResult)
        {
            List<EnrollmentDatabase> results = new List<EnrollmentDatabase>();
            jsonResult = connection.SendRequest(listEnrollmentDatabasePage);

            if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                results = jsonResult.result.ToString().ToObject<List<EnrollmentDatabase>>();
            }
            else
            {
                ApplicationLogs.AddLog(typeof(EnrollmentDatabase).Name, jsonResult.result.ToString(), Microsoft.Extensions.Logging.LogLevel.Debug);
            }

            return results;
        }

    }
}
