/*
 * Response status values that Newtonsoft.Json writes as their names, not integers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Sellevan.Cws;

[JsonConverter(typeof(StringEnumConverter))]
public enum ApiStatus
{
    success, fail, error
}
