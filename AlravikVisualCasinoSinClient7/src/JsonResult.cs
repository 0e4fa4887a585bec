/*
 * Models the reply envelope the server sends: a status string, a description, a free-form result
 * payload and the paging counters total, start and limit. FromJson never throws, because a body
 * that cannot be parsed becomes an EXCEPTION result that carries the error text and the raw input.
 * Callers test IsSuccess, IsPending or IsFail, then take the payload out through ToObject or the
 * result accessors, which turn result back into JSON text and parse it again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Alravik.VisualCasino.SinClient7.BL;

using GalnoBex.Json;
using GalnoBex.Logging;

namespace Alravik.VisualCasino.SinClient7
{
    public class JsonResult
    {
        public const string STATUS_ERROR = "ERROR";
        public const string STATUS_SUCCESS = "SUCCESS";
        public const string STATUS_PENDING = "PENDING";
        public const string STATUS_EXCEPTION = "EXCEPTION";
        public const string STATUS_UNKNOWN = "UNKNOWN";

        /// <summary>
        /// An instance made with new starts out as SUCCESS.
        /// </summary>
        public string status = STATUS_SUCCESS;
        public string description = "";
        public object result;
        public object unknownDataWarning;
        public long total;
        public long start;
        public long limit;

        /// <summary>
        /// Left out of serialization. It holds the raw text only when FromJson parsed it
        /// successfully.
        /// </summary>
        [JsonIgnore]
        public string FullResponse;

        public string GetResultValue(string propertyName)
        {
            // Assumes result is a JObject, so any other payload type makes this cast throw. A
            // missing property yields an empty string instead.
            JToken jToken = ((JObject)result).GetValue(propertyName);
            if (jToken != null)
            {
                return jToken.Value<string>();
            }
            return "";
        }

        public static JsonResult FromJson(string json)
        {
            try
            {
                JsonResult results = Json.ToObject<JsonResult>(json);
                results.FullResponse = json;
                return results;
            }
            catch (System.Exception e)
            {
                JsonResult jsonResult = new JsonResult();
                jsonResult.status = STATUS_EXCEPTION;
                // The raw json is appended so that the failing body can still be read from result
                // afterwards.
                jsonResult.result = "Exception Converting to JsonResult: " + e.Message + " : " + e.StackTrace + ": " + json;
                return jsonResult;
            }
        }

        internal IdObject GetResultIdBinder()
        {
            return Json.ToObject<IdObject>(((JObject)result).ToString());
        }
        internal IdObject GetResultIdBinder(string propertyName)
        {
            return Json.ToObject<IdObject>(((JObject)result).GetValue(propertyName).ToString());
        }

        public bool IsSuccess()
        {
            return STATUS_SUCCESS.Equals(status, System.StringComparison.InvariantCultureIgnoreCase);
        }

        public bool IsPending()
        {
            return STATUS_PENDING.Equals(status, System.StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Anything other than SUCCESS or PENDING, compared case-insensitively, counts as failure.
        /// That includes EXCEPTION, ERROR, UNKNOWN and a null status.
        /// </summary>
        public bool IsFail()
        {
            return !IsSuccess() && !IsPending();
        }

        public T ToObject<T>(T defaultIfError)
        {
            return ToObject<T>(false, defaultIfError);
        }

        public T ToObject<T>(bool includePrivate, T defaultIfError)
        {
            try
            {
                // Round-trips through text: result is printed back to JSON and parsed as T. Any
                // exception, including the one from a null result, is logged at debug level and
                // defaultIfError is returned.
                return Json.ToObject<T>(result.ToString(), includePrivate);
            }
            catch (System.Exception e)
            {
                GalnoBex.Logging.ApplicationLogs.AddLog("JsonResult", e.Message + ": " + e.StackTrace + ":" + ToString(), Microsoft.Extensions.Logging.LogLevel.Debug);
                return defaultIfError;
            }
        }

        public override string ToString()
        {
            return Json.ToString(this);
        }
    }
}
