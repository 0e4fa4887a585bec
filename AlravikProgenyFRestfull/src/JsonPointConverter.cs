/*
 * Reads a JSON array of objects with x and y fields and returns them as a Point array. The
 * converter only reads and never writes.
 */
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalnoBex.Json;

namespace Alravik.ProgenyFRestfull
{
	public class JsonPointConverter : JsonConverter
	{
        /// <summary>
        /// Returns true for any type, so which members use this converter depends only on where it
        /// is applied.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override Object ReadJson(JsonReader reader, Type objectType,
           Object existingValue, JsonSerializer serializer)
        {
            // Handle Array
            JArray jsonPoint = JArray.Load(reader);

            List<JsonPoint> points = new List<JsonPoint>();

            // Children<JObject>() yields only object items, so array items that are not objects
            // are skipped silently.
            foreach (var item in jsonPoint.Children<JObject>())
			{
                JsonPoint point = Json.ToObject<JsonPoint>(item.ToString());
                points.Add(point);
			}

            return JsonPoint.ToPoints(points.ToArray());
        }

        public override void WriteJson(JsonWriter writer, Object value,
            JsonSerializer serializer)
        {
            // Serializing any member that uses this converter throws.
            throw new NotSupportedException();
        }
    }
}
