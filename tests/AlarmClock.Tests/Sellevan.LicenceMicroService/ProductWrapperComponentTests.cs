/*
 * Hosts a ProductWrapperComponent on a loopback CwsController, with a LicencingServerClient whose
 * HTTP client is RefusingLicenceServer, then calls the component's routes over HTTP. The
 * constructor builds the client on a SQLite licence database in a temp directory. It then
 * constructs the component, whose routes then answer on the controller, starts the controller and
 * stores the component's base URL. Dispose stops the controller and removes the directory. Send
 * returns the status code together with the parsed JSON when the body starts with '{'. The tests
 * cover version, the refused key and the summary, deactivation, wrong methods, and log level
 * switching.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlarmClock.Tests.BaseComponent;
using AlarmClock.Tests.Sellevan.Crestron.Cws;
using Newtonsoft.Json.Linq;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Crestron.Cws;
using Sellevan.LicenceMicroService;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;
using Xunit;

namespace AlarmClock.Tests.Sellevan.LicenceMicroService
{
    public class ProductWrapperComponentTests : IDisposable
    {
        private readonly string _dir = TestFiles.TempDir();
        private readonly ListLog _log = new ListLog();
        private readonly CwsController _cws;
        private readonly string _api;

        public ProductWrapperComponentTests()
        {
            Loopback.SetPort();
            _cws = new CwsController("test" + Guid.NewGuid().ToString("N"), _log);
            var client = new LicencingServerClient(new RefusingLicenceServer(), "http://licence.invalid/", _log,
                new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(Path.Combine(_dir, "licence.db"))), "DOMAIN1", "SKU1");
            // The component is not kept in a field; constructing it before Start is what makes its
            // routes answer.
            new ProductWrapperComponent("inst1", "comp1", client, _cws, new RefusingLicenceServer(), _log,
                new ProductWebComponents(), _dir, _dir, "1.2.3");
            _cws.Start();
            // The routes sit under the component name and the id comp1.
            _api = _cws.BaseUrlIp + "SELLEVAN.ProductWrapper/comp1/";
        }

        public void Dispose()
        {
            _cws.Stop();
            // An IOException while deleting is ignored, so cleanup cannot fail the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private async Task<(HttpStatusCode, JObject)> Send(string method, string route, string body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), _api + route);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var reply = await Loopback.Http.SendAsync(request);
            string text = await reply.Content.ReadAsStringAsync();
            // A body that is not a JSON object gives null in place of the JObject.
            return (reply.StatusCode, text.StartsWith("{") ? JObject.Parse(text) : null);
        }

        /// <summary>
        /// The data object of the lcdlog route, which holds Enabled and LogTimerRunning.
        /// </summary>
        private async Task<JToken> LogState() => (await Send("GET", "lcdlog")).Item2["data"];

        [Fact]
        public async Task VersionNamesTheComponent()
        {
            var (status, json) = await Send("GET", "version");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("success", (string)json["status"]);
            Assert.Equal("SELLEVAN.ProductWrapper", (string)json["data"]["ComponentName"]);
        }

        [Fact]
        public async Task RefusedKeyLeavesNoActiveLicenceInTheSummary()
        {
            // The refusing server answers e002, and that answer comes back in the key reply.
            var (_, key) = await Send("POST", "licence/key", "{\"licencekey\": \"KEY-123\"}");
            var (status, summary) = await Send("GET", "licence/summary");

            Assert.Equal(("e002", "Invalid licence key", false), ((string)key["data"]["StatusCode"], (string)key["data"]["Message"], (bool)key["data"]["IsSuccess"]));
            Assert.Equal(HttpStatusCode.OK, status);
            var data = summary["data"];
            // With the key refused, Iset is false and 0 days remain; the ids and version are those
            // given to the constructor.
            Assert.Equal((false, 0, "inst1", "SKU1", "1.2.3"), ((bool)data["Iset"], (int)data["DaysUntilLicenceExpire"], (string)data["InstanceId"], (string)data["ProductId"], (string)data["LoadedVersion"]));
        }

        [Fact]
        public async Task DeactivateClearsTheKey()
        {
            await Send("POST", "licence/key", "{\"licencekey\": \"KEY-123\"}");
            var (status, json) = await Send("POST", "licence/deactivate");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("Deactivation Successful Licence key Cleared", (string)json["data"]);
            // After deactivation, the summary's LicenceKey is empty.
            Assert.Equal("", (string)(await Send("GET", "licence/summary")).Item2["data"]["LicenceKey"]);
        }

        [Theory]
        [InlineData("GET", "licence/deactivate")]
        [InlineData("GET", "lcdlog/start")]
        [InlineData("DELETE", "lcdlog")]
        public async Task WrongMethodGets405(string method, string route)
        {
            // Only the status is checked, since the body need not be JSON.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Send(method, route)).Item1);
        }

        [Fact]
        public async Task LoggingStartsAndStops()
        {
            await Send("POST", "lcdlog/start");
            // Enabled comes back as a LogEventLevel name.
            Assert.Equal(LogEventLevel.Debug, Enum.Parse(typeof(LogEventLevel), (string)(await LogState())["Enabled"]));

            await Send("POST", "lcdlog/stop");
            // Stop sets the shared log's level to Quiet.
            Assert.Equal(LogEventLevel.Quiet, _log.LogLevel);
        }

        [Fact]
        public async Task TimedLogPeriodEndsByItselfOrWhenCancelled()
        {
            await Send("POST", "lcdlog/period/0.0003"); // about one second
            Assert.Equal((LogEventLevel.Debug, true), (_log.LogLevel, (bool)(await LogState())["LogTimerRunning"]));
            // Polls up to 100 times at 100 ms, about ten seconds in all, for the timed period to
            // end logging by itself.
            for (int i = 0; i < 100 && _log.LogLevel != LogEventLevel.Quiet; i++) Thread.Sleep(100);
            Assert.Equal(LogEventLevel.Quiet, _log.LogLevel);

            // A longer period that is cancelled at once: the level must be Quiet again and the
            // timer stopped.
            await Send("POST", "lcdlog/period/2");
            await Send("POST", "lcdlog/period/cancel");
            Assert.Equal((LogEventLevel.Quiet, false), (_log.LogLevel, (bool)(await LogState())["LogTimerRunning"]));
        }

        [Fact]
        public void WebComponentIsInstalledFromTheEmbeddedResources()
        {
            // Only the first component of a process installs; let this one be the first.
            typeof(ProductWrapperComponent).GetField("_htmlComponentProductWrapperInstalled", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            string dir = Path.Combine(_dir, "install");
            // A null licence client and an unstarted controller are passed, because only the
            // install step is checked here.
            new ProductWrapperComponent("inst1", "comp2", null, new CwsController("unused", _log), new RefusingLicenceServer(), _log, new ProductWebComponents(), dir, dir, "1.2.3");

            // Files land under both the assets path and the Components path of the install
            // directory.
            Assert.True(File.Exists(Path.Combine(dir, "assets", "SELLEVAN.ProductWrapper", "SELLEVAN.ProductWrapper.version.json")));
            Assert.True(File.Exists(Path.Combine(dir, "Components", "SELLEVAN.ProductWrapper", "index.html")));
            Assert.Contains("licence/key", File.ReadAllText(Path.Combine(dir, "assets", "SELLEVAN.ProductWrapper", "index.html")));
        }

        /// <summary>Test double: a licence server that refuses every request; component downloads fail.</summary>
        private class RefusingLicenceServer : IHttpClient
        {
            /// <summary>
            /// Status 200 with an error array in the body: the refusal comes in the content, not in
            /// the status code.
            /// </summary>
            public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("[{\"status\":\"error\",\"status_code\":\"e002\",\"message\":\"Invalid licence key\"}]")
            });

            /// <summary>
            /// Throws as if no connection could be made, so component downloads fail.
            /// </summary>
            public Task<Stream> GetStreamAsync(string requestUri) => throw new HttpRequestException("No connection could be made.");

            public void Dispose() { }
        }
    }
}
