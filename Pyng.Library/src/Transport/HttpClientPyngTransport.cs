/*
 * Sends one HTTP exchange per call over a single HttpClient, blocking the caller until the answer
 * comes or a per-request timeout runs out. Send wraps the asynchronous exchange and turns only its
 * own timeout into a failed response. The certificate policy is fixed when the handler is built.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pyng.Library.Transport
{
    /// <summary>The transport a client builds for itself: one HttpClient, with the certificate policy applied.</summary>
    public sealed class HttpClientPyngTransport : IPyngTransport
    {
        /// <summary>
        /// Not read by this class; a ready value for the constructor.
        /// </summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

        private readonly HttpClient _http;
        private readonly TimeSpan _timeout;

        public HttpClientPyngTransport(TimeSpan timeout, PyngCertificatePolicy policy)
        {
            _timeout = timeout;
            // No cookie container, so any session data travels only in the request's own headers.
            var handler = new HttpClientHandler { UseCookies = false };
            if (policy == PyngCertificatePolicy.LoopbackOnly)
                handler.ServerCertificateCustomValidationCallback = AcceptLoopback;
            // Each request gets its own timeout through a cancellation token.
            _http = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        public PyngHttpResponse Send(PyngHttpRequest request)
        {
            using (var cancel = new CancellationTokenSource(request.Timeout ?? _timeout))
            {
                try
                {
                    // ConfigureAwait(false) in SendAsync keeps its continuations off the blocked
                    // caller's context; network errors propagate as exceptions.
                    return SendAsync(request, cancel.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    return PyngHttpResponse.Failed("no answer within " + (request.Timeout ?? _timeout), true);
                }
            }
        }

        private async Task<PyngHttpResponse> SendAsync(PyngHttpRequest request, CancellationToken cancel)
        {
            using (var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url))
            {
                if (request.Body != null) message.Content = new StringContent(request.Body, Encoding.UTF8, request.ContentType ?? "application/json");
                foreach (KeyValuePair<string, string> header in request.Headers) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                using (HttpResponseMessage response = await _http.SendAsync(message, cancel).ConfigureAwait(false))
                {
                    // Every HTTP status, error ones included, comes back as a response with its
                    // body.
                    string body = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return new PyngHttpResponse((int)response.StatusCode, body, response.ReasonPhrase);
                }
            }
        }

        private static bool AcceptLoopback(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None) return true;
            string host = request.RequestUri.Host;
            IPAddress address;
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(host.Trim('[', ']'), out address) && IPAddress.IsLoopback(address));
        }

        public void Dispose()
        {
            // Also disposes the handler, which HttpClient owns here.
            _http.Dispose();
        }
    }
}
