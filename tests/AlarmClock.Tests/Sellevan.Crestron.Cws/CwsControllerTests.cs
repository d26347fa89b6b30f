/*
 * Runs a CwsController on a loopback port and sends real HTTP requests to it through one shared
 * HttpClient. Loopback.SetPort chooses a free port under a lock, once per process, and stores it
 * in CWS_PORT. Each test instance then registers its handlers, starts the controller, and stops it
 * in Dispose. The tests cover route matching and groups, registration order, the CORS preflight
 * and the error page for a throwing handler.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using AlarmClock.Tests.BaseComponent;
using Sellevan.Crestron.Cws;
using Xunit;

namespace AlarmClock.Tests.Sellevan.Crestron.Cws
{
    public static class Loopback
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Points the port setting (CWS_PORT, read once per process) at a free port, unless a
        /// test has done so already; callers take URLs from the controller's BaseUrlIp.
        /// </summary>
        public static void SetPort()
        {
            lock (Gate)
            {
                if (Environment.GetEnvironmentVariable("CWS_PORT") != null) return;
                // Port 0 asks the system for a free port; the listener is stopped at once so that
                // the controller can bind that port.
                var socket = new TcpListener(IPAddress.Loopback, 0);
                socket.Start();
                Environment.SetEnvironmentVariable("CWS_PORT", ((IPEndPoint)socket.LocalEndpoint).Port.ToString());
                socket.Stop();
            }
        }

        /// <summary>
        /// One HttpClient is reused by every test rather than made per request.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient();
    }

    public class CwsControllerTests : IDisposable
    {
        private readonly CwsController _cws;
        private int _calls;

        public CwsControllerTests()
        {
            Loopback.SetPort();
            _cws = new CwsController("test" + Guid.NewGuid().ToString("N"), new ListLog());
            // Counts its calls so tests can prove it did not run, and echoes the method, content
            // type and body.
            _cws.RegisterHandler("items/{id}", (req, res) =>
            {
                _calls++;
                res.SetStatusCode(201);
                res.SetContentType("text/plain");
                res.AddHeader("X-Item", req.match.Groups["id"].Value);
                res.SetContent(req.HttpMethod + " " + req.ContentType + " " + req.GetContents());
            });
            // Registered after items/{id}, which also matches items/all, so this handler is never
            // reached.
            _cws.RegisterHandler("items/all", (req, res) => res.SetContent("never: the pattern above matches first"));
            // Throws on purpose, to produce the 500 page.
            _cws.RegisterHandler("boom", (req, res) => throw new InvalidOperationException("bad <thing>"));
            _cws.Start();
        }

        public void Dispose() => _cws.Stop();

        [Fact]
        public async Task MatchedRouteGetsGroupsAndCarriesBodyStatusTypeAndHeaders()
        {
            // items/all reaches the {id} handler with id "all".
            var reply = await Loopback.Http.PostAsync(_cws.BaseUrlIp + "items/all", new StringContent("hello", Encoding.UTF8, "text/x-test"));

            Assert.Equal(HttpStatusCode.Created, reply.StatusCode);
            Assert.Equal("text/plain", reply.Content.Headers.ContentType.MediaType);
            Assert.Equal("all", string.Join("", reply.Headers.GetValues("X-Item")));
            // The controller adds an open CORS origin header to a normal reply.
            Assert.Equal("*", string.Join("", reply.Headers.GetValues("Access-Control-Allow-Origin")));
            // The content type includes the charset that StringContent adds.
            Assert.Equal("POST text/x-test; charset=utf-8 hello", await reply.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task UnmatchedPathCallsNoHandler()
        {
            // The extra segment after the id keeps items/{id} from matching, so no handler runs.
            var reply = await Loopback.Http.GetAsync(_cws.BaseUrlIp + "items/1/more");
            // The server takes routes in any case, the controller's patterns do not: a not-found page.
            var upper = await Loopback.Http.GetAsync(_cws.BaseUrlIp + "ITEMS/1");

            Assert.Equal(0, _calls);
            Assert.False(reply.IsSuccessStatusCode);
            Assert.Equal(HttpStatusCode.NotFound, upper.StatusCode);
        }

        [Fact]
        public async Task OptionsAnswersThePreflightWithoutTheHandler()
        {
            // The controller answers OPTIONS itself; the call counter stays 0.
            var reply = await Loopback.Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, _cws.BaseUrlIp + "items/1"));

            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
            Assert.Contains("OPTIONS", string.Join(",", reply.Headers.GetValues("Access-Control-Allow-Methods")));
            // A Max-Age of 600 lets a browser cache the preflight for 600 seconds.
            Assert.Equal("600", string.Join("", reply.Headers.GetValues("Access-Control-Max-Age")));
            Assert.Equal(0, _calls);
        }

        [Fact]
        public async Task HandlerExceptionGivesTheHtmlErrorPage()
        {
            var reply = await Loopback.Http.GetAsync(_cws.BaseUrlIp + "boom");

            Assert.Equal(HttpStatusCode.InternalServerError, reply.StatusCode);
            Assert.Equal("<H1>Error 500 <span>Server Error</span></H1><P>The request could not be completed.</P>", await reply.Content.ReadAsStringAsync());
            // Unlike a normal reply, the error page carries no CORS origin header.
            Assert.False(reply.Headers.Contains("Access-Control-Allow-Origin"));
        }
    }
}
