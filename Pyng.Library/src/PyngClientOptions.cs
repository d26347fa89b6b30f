using System;
using Pyng.Library.Transport;

namespace Pyng.Library
{
    /// <summary>Construction-time options for <see cref="PyngClient"/>.</summary>
    public sealed class PyngClientOptions
    {
        public PyngClientOptions()
        {
            // These defaults apply when no options are passed to the client.
            Scheme = "https";
            BasePath = "cws/api";
            Timeout = HttpClientPyngTransport.DefaultTimeout;
            LogoutTimeout = TimeSpan.FromSeconds(3);
            LogoutOnDispose = true;
            // A newly built transport is given this policy at construction; a supplied transport
            // is not given it.
            CertificatePolicy = PyngCertificatePolicy.LoopbackOnly;
        }

        /// <summary>"https" (the default) or "http".</summary>
        public string Scheme { get; set; }

        /// <summary>The path placed ahead of every route.</summary>
        public string BasePath { get; set; }

        /// <summary>How long one HTTP request may take before it is abandoned.</summary>
        public TimeSpan Timeout { get; set; }

        /// <summary>How long <see cref="PyngClient.Dispose"/> may spend ending the session.</summary>
        public TimeSpan LogoutTimeout { get; set; }

        /// <summary>Whether disposing a client ends its session on the processor.</summary>
        public bool LogoutOnDispose { get; set; }

        /// <summary>Which TLS certificates a client will accept.</summary>
        public PyngCertificatePolicy CertificatePolicy { get; set; }

        internal PyngClientOptions Clone()
        {
            // A shallow copy is enough because every property is a string, value type or enum
            // value.
            return (PyngClientOptions)MemberwiseClone();
        }
    }
}
