/*
 * ReadJson loads the whole token. For integer or float tokens it turns the number into a string
 * that Json.ToDateTime reads as milliseconds after 1970-01-01, which gives a UTC DateTime.
 * WriteJson casts the value to DateTime and takes its milliseconds from Json.DateTimeToLong. It
 * then floors them, so 1500.7 becomes 1500.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace GalnoBex.Json
{
    /// <summary>
    /// Writes a DateTime as whole milliseconds since 1970-01-01. Reading converts only JSON number
    /// tokens; any other token gives null.
    /// </summary>
    public class DateToLongConverter : JsonConverter
    {
       

        public override bool CanConvert(Type objectType)
        {
            // Claims both long and DateTime types.
            return objectType == typeof(long) || objectType == typeof(DateTime);
        }


        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken t = JToken.Load(reader);
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
            {
                var x = t.ToObject<double>().ToString();
                return Json.ToDateTime(x);
            }

            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var date = (DateTime)value;
            double x = Json.DateTimeToLong(date);
            x = Math.Floor(x);
            serializer.Serialize(writer, x);
        }
    }
}
