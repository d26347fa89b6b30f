using System;
using System.Collections.Generic;

namespace Pyng.Library.Transport
{
    /// <summary>Sends one HTTP exchange for <see cref="PyngClient"/>. Tests hand in their own.</summary>
    public interface IPyngTransport : IDisposable
    {
        PyngHttpResponse Send(PyngHttpRequest request);
    }

    /// <summary>Which TLS certificates a client will accept.</summary>
    public enum PyngCertificatePolicy
    {
        /// <summary>Only certificates the system trusts.</summary>
        SystemTrust,
        /// <summary>Any certificate from a loopback host (the processor's own self-signed one), the system's trust elsewhere.</summary>
        LoopbackOnly,
    }

    public sealed class PyngHttpRequest
    {
        public PyngHttpRequest(string method, string url)
        {
            Method = method;
            Url = url;
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string Method { get; private set; }
        public string Url { get; private set; }
        public IDictionary<string, string> Headers { get; private set; }
        public string Body { get; set; }
        public string ContentType { get; set; }

        /// <summary>Null leaves the transport's own timeout in force.</summary>
        public TimeSpan? Timeout { get; set; }
    }

    public sealed class PyngHttpResponse
    {
        public PyngHttpResponse(int statusCode, string body, string reasonPhrase = null)
        {
            StatusCode = statusCode;
            Body = body;
            ReasonPhrase = reasonPhrase;
        }

        private PyngHttpResponse() { }

        /// <summary>A response for an exchange that never got an HTTP answer.</summary>
        public static PyngHttpResponse Failed(string error, bool timedOut)
        {
            return new PyngHttpResponse { IsTransportFailure = true, TransportError = error, TimedOut = timedOut };
        }

        public int StatusCode { get; private set; }
        public string ReasonPhrase { get; private set; }
        public string Body { get; private set; }
        public bool IsTransportFailure { get; private set; }
        public string TransportError { get; private set; }
        public bool TimedOut { get; private set; }
        public bool IsSuccessStatus { get { return !IsTransportFailure && StatusCode >= 200 && StatusCode <= 299; } }
    }
}
