/*
 * Holds optional alert search filters and supplies the search endpoint and a copy operation to the
 * generic finder it extends. Each filter is nullable, defaults to null, and is left out of the
 * serialized JSON while null, so only the filters a caller sets are sent.
 */
using GalnoBex.Json;
using System.ComponentModel;

namespace Alravik.VisualCasino.SinClient7.BL.Finders
{
    public class AlertFinder : Finder<Alert>
    {
        /// <summary>
        /// Null means the alert number is not filtered on, and the same holds for each flag below.
        /// </summary>
        [DefaultValue(null)]
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? alertNumber { get; set; } = null!;

        [DefaultValue(null)]
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? sentOnly { get; set; } = null!;

        [DefaultValue(null)]
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? onlyPublished { get; set; } = null!;

        [DefaultValue(null)]
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? draftOnly { get; set; } = null!;

        [DefaultValue(null)]
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? readOnly { get; set; } = null!;

        [DefaultValue(null)]
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? newOnly { get; set; } = null!;

        protected override string getEndPoint()
        {
            return "/api/v1/alert/search";
        }
        /// <summary>
        /// Copies by serializing to JSON and reading the result back, so only serialized members
        /// carry over to the new finder.
        /// </summary>
        public override Finder<Alert> clone()
        {
            return Json.ToObject<AlertFinder>(Json.ToString(this), true)!;
        }

    }
}
