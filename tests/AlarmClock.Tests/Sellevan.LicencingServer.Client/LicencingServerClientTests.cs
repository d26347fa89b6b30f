/*
 * Drives the licencing client against an in-memory server double that records each posted form and
 * answers with a configurable JSON string, refusing by default. Each test instance gets its own
 * temp SQLite file through one store factory. Clients made by NewClient are kept so that Dispose
 * can dispose them before the file is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common;
using Sellevan.LicencingServer.Client;
using AlarmClock.Tests.BaseComponent;
using Xunit;

namespace AlarmClock.Tests.Sellevan.LicencingServer.Client
{
    public class LicencingServerClientTests : IDisposable
    {
        /// <summary>
        /// This is the default reply: a one-element JSON array carrying an error status, code and
        /// message.
        /// </summary>
        private const string Refusal = "[{\"status\":\"error\",\"status_code\":\"e002\",\"message\":\"Invalid licence key\"}]";
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly LicenceServerDouble _server = new LicenceServerDouble();
        private readonly List<LicencingServerClient> _clients = new List<LicencingServerClient>();
        private readonly SqliteLicenceClientDbFactory _dbFactory;

        public LicencingServerClientTests()
        {
            _dbFactory = new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(_path));
        }

        public void Dispose()
        {
            _clients.ForEach(c => c.Dispose());
            File.Delete(_path);
        }

        private LicencingServerClient NewClient(string key)
        {
            var client = new LicencingServerClient(_server, "http://localhost/licence-server/", new ListLog(), _dbFactory, "DOMAIN-1", "SKU-1", key);
            _clients.Add(client);
            return client;
        }

        /// <summary>
        /// Single throws unless the store holds exactly one licence row, so callers rely on the
        /// client having stored its licence by this point.
        /// </summary>
        private Licence Stored()
        {
            using (var db = _dbFactory.Create())
                return db.Query(null).Single();
        }

        [Fact]
        public async Task ActivationIsRefusedAndAForgedHashDoesNotPass()
        {
            var client = NewClient("KEY-1");
            // Overwrites the stored hash with a made-up value, to show that neither the refusal
            // path nor CheckHash accepts it.
            using (var db = _dbFactory.Create())
            {
                var stored = Stored();
                stored.Hash = "Zm9yZ2Vk";
                await db.UpdateAsync(stored);
            }

            var result = await client.CheckLicence();

            Assert.False(result.IsSuccess);
            Assert.Equal(("e002", "Invalid licence key"), (result.StatusCode, result.Message));
            Assert.False(client.Iset);
            Assert.Equal(0, client.RemainingDays);
            Assert.False(client.CheckHash("DOMAIN-1", "Zm9yZ2Vk"));
            var post = _server.Posts.Last();
            // The activation request carries the client's SKU, domain and key under these form
            // field names.
            Assert.Equal(new[] { "activate", "SKU-1", "DOMAIN-1", "KEY-1" }, new[] { post["woo_sl_action"], post["product_unique_id"], post["domain"], post["licence_key"] });
        }

        [Fact]
        public async Task AnUnreachableServerFailsTheCheck()
        {
            // Every action throws here. The failure surfaces as an InvalidOperationException
            // naming the request method, not as the raw HttpRequestException.
            _server.Unreachable = action => true;
            var client = NewClient("KEY-1");

            var error = await Assert.ThrowsAsync<InvalidOperationException>(client.CheckLicence);

            Assert.Contains("LicenceRequestAsync", error.Message);
            Assert.False(client.Iset);
        }

        [Fact]
        public void AChangedKeyDeactivatesTheOldOneAndIsStored()
        {
            var client = NewClient("KEY-OLD");

            var result = client.UpdateLicenceKey("KEY-NEW");

            Assert.False(result.IsSuccess);
            // The old key is deactivated once, then the new key is activated twice. The refusal
            // makes the result unsuccessful, yet the new key is still kept in memory and in the
            // store.
            Assert.Equal(new[] { "deactivate:KEY-OLD", "activate:KEY-NEW", "activate:KEY-NEW" }, _server.Posts.Select(p => p["woo_sl_action"] + ":" + p["licence_key"]));
            Assert.Equal(("KEY-NEW", "KEY-NEW"), (client.ActiveLicenceKey, Stored().LicenceKey));

            _server.Posts.Clear();
            // Passing the same key again posts no deactivation.
            client.UpdateLicenceKey("KEY-NEW");
            Assert.DoesNotContain(_server.Posts, p => p["woo_sl_action"] == "deactivate");
        }

        [Theory]
        [InlineData(true, 7)]
        [InlineData(false, 0)]
        public void DailyCheckInsClearTheKeyOnceTheGracePeriodIsUsedUp(bool serverDown, int graceDays)
        {
            // Only status checks fail, and only when serverDown is set. With true, seven failed
            // check-ins each raise CheckInFailed and bump FailedDays while the key survives, and
            // the eighth clears the key. With false, the server answers with the refusal, and the
            // first check-in clears the key without raising the event.
            _server.Unreachable = action => serverDown && action == LicensingActions.STATUS_CHECK;
            var client = NewClient("KEY-1");
            var failed = 0;
            client.CheckInFailed += (s, e) => failed++;

            for (var day = 1; day <= graceDays; day++)
            {
                client.CheckNowTest();
                Assert.Equal((day, "KEY-1"), (client.FailedDays, client.ActiveLicenceKey));
            }
            client.CheckNowTest();

            Assert.Equal(graceDays, failed);
            Assert.Equal(("", ""), (client.ActiveLicenceKey, Stored().LicenceKey));
            Assert.False(client.Iset);
        }

        [Fact]
        public async Task VersionInfoIsReadFromTheMessageAndARefusalFails()
        {
            _server.Answer = "[{\"status\":\"success\",\"status_code\":\"s100\",\"message\":{\"name\":\"Alarm Clock\",\"version\":\"2.1.0\",\"last_updated\":\"2024-05-01\"}}]";
            var client = NewClient("");

            // The SKU passed here is what gets posted, not the client's SKU-1.
            var version = await client.GetVersionInfoAsync("SKU-9");

            Assert.Equal(("2.1.0", "2024-05-01"), (version.Message.Version, version.Message.LastUpdated));
            Assert.Equal(("code_version", "SKU-9"), (_server.Posts.Last()["woo_sl_action"], _server.Posts.Last()["product_unique_id"]));
            _server.Answer = Refusal;
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetVersionInfoAsync("SKU-9"));
        }

        [Fact]
        public void TheDailyCheckFiresOnlyWhileStarted()
        {
            var check = new DueNow();
            var fired = 0;
            check.CheckNow += (s, e) => fired++;

            // Only the call between Start and Stop counts. Calls before Start, after Stop, and
            // after Dispose following a restart raise nothing.
            check.Fire();
            check.Start();
            check.Fire();
            check.Stop();
            check.Fire();
            check.Start();
            check.Dispose();
            check.Fire();

            Assert.Equal(1, fired);
        }

        private class DueNow : LicenceDailyCheck
        {
            /// <summary>
            /// Calls the timer callback directly, so the test can tick the check without waiting.
            /// </summary>
            public void Fire() => TimerCallback(null);
        }

        /// <summary>Answers as the licence server does; it refuses unless told otherwise.</summary>
        private class LicenceServerDouble : IHttpClient
        {
            public readonly List<Dictionary<string, string>> Posts = new List<Dictionary<string, string>>();
            public Func<string, bool> Unreachable = action => false;
            public string Answer = Refusal;

            public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
            {
                // Parses the body as a URL-encoded form. Every field needs an '=', and a repeated
                // field name would make ToDictionary throw.
                var form = request.Content.ReadAsStringAsync().Result.Split('&').Select(f => f.Split('='))
                    .ToDictionary(f => WebUtility.UrlDecode(f[0]), f => WebUtility.UrlDecode(f[1]));
                // The form is recorded before the reachability check, so failed requests still
                // appear in Posts.
                Posts.Add(form);
                if (Unreachable(form["woo_sl_action"])) throw new HttpRequestException("No connection could be made.");
                // Every reachable request gets HTTP 200 with whatever Answer currently holds, so
                // refusals arrive as successful HTTP responses.
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Answer) });
            }

            public Task<Stream> GetStreamAsync(string requestUri) => throw new HttpRequestException("No connection could be made.");

            public void Dispose() { }
        }
    }
}
