using System;
using System.Collections.Generic;
using System.IO;
using Pyng.Library.Json;

namespace Pyng.Library.Token
{
    /// <summary>
    /// Reads the REST API token from the processor's system configuration, a JSON file in which the
    /// token is the first non-empty text member whose name ends in "token" (e.g. "WebApiToken"),
    /// at any depth.
    /// </summary>
    public static class SystemConfigTokenReader
    {
        /// <summary>The token, or null when the file is missing, unreadable or holds none.</summary>
        public static string TryReadTokenFromFile(string path)
        {
            string token;
            Read(path, out token);
            return token;
        }

        /// <summary>Says why the file gives no token, or that it gives one.</summary>
        public static string DiagnoseFile(string path)
        {
            string token;
            return Read(path, out token);
        }

        private static string Read(string path, out string token)
        {
            token = null;
            if (string.IsNullOrEmpty(path)) return "no system configuration path was given";
            string text;
            try
            {
                if (!File.Exists(path)) return "no API token: " + path + " does not exist";
                text = File.ReadAllText(path);
            }
            catch (Exception e)
            {
                return "no API token: " + path + " cannot be read (" + e.Message + ")";
            }
            JsonNode root;
            string reason;
            if (!JsonParser.TryParse(text, out root, out reason)) return "no API token: " + path + " is not readable JSON (" + reason + ")";
            token = Find(root, 0);
            return token == null
                ? "no API token: " + path + " holds no token (is the web API enabled on the processor?)"
                : path + " holds an API token";
        }

        private static string Find(JsonNode node, int depth)
        {
            if (node == null || depth > 8) return null;
            JsonObject obj = node as JsonObject;
            if (obj != null)
            {
                foreach (KeyValuePair<string, JsonNode> member in obj.Members)
                {
                    if (member.Value != null && member.Value.Kind == JsonKind.String
                        && JsonObject.NormaliseName(member.Key).EndsWith("token", StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(member.Value.AsText()))
                        return member.Value.AsText().Trim();
                }
                foreach (KeyValuePair<string, JsonNode> member in obj.Members)
                {
                    string found = Find(member.Value, depth + 1);
                    if (found != null) return found;
                }
                return null;
            }
            JsonArray array = node as JsonArray;
            if (array == null) return null;
            foreach (JsonNode item in array.Items)
            {
                string found = Find(item, depth + 1);
                if (found != null) return found;
            }
            return null;
        }
    }
}
