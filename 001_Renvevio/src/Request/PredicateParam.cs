using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// One filter condition of a query request: a field (its name or id), an operation, a value
    /// and the value's type code.
    /// </summary>
    public class PredicateParam
    {
        public PredicateParam(string expression, PredicateOperation operation, string value, int? identifier, int type = 0)
        {
            Expression = expression;
            Operation = operation;
            Value = value;
            Identifier = identifier;
            Type = type;
        }

        public string Expression { get; }

        public PredicateOperation Operation { get; private set; }

        public string Value { get; }

        /// <summary>
        /// The field id when Expression is a number, otherwise null.
        /// </summary>
        public int? Identifier { get; }

        public int Type { get; }

        public PredicateParam WithOperation(PredicateOperation operation)
        {
            Operation = operation;
            return this;
        }

        /// <summary>
        /// Parses a filter such as [{"id":3,"op":"equals","v":"abc","t":1}]: "id" is the field,
        /// "op" the operation, "v" the value and "t" the value's type code. Several arrays or
        /// objects may be joined with commas. Text that is not JSON gives one free-text condition
        /// with an empty Expression and no Identifier. Blank input gives an empty list.
        /// </summary>
        public static List<PredicateParam> Parse(string input)
        {
            var query = new List<PredicateParam>();
            if (string.IsNullOrWhiteSpace(input))
            {
                return query;
            }

            var text = input.Trim();
            var token = TryParseJson(text) ?? TryParseJson("[" + text + "]");
            if (token is JArray || token is JObject)
            {
                AddConditions(query, token);
            }
            else
            {
                query.Add(new PredicateParam(string.Empty, PredicateOperation.Like, text, null));
            }

            return query;
        }

        private static JToken TryParseJson(string text)
        {
            // Dates and decimals are kept as written, so a value reads back as the text sent.
            using var reader = new JsonTextReader(new StringReader(text))
            {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal
            };
            try
            {
                var token = JToken.ReadFrom(reader);
                return reader.Read() ? null : token;
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }

        private static void AddConditions(List<PredicateParam> query, JToken token)
        {
            if (token is JArray array)
            {
                foreach (var item in array)
                {
                    AddConditions(query, item);
                }
            }
            else if (token is JObject item)
            {
                var name = ValueOf(item["id"]) ?? string.Empty;
                int? identifier = int.TryParse(name, out var id) ? (int?)id : null;
                var type = item["t"] is JValue t && int.TryParse(ValueOf(t), out var code) ? code : 0;
                query.Add(new PredicateParam(name, ParseOperation(ValueOf(item["op"])), ValueOf(item["v"]), identifier, type));
            }
            else if (token is JValue value && value.Type != JTokenType.Null)
            {
                query.Add(new PredicateParam(string.Empty, PredicateOperation.Like, ValueOf(value), null));
            }
        }

        private static string ValueOf(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            return token is JValue value ? Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture) : token.ToString(Formatting.None);
        }

        /// <summary>
        /// Accepts an operation's name in any case, and the short names clients send ("equals",
        /// "noequals"). Anything else, or no operation, means equal.
        /// </summary>
        private static PredicateOperation ParseOperation(string op)
        {
            var name = op?.Trim().ToLowerInvariant() switch
            {
                "equals" => nameof(PredicateOperation.Equal),
                "noequals" => nameof(PredicateOperation.NotEqual),
                _ => op?.Trim()
            };

            return Enum.TryParse<PredicateOperation>(name, true, out var operation) && Enum.IsDefined(typeof(PredicateOperation), operation)
                ? operation
                : PredicateOperation.Equal;
        }
    }
}
