/*
 * Static JSON helpers built on Newtonsoft.Json. GetSettings makes serializer settings that mark
 * every error as handled and ignore unknown members, and can let the contract resolver see
 * non-public members. The ToString and ToObject overloads pass those settings to JsonConvert. The
 * date helpers convert between DateTime and milliseconds after 1970-01-01, and DateToLongConverter
 * uses them in both directions. JsonObject is a JObject subclass with an empty constructor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace GalnoBex.Json
{
    public static class Json
    {
        public static StringBuilder CreateJsonArraySample()
        {
            StringBuilder sb = new StringBuilder();
            // Disposing the writer closes it and its StringWriter, so every value is in sb before
            // sb is returned.
            using (JsonTextWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {

            
            writer.WriteStartArray();
            writer.WriteStartObject();
            writer.WritePropertyName("name");
            writer.WriteValue("testing Name");
            writer.WritePropertyName("value");
            writer.WriteValue("testing value");
            writer.WriteEndObject();            
            writer.WriteStartObject();
            writer.WritePropertyName("name");
            writer.WriteValue("testing Name2");
            writer.WritePropertyName("value");
            writer.WriteValue("testing value2");
            writer.WriteEndObject();            
            writer.WriteEndArray();
            }

            return sb;
        }


        public static JsonSerializerSettings GetNonPublicSettings()
        {
            return GetSettings(true);
        }

        public static JsonSerializerSettings GetSettings()
        {
            return GetSettings(false);
        }

        public static JsonSerializerSettings GetSettings(bool includePrivate)
        {            
            // Marking each error handled makes a bad member get skipped instead of making the
            // whole call throw, so a result can be partial without any exception.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Error = (sender, args) => { args.ErrorContext.Handled = true; },
                MissingMemberHandling = MissingMemberHandling.Ignore
            };

            DefaultContractResolver contractResolver = new DefaultContractResolver();
            if (includePrivate)
            {
                // Adding NonPublic to the search flags lets private members serialize and
                // deserialize too.
                contractResolver.DefaultMembersSearchFlags |= System.Reflection.BindingFlags.NonPublic;

            }
            settings.ContractResolver = contractResolver;
            return settings;
        }
        public static string ToString(object obj)
        {
            return ToString(obj, false);
        }
        public static string ToString(object obj, bool includePrivate)
        {
            if (includePrivate)
            {
                return JsonConvert.SerializeObject(obj, GetNonPublicSettings());
            }
            return JsonConvert.SerializeObject(obj, GetSettings());

        }

        public static string ToString(object obj, JsonSerializerSettings settings)
        {
            
            return  JsonConvert.SerializeObject(obj, settings);
        }

        public static T ToObject<T>(this string jsonString)
        {
            return ToObject<T>(jsonString, false);        
        }
        public static T ToObject<T>(string jsonString, bool includePrivate)
        {
            if (includePrivate)
            {
                return JsonConvert.DeserializeObject<T>(jsonString, GetNonPublicSettings());
            }
            // Uses the same error and missing-member handling as GetSettings, but with the default
            // contract resolver.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Error = (sender, args) => { args.ErrorContext.Handled = true; },
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            return JsonConvert.DeserializeObject<T>(jsonString, settings);
        }


        public static double DateTimeToLong(DateTime date)
        {
            var origin = new DateTime(1970, 1, 1, 0, 0, 0);
            // Subtract ignores DateTimeKind, so a local time is counted as if it were UTC. Dates
            // before 1970 give negative values.
            return date.Subtract(origin).TotalMilliseconds;
        }

        public static string DateTimeToString(DateTime date)
        {
            return DateTimeToLong(date).ToString();
        }


        public static DateTime ToDateTime(string jsonDate)
        {
            try
            {
                
                DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                double val = 0;
                // Longer strings are read as 13 characters from index 6, so
                // "/Date(1500000000000)/" gives 1500000000000. Strings of up to 13 characters are
                // parsed whole.
                if (jsonDate.Length > 13)
                {
                    val = Convert.ToDouble(jsonDate.Substring(6, 13));
                }
                else
                if (jsonDate.Length <= 13)
                {
                    val = Convert.ToDouble(jsonDate);
                }

                return origin.AddMilliseconds(val);
            }

            catch 
            {
                // Any failure, including a null string, falls back to DateTime.Parse, which may
                // throw in turn.
                return DateTime.Parse(jsonDate);  
            }
        }
    }


    public class JsonObject : JObject
    {
        public JsonObject()
        {

        }
    }



}
