using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Pyng.Library.Json;

namespace Pyng.Library.Models
{
    /// <summary>
    /// Reading helpers shared by the models. They all tolerate the fields being missing, null or the
    /// "wrong" type, and return null rather than throwing.
    /// </summary>
    internal static class Loose
    {
        /// <summary>
        /// Returns the first of the given names whose value is present and not a JSON null, so a
        /// null field falls through to the next spelling. Null for a null object or when no name
        /// matches.
        /// </summary>
        public static JsonNode Node(JsonObject json, params string[] names)
        {
            if (json == null) return null;
            foreach (string name in names)
            {
                JsonNode node = json.Get(name);
                if (node != null && node.Kind != JsonKind.Null) return node;
            }
            return null;
        }

        /// <summary>
        /// The tolerant way to read a leaf value: the first present field of the given names, as text.
        /// Null when none of the fields is present.
        /// </summary>
        public static string Text(JsonObject json, params string[] names)
        {
            JsonNode node = Node(json, names);
            return node == null ? null : node.AsText();
        }

        /// <summary>
        /// An object or array has no single number, so it gives null rather than parsing its text.
        /// </summary>
        public static int? Int(JsonObject json, params string[] names)
        {
            JsonNode node = Node(json, names);
            if (node == null || node.Kind == JsonKind.Object || node.Kind == JsonKind.Array) return null;
            return ParseInt(node.AsText());
        }

        /// <summary>
        /// Whole numbers only. "12" and "12.0" give 12, "1e3" gives 1000, while "12.5", text and
        /// values outside the Int32 range give null.
        /// </summary>
        public static int? ParseInt(string text)
        {
            if (String.IsNullOrEmpty(text)) return null;
            int whole;
            if (Int32.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
                return whole;

            // The decimal pass picks up integral values in float or exponent form that
            // Int32.TryParse turns down under NumberStyles.Integer.
            decimal dec;
            if (Decimal.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out dec) &&
                dec == Decimal.Truncate(dec) && dec >= Int32.MinValue && dec <= Int32.MaxValue)
                return (int)dec;

            return null;
        }

        /// <summary>
        /// Null when the field is missing or is not an array, so callers can tell "absent" from
        /// "empty". Null items are skipped, and an object item is given by its name, else its type,
        /// else its raw JSON.
        /// </summary>
        public static IReadOnlyList<string> Strings(JsonObject json, params string[] names)
        {
            JsonArray array = Node(json, names) as JsonArray;
            if (array == null) return null;

            var result = new List<string>();
            foreach (JsonNode item in array.Items)
            {
                if (item == null || item.Kind == JsonKind.Null) continue;
                JsonObject obj = item as JsonObject;
                if (obj != null)
                    result.Add(Text(obj, "name", "type") ?? obj.RawText);
                else
                    result.Add(item.AsText());
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// One shared empty list, handed out where a field is missing so callers never see null.
        /// </summary>
        public static IReadOnlyList<string> Empty
        {
            get { return NoStrings; }
        }

        private static readonly ReadOnlyCollection<string> NoStrings =
            new ReadOnlyCollection<string>(new string[0]);

        /// <summary>
        /// Every word list and switch case is matched against this normalised form, so they must be
        /// written in it; null stays null.
        /// </summary>
        public static string Normalise(string value)
        {
            return value == null ? null : JsonObject.NormaliseName(value);
        }

        /// <summary>
        /// Truthiness for states reported in several shapes: a JSON true or false is taken as it is,
        /// and any other leaf value is matched by its normalised text against the given words. Null
        /// when the node is missing, is an object or array, or matches neither list.
        /// </summary>
        public static bool? Flag(JsonNode node, string[] trueWords, string[] falseWords)
        {
            if (node == null) return null;

            if (node.Kind == JsonKind.True) return true;
            if (node.Kind == JsonKind.False) return false;
            if (node.Kind == JsonKind.Object || node.Kind == JsonKind.Array || node.Kind == JsonKind.Null)
                return null;

            return Flag(node.AsText(), trueWords, falseWords);
        }

        /// <summary>
        /// Null text, empty text and unlisted words all give null. The true list is checked first,
        /// so a word in both lists reads as true.
        /// </summary>
        public static bool? Flag(string text, string[] trueWords, string[] falseWords)
        {
            string word = Normalise(text);
            if (String.IsNullOrEmpty(word)) return null;
            if (Array.IndexOf(trueWords, word) >= 0) return true;
            if (Array.IndexOf(falseWords, word) >= 0) return false;
            return null;
        }

        /// <summary>
        /// Thermostat temperatures are sent and received as deci-units (tenths): 240 is 24. Returned in
        /// degrees, or null when the device did not report the field.
        /// </summary>
        public static decimal? Tenths(int? raw)
        {
            // Division in decimal keeps the tenth: 235 gives 23.5, and -5 gives -0.5.
            return raw == null ? (decimal?)null : (decimal)raw.Value / PyngTemperatureUnits.RawPerDegree;
        }

        /// <summary>Shade and light levels run 0 to 65535; this gives the level as a percentage
        /// rounded to one decimal place.</summary>
        public static decimal? Percent(int? raw)
        {
            if (raw == null) return null;
            // 32768 gives 50.0, 65535 gives 100.0 and 0 gives 0.0. Values outside the range are
            // not clamped, so 70000 gives 106.8.
            return Math.Round((decimal)raw.Value * 100 / PyngShade.MaxPosition, 1, MidpointRounding.AwayFromZero);
        }
    }
}
