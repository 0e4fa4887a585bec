/*
 * Models a response with command, code and result fields. The result field keeps the raw JSON of
 * an object or array as text, so it can later be parsed as face data or as a match list.
 * GetFaceData needs the image the coordinates refer to, because each face is completed by
 * FixAfterJson and cropped from that image.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Newtonsoft.Json;
using System.Drawing;
using Newtonsoft.Json.Linq;
using GalnoBex.Json;
using Alravik.FRInterfaces;

namespace Alravik.ProgenyFRestfull
{
	public class ProgenyResult
	{
		public string command = "";
		public string code = "";
		[JsonConverter(typeof(ProgenyResultConverter))]
		public string result;

		public List<IFaceData> GetFaceData(Image original)
		{
			List<IFaceData> faceDataList = new List<IFaceData>();

			try
			{
				// Throws unless result holds a JSON array; items that are not objects are skipped.
				JArray array = JArray.Parse(result);

				foreach (var item in array.Children<JObject>())
				{
					ProgenyFaceData faceData = Json.ToObject<ProgenyFaceData>(item.ToString());

					faceData.FixAfterJson(original);

					faceDataList.Add(faceData);
				}
			}
			catch (Exception e)
			{
				throw e;
			}

			return faceDataList;
		}

		public IFaceGalleryMatchList GetMatchList()
		{
			return Json.ToObject<ProgenyFaceGalleryMatchList>(result);
		}
	}

	public class ProgenyResultConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return true;
		}

		public override Object ReadJson(JsonReader reader, Type objectType,
		   Object existingValue, JsonSerializer serializer)
		{
			// Tries to read the value as an object first and, on failure, reads it as an array.
			// Either way it returns the value as JSON text.
			try
			{
				return JObject.Load(reader).ToString();
			}
			catch
			{
				return JArray.Load(reader).ToString();
			}
		}

		public override void WriteJson(JsonWriter writer, Object value,
			JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
}
