using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Sellevan.Core.Utils;

public static class HttpHelpers
{
    /// <summary>
    /// A POST to baseUri carrying the fields as a form (application/x-www-form-urlencoded).
    /// </summary>
    public static HttpRequestMessage BuildHttpRequestMessage(string baseUri, IEnumerable<KeyValuePair<string, string>> fields)
    {
        return new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri)) { Content = new FormUrlEncodedContent(fields) };
    }
}
