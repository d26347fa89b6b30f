#region

using System;
using Sellevan.Licencing.Common.Models;
using WelvoLio;
using Newtonsoft.Json;

#endregion.

#pragma warning disable SA1402 // File may only contain a single type

/// <summary>
///     Summary License result request.
/// </summary>
public class Data
{
	/// <summary>
	/// Starts with an empty ProductWebComponents, so a fresh instance never serializes
	/// WebComponents as null. This type carries the same fields and JSON names as LicenceSummary.
	/// ProductData has no JsonProperty, so it goes out under its member name.
	/// </summary>
	public Data()
	{
        this.ProductWebComponents = new ProductWebComponents();
	}

    /// <summary>
    ///     Gets or sets a value indicating whether gets or sets  D Logging.
    /// </summary>
    [JsonProperty("Magic")]
    public bool Magic { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether pset.
    /// </summary>
    [JsonProperty("Pset")]
    public bool Pset { get; set; }

    /// <summary>
    ///     Gets or sets days since last check in.
    /// </summary>
    [JsonProperty("DaysSinceLastCheckIn")]
    public int DaysSinceLastCheckIn { get; set; }

    /// <summary>
    ///     Gets or sets dayswarning.
    /// </summary>
    [JsonProperty("LicenceWarning")]
    public int LicenceWarning { get; set; }

    /// <summary>
    ///     Gets or sets days until license expire, set magic to true to have a key in man mode take precidence over all values.
    /// </summary>
    [JsonProperty("DaysUntilLicenceExpire")]
    public int DaysUntilLicenceExpire { get; set; }

    /// <summary>
    ///     Gets or sets what type of license is stored here. 0=No, 1=Demo, 2=Permanent.
    /// </summary>
    [JsonProperty("LicenceType")]
    public int LicenceType { get; set; }

    /// <summary>
    ///     Gets or sets instance id.
    /// </summary>
    [JsonProperty("InstanceId")]
    public string InstanceId { get; set; }

    /// <summary>
    ///     Gets or sets product String.
    /// </summary>
    [JsonProperty("ProductId")]
    public string ProductId { get; set; }

    /// <summary>
    ///     Gets or sets a value indicating whether demo active.
    /// </summary>
    [JsonProperty("DemoActive")]
    public bool DemoActive { get; set; }

    /// <summary>
    ///     Gets or sets installation set.
    /// </summary>
    [JsonProperty("Iset")]
    public bool Iset { get; set; }

    /// <summary>
    ///     Gets or sets license key.
    /// </summary>
    [JsonProperty("LicenceKey")]
    public string LicenceKey { get; set; }

    /// <summary>
    ///     Gets or sets web components.
    /// </summary>
    [JsonProperty("WebComponents")]
    public ProductWebComponents ProductWebComponents { get; set; }
    /// <summary>
    /// Gets or sets product data.
    /// </summary>
    public VersionMessageViewModel ProductData { get; set; }
    /// <summary>
    /// Gets or sets the loaded version.
    /// </summary>
    [JsonProperty("LoadedVersion")]
    public string LoadedVersion { get; set; }

    /// <summary>
    ///     Gets or sets license expire.
    /// </summary>
    [JsonProperty("LicenceExpire")]
    public string LicenceExpire { get; set; }

    /// <summary>
    ///     Gets or sets license start.
    /// </summary>
    [JsonProperty("LicenceStart")]
    public string LicenceStart { get; set; }
}

/// <summary>
/// Holds the product's extra web page entries. It is placed in the licence summary under the
/// WebComponents name.
/// </summary>
public class ProductWebComponents
{
    /// <summary>
    /// ComponentList starts empty rather than null, so callers can add entries without checking for
    /// null.
    /// </summary>
    public ProductWebComponents()
    {
        this.ComponentList = new System.Collections.Generic.List<Component>();
    }

    /// <summary>
    /// This has no JsonProperty, so Newtonsoft writes it under its member name, DisplayLicence.
    /// </summary>
    public bool DisplayLicence { get; set; }

    [JsonProperty("ComponentList")]
    public System.Collections.Generic.List<Component> ComponentList{ get; set; }
}
#pragma warning restore SA1402 // File may only contain a single type
