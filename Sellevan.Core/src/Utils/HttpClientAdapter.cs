/*
 * Puts an HttpClient behind IHttpClient and passes each send and stream request straight through
 * to it.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sellevan.Core.Utils;

/// <summary>
/// IHttpClient over System.Net.Http.HttpClient. Disposing it disposes the wrapped client.
/// </summary>
public class HttpClientAdapter : IHttpClient
{
    private readonly HttpClient _httpClient;

    public HttpClientAdapter(HttpClient httpClient = null)
    {
        // Without an argument a new HttpClient is made; a client passed in is disposed along with
        // the adapter.
        _httpClient = httpClient ?? new HttpClient();
    }

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => _httpClient.SendAsync(request);

    public Task<Stream> GetStreamAsync(string requestUri) => _httpClient.GetStreamAsync(requestUri);

    public void Dispose() => _httpClient.Dispose();
}
