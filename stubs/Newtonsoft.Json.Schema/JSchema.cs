// Stand-in for the few Newtonsoft.Json.Schema members the core calls (that library may not be
// used here). Schemas are read with Newtonsoft.Json and validated by NJsonSchema; License only
// records the text it is given and checks nothing.
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

namespace Newtonsoft.Json.Schema
{
    public static class License
    {
        public static string RegisteredLicense { get; private set; }

        public static void RegisterLicense(string license) => RegisteredLicense = license;
    }

    public class JSchema
    {
        internal NJsonSchema.JsonSchema Schema { get; }

        private JSchema(NJsonSchema.JsonSchema schema) => Schema = schema;

        /// <summary>
        /// Reads a schema; the text may use single quotes and draft-3 "required": true on a
        /// property, which becomes the parent's "required" list.
        /// </summary>
        public static JSchema Parse(string json)
        {
            var token = JToken.Parse(json);
            MoveRequiredFlags(token);
            return new JSchema(NJsonSchema.JsonSchema.FromJsonAsync(token.ToString()).GetAwaiter().GetResult());
        }

        private static void MoveRequiredFlags(JToken token)
        {
            if (token is JObject obj)
            {
                if (obj["properties"] is JObject properties)
                {
                    foreach (var property in properties.Properties())
                    {
                        if (property.Value is JObject schema && schema["required"] is JValue flag && flag.Type == JTokenType.Boolean)
                        {
                            schema.Remove("required");
                            if (!(bool)flag) continue;
                            if (!(obj["required"] is JArray required))
                                obj["required"] = required = new JArray();
                            if (!required.Any(e => (string)e == property.Name))
                                required.Add(property.Name);
                        }
                    }
                }
                foreach (var child in obj.Properties().Select(e => e.Value).ToList())
                    MoveRequiredFlags(child);
            }
            else if (token is JArray array)
            {
                foreach (var child in array)
                    MoveRequiredFlags(child);
            }
        }
    }

    public class ValidationError
    {
        public string Message { get; set; }
    }

    public static class SchemaExtensions
    {
        public static bool IsValid(this JToken source, JSchema schema, out IList<ValidationError> errorMessages)
        {
            errorMessages = schema.Schema.Validate(source)
                .Select(e => new ValidationError { Message = e.ToString() })
                .ToList();
            return errorMessages.Count == 0;
        }
    }
}
