/*
 * Represents a comment on an alert and talks to the comment endpoints: GetCommentList fetches the
 * comments for a parent id, and AddComment fills a new instance, posts it through Save and
 * deserializes the server's reply.
 */
using GalnoBex.Logging;
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class AlertComment : IdObject
    {
        public string alert_id, user_id, user_full_name, display_name, display_duration, property_id, property_name, comment;

        /// <summary>
        /// Returns null both when the service answers NOT FOUND or NOTFOUND and when anything
        /// throws, so a null result does not tell which case occurred.
        /// </summary>
        public static List<AlertComment> GetCommentList(SinConnection2 connection, string ParentId)
        {
            List<AlertComment> list = new List<AlertComment>();
            try
            {
                string page = "/api/v1/alert/comment/list/:parentId".Replace(":parentId", ParentId);

                JsonResult jsonResult = connection.SendRequest(page);

                if (jsonResult.result.ToString() == "NOT FOUND" || jsonResult.result.ToString() == "NOTFOUND")
                {
                    return null;
                }

                list = jsonResult.ToObject<List<AlertComment>>(null);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("SinClient7.AlertComment", ex.Message + ":" + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                list = null;
            }
            return list;
        }

        public JsonResult Save(SinConnection2 connection)
        {
            JsonResult jsonResult = connection.SendPostRequest("/api/v1/alert/comment/save", this);

            return jsonResult;
        }

        /// <summary>
        /// The reply is deserialized whatever its status, so the returned object is whatever the
        /// server sent back.
        /// </summary>
        public static AlertComment AddComment(SinConnection2 connection, string alert_id, string user_id, string property_id, string comment)
        {
            AlertComment alertComment = new AlertComment();

            alertComment.comment = comment;
            alertComment.alert_id = alert_id;
            alertComment.user_id = user_id;
            alertComment.property_id = property_id;

            JsonResult jsonResult = alertComment.Save(connection);

            return GalnoBex.Json.Json.ToObject<AlertComment>(jsonResult.result.ToString());
        }

    }

}
