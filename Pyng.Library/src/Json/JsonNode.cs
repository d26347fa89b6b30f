using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pyng.Library.Json
{
    /// <summary>The kind of a JSON value; None stands for a token JSON has no name for.</summary>
    public enum JsonKind
    {
        None,
        Null,
        True,
        False,
        Number,
        String,
        Object,
        Array,
    }

    /// <summary>A read-only view of one parsed JSON value (Newtonsoft.Json does the parsing).</summary>
    public class JsonNode
    {
        private readonly JToken _token;

        internal JsonNode(JToken token, JsonKind kind)
        {
            _token = token;
            Kind = kind;
        }

        public JsonKind Kind { get; private set; }

        /// <summary>The value as JSON text.</summary>
        public string RawText { get { return _token.ToString(Formatting.None); } }

        /// <summary>A string as itself, a number or true/false as invariant text, null as null, an object or array as its JSON.</summary>
        public string AsText()
        {
            switch (Kind)
            {
                case JsonKind.Null: return null;
                case JsonKind.True: return "true";
                case JsonKind.False: return "false";
                case JsonKind.Object:
                case JsonKind.Array: return RawText;
                default:
                    JValue value = _token as JValue;
                    return value == null || value.Value == null ? RawText : Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            }
        }

        internal static JsonNode From(JToken token)
        {
            if (token == null) return null;
            switch (token.Type)
            {
                case JTokenType.Object: return new JsonObject((JObject)token);
                case JTokenType.Array: return new JsonArray((JArray)token);
                case JTokenType.Null: return new JsonNode(token, JsonKind.Null);
                case JTokenType.Boolean: return new JsonNode(token, (bool)token ? JsonKind.True : JsonKind.False);
                case JTokenType.Integer:
                case JTokenType.Float: return new JsonNode(token, JsonKind.Number);
                case JTokenType.String:
                case JTokenType.Date:
                case JTokenType.Guid:
                case JTokenType.Uri:
                case JTokenType.TimeSpan: return new JsonNode(token, JsonKind.String);
                default: return new JsonNode(token, JsonKind.None);
            }
        }
    }

    /// <summary>A JSON object. Members are found by exact name first, then by <see cref="NormaliseName"/>.</summary>
    public sealed class JsonObject : JsonNode
    {
        private readonly List<KeyValuePair<string, JsonNode>> _members = new List<KeyValuePair<string, JsonNode>>();

        internal JsonObject(JObject obj)
            : base(obj, JsonKind.Object)
        {
            foreach (JProperty property in obj.Properties())
                _members.Add(new KeyValuePair<string, JsonNode>(property.Name, From(property.Value)));
        }

        /// <summary>The members in document order.</summary>
        public IEnumerable<KeyValuePair<string, JsonNode>> Members { get { return _members; } }

        /// <summary>The member of that name, or null when there is none. A JSON null is a node of kind Null.</summary>
        public JsonNode Get(string name)
        {
            if (name == null) return null;
            foreach (KeyValuePair<string, JsonNode> member in _members)
                if (member.Key == name) return member.Value;
            string wanted = NormaliseName(name);
            foreach (KeyValuePair<string, JsonNode> member in _members)
                if (NormaliseName(member.Key) == wanted) return member.Value;
            return null;
        }

        /// <summary>Lower case letters and digits only, so "Door Status", "door_status" and "doorStatus" agree.</summary>
        public static string NormaliseName(string name)
        {
            if (name == null) return null;
            var builder = new StringBuilder(name.Length);
            foreach (char c in name)
                if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
            return builder.ToString();
        }
    }

    /// <summary>A JSON array.</summary>
    public sealed class JsonArray : JsonNode
    {
        private readonly List<JsonNode> _items = new List<JsonNode>();

        internal JsonArray(JArray array)
            : base(array, JsonKind.Array)
        {
            foreach (JToken item in array) _items.Add(From(item));
        }

        public IReadOnlyList<JsonNode> Items { get { return _items; } }
    }

    /// <summary>Parses JSON text through Newtonsoft.Json, reporting failure instead of throwing.</summary>
    public static class JsonParser
    {
        public static bool TryParse(string text, out JsonNode node, out string reason)
        {
            node = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                reason = "the body is empty";
                return false;
            }
            try
            {
                // Dates stay text, and anything after the first value is an error.
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                {
                    JToken token = JToken.ReadFrom(reader);
                    if (reader.Read()) throw new JsonReaderException("unexpected text after the JSON value");
                    node = JsonNode.From(token);
                }
                reason = null;
                return true;
            }
            catch (JsonException e)
            {
                reason = e.Message;
                return false;
            }
        }
    }
}
