using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// JSON values stored as BSON bytes (settings, job bodies, login provider options). BSON holds
    /// a document, so a value that is not an object is kept under "$value".
    /// </summary>
    public static class BsonExtensions
    {
        private const string ValueName = "$value";

        public static byte[] ToBson(this JToken token)
        {
            if (token == null)
            {
                return null;
            }
            var document = token as JObject ?? new JObject { [ValueName] = token };
            using var stream = new MemoryStream();
            using (var writer = new BsonDataWriter(stream))
            {
                document.WriteTo(writer);
            }
            return stream.ToArray();
        }

        public static JToken BsonToJToken(this byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            using var stream = new MemoryStream(data);
            using var reader = new BsonDataReader(stream) { DateTimeKindHandling = System.DateTimeKind.Utc };
            var document = JObject.Load(reader);
            return document.Count == 1 && document.TryGetValue(ValueName, out var value) ? value : document;
        }
    }
}
