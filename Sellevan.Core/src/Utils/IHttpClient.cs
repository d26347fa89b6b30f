/*
 * The two HTTP calls callers need, disposable so the client underneath can be released.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sellevan.Core.Utils;

public interface IHttpClient : IDisposable
{
    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);

    Task<Stream> GetStreamAsync(string requestUri);
}
