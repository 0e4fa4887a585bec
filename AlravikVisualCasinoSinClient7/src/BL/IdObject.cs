/*
 * Base record for server objects. It holds an id, named references with case-insensitive lookup
 * and insert-or-update, an id list, an action string and several score fields. It also keeps a
 * last-update date that travels as a string but is stored as a DateTime. Photo and the lookup
 * types such as EyeColor and Gender inherit these fields and their JSON handling.
 */
using GalnoBex.Json;
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class IdObject
    {
        /// <summary>
        /// String values offered for the action property.
        /// </summary>
        public const string ACTION_INSERT = "INSERT";
        public const string ACTION_EXPORT = "EXPORT";
        public const string ACTION_REMOVE = "REMOVE";
        public const string ACTION_UPDATE = "UPDATE";

        public string id { get; set; }
        /// <summary>
        /// Both lists start empty rather than null, so FindReference can iterate a new object
        /// without a null check.
        /// </summary>
        public List<SimpleRef> references = new List<SimpleRef>();
        public List<string> idList = new List<string>();
        public string action { get; set; }

        /// <summary>
        /// NullValueHandling.Ignore makes Newtonsoft skip a JSON null for these value-type
        /// properties, so the numeric default stays in place.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual double mappedScore { get; set; }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual double textScore { get; set; }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual int sortScore { get; set; }
        [Newtonsoft.Json.JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public virtual float floatScore { get; set; }
        
      
        public bool isRead { get; set; }

        /// <summary>
        /// Serialized as text. The getter and setter convert through SinConnection2's date helpers,
        /// so lastUpdateDate_date holds the actual value and this property is a view of it.
        /// </summary>
        public string lastUpdateDate
        {
            get
            {
                return SinConnection2.DateTimeToString(this.lastUpdateDate_date);
            }
            set
            {
                lastUpdateDate_date = SinConnection2.StringToDateTime(value);
            }
        }

        [JsonIgnore]
        public DateTime lastUpdateDate_date;

        [Newtonsoft.Json.JsonIgnore]
        public string source;

        /// <summary>
        /// Returns the first reference whose name matches ignoring case, or null.
        /// </summary>
        public SimpleRef FindReference(string referenceName)
        {
            foreach (SimpleRef reference in this.references)
            {
                if (reference.name.Equals(referenceName, StringComparison.OrdinalIgnoreCase))
                {
                    return reference;
                }
            }
            return null;
        }

        /// <summary>
        /// Example: with a reference "Name"="a", calling UpdateReference("name", "b") sets that
        /// entry's value to "b" and keeps the name "Name". With no match, a new entry is appended.
        /// </summary>
        public SimpleRef UpdateReference(string referenceName, string value)
        {
            SimpleRef reference = this.FindReference(referenceName);
            if (reference == null)
            {
                reference = new SimpleRef(referenceName, value);
                this.references.Add(reference);
            }
            else
            {
                reference.value = value;
            }
            return reference;
        }

        public SimpleRef UpdateReference(SimpleRef reference)
        {
            return this.UpdateReference(reference.name, reference.value);
        }
    }
}
