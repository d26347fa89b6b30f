/*
 * Defines JSend-style envelopes: a status with a data object, or a status with a message.
 * StringEnumConverter writes ApiStatus by member name, such as "success".
 */
namespace WelvoLio
{
    #region using

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    #endregion
    internal class JsendErrorResponse
    {
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("status")]
        internal ApiStatus Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    internal class JsendResponse
    {
        /// <summary>
        /// Json.NET serializes this internal property because it carries JsonProperty.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("status")]
        internal ApiStatus Status { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }
    }

    /// <summary>
    /// Member names are what StringEnumConverter writes, so renaming one changes the JSON status
    /// value.
    /// </summary>
    internal enum ApiStatus
    {
        success,
        fail,
        error
    }

    internal class AuthenticationPolicy
    {
        public bool Get { get; set; }

        public bool Post { get; set; }

        public bool Put { get; set; }

        public bool Delete { get; set; }

        public bool Patch { get; set; }

        public bool Options { get; set; }
    }
}
