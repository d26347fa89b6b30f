namespace WelvoLio.ViewModels
{
    #region

    #pragma warning disable SA1649 // File name must match first type name
    using Newtonsoft.Json;

    #endregion

    /// <summary>
    /// License key json.
    /// </summary>
    public class LicenceKeyJson
    {
        /// <summary>
        /// gets or sets licenceKey.
        /// </summary>
        [JsonProperty("licencekey")]
        public string LicenceKey { get; set; }
    }
    #pragma warning restore SA1649 // File name must match first type name
}
