/*
 * Envelope pairing an ApiStatus with any payload, serialized under "status" and "data".
 */
using Newtonsoft.Json;

namespace Sellevan.Cws;

public class JsendResponse
{

    [JsonProperty("status")]
    public ApiStatus Status { get; set; }

    [JsonProperty("data")]
    public object Data { get; set; }
}
