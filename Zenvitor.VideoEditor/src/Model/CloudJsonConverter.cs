using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// Reads a material (CloudItem) as the assets server sends it: "additional" may come as an
    /// empty array instead of an object, and "tags" as a comma-separated string instead of a list.
    /// </summary>
    public class CloudJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(CloudItem);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (!(token is JObject item))
            {
                return null;
            }
            if (item["additional"] != null && item["additional"].Type != JTokenType.Object)
            {
                item.Remove("additional");
            }
            if (item["tags"]?.Type == JTokenType.String)
            {
                item["tags"] = new JArray(((string)item["tags"])
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(tag => int.TryParse(tag.Trim(), out var id) ? id : (int?)null)
                    .Where(id => id != null)
                    .Select(id => id.Value));
            }
            else if (item["tags"] != null && item["tags"].Type != JTokenType.Array)
            {
                item.Remove("tags");
            }
            return item.ToObject<CloudItem>();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            JToken.FromObject(value).WriteTo(writer);
        }
    }
}
