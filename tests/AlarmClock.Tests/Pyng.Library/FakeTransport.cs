/*
 * A scripted IPyngTransport for PyngClient tests. Every request is recorded in order and answered
 * by the given function, with a default answer for login.
 */
using System;
using System.Collections.Generic;
using Pyng.Library;
using Pyng.Library.Transport;

namespace AlarmClock.Tests.Pyng.Library
{
    /// <summary>Answers each request through a function and records it. Login answers with "key-N" unless the function says otherwise.</summary>
    internal sealed class FakeTransport : IPyngTransport
    {
        private readonly Func<PyngHttpRequest, PyngHttpResponse> _answer;
        public readonly List<PyngHttpRequest> Requests = new List<PyngHttpRequest>();
        public bool Disposed;
        private int _logins;

        public FakeTransport(Func<PyngHttpRequest, PyngHttpResponse> answer) { _answer = answer; }

        public static PyngHttpResponse Json(string body, int status = 200) { return new PyngHttpResponse(status, body); }

        public PyngHttpResponse Send(PyngHttpRequest request)
        {
            Requests.Add(request);
            // If the function returns null for a login, the answer carries a counted key, so the
            // first such login gets key-1 and the next key-2.
            if (request.Url.EndsWith("/login")) return _answer(request) ?? Json("{\"AuthKey\":\"key-" + ++_logins + "\"}");
            return _answer(request);
        }

        /// <summary>
        /// Only sets the flag, so tests can check whether the client disposed a transport it was
        /// handed.
        /// </summary>
        public void Dispose() { Disposed = true; }

        public PyngClient Client() { return new PyngClient("localhost", "the-token", this); }
    }
}
