/*
 * Drives the driver's setup web API over real HTTP. Cws builds a driver's base URL from the CWS
 * port, the room id and the driver id, sends each request synchronously and unpacks the {status,
 * data} envelope. SetupAppApiTests shares one DriverTestHost across all its tests through the
 * class fixture, so anything one test leaves in place is seen by the others. AppDeployerTests sit
 * in their own collection, which runs with parallelization turned off.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using Sellevan.Chome.AlarmClock;
using Sellevan.Chome.AlarmClock.Commissioning;
using Xunit;

namespace AlarmClock.Tests.Sellevan.Chome.AlarmClock.Commissioning
{
    /// <summary>Calls a driver's CWS routes over HTTP, on the port the SimplSharp stand-in serves.</summary>
    internal static class Cws
    {
        /// <summary>
        /// One client is reused for every call from every test in the assembly.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public static string Base(DriverTestHost host)
        {
            string port = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CWS_PORT, 0);
            return "http://127.0.0.1:" + port + "/cws/" + InitialParametersClass.RoomId + "_CHALARMCLOCK_" + host.DriverId + "/";
        }

        /// <summary>
        /// Returns the status code and raw body whatever the status, so 400, 405 and 500 replies
        /// can be asserted; it blocks on Result rather than awaiting.
        /// </summary>
        public static Tuple<int, string> Call(string method, string url, string body = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
            // Content is attached only for a non-null body, so an empty string still sends an
            // empty JSON body while null sends none.
            if (body != null) { request.Content = new StringContent(body, Encoding.UTF8, "application/json"); }
            using (HttpResponseMessage response = Client.SendAsync(request).Result)
            {
                return Tuple.Create((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>The data of a {status, data} reply that must be a success.</summary>
        public static JToken Data(string url, string method = "GET", string body = null)
        {
            // Parse throws on a non-JSON reply such as an error page, which fails the calling
            // test.
            JObject reply = JObject.Parse(Call(method, url, body).Item2);
            Assert.Equal("success", (string)reply["status"]);
            return reply["data"];
        }
    }

    public class SetupAppApiTests : IClassFixture<DriverTestHost>
    {
        private readonly DriverTestHost _host;
        private readonly string _api;

        public SetupAppApiTests(DriverTestHost host)
        {
            _host = host;
            // Setup routes sit under this versioned prefix, while health lies directly under the
            // base, as the health test shows.
            _api = Cws.Base(host) + "SELLEVAN.AlarmClock/2/";
        }

        /// <summary>
        /// Every route, refusals included, answers in the envelope with a non-null data. The 400
        /// cases are hour 25, repeat day 9, unknown ids 999, an empty or whitespace-only name, and
        /// delay number 11.
        /// </summary>
        [Theory]
        [InlineData("GET", "status", null, 200)]
        [InlineData("GET", "version", null, 200)]
        [InlineData("GET", "alarms", null, 200)]
        [InlineData("POST", "alarms", "{\"Label\":\"Wake\",\"Hour\":25}", 400)]
        [InlineData("POST", "alarms", "{\"RepeatDays\":[1,9]}", 400)]
        [InlineData("DELETE", "alarms/999", null, 400)]
        [InlineData("POST", "alarms/999/run", null, 400)]
        [InlineData("GET", "timers", null, 200)]
        [InlineData("POST", "timers", "{\"Label\":\"\"}", 400)]
        [InlineData("DELETE", "timers/999", null, 400)]
        [InlineData("POST", "timers/999/start", null, 400)]
        [InlineData("POST", "timers/999/cancel", null, 400)]
        [InlineData("POST", "timers/999/run", null, 400)]
        [InlineData("GET", "names", null, 200)]
        [InlineData("POST", "events/1", "{\"Name\":\" \"}", 400)]
        [InlineData("POST", "delays/1", "{\"Name\":\"\"}", 400)]
        [InlineData("POST", "delays/11/start", "{\"Seconds\":5}", 400)]
        [InlineData("POST", "delays/11/cancel", null, 400)]
        [InlineData("GET", "history", null, 200)]
        [InlineData("GET", "eventlog", null, 200)]
        [InlineData("GET", "scenes", null, 200)]
        [InlineData("GET", "chimes", null, 200)]
        [InlineData("GET", "troubleshoot", null, 200)]
        [InlineData("GET", "tile", null, 200)]
        [InlineData("POST", "tile", "{\"ShowOnHomePage\":true,\"ShowOnRoomPage\":true}", 200)]
        public void EachRouteAnswersInTheEnvelopeAndRefusesMistakesWith400(string method, string route, string body, int code)
        {
            Tuple<int, string> reply = Cws.Call(method, _api + route, body);
            Assert.Equal(code, reply.Item1);
            JObject envelope = JObject.Parse(reply.Item2);
            Assert.Equal(code == 200 ? "success" : "fail", (string)envelope["status"]);
            Assert.NotNull(envelope["data"]);
        }

        /// <summary>
        /// Unlike refusals, these get an error page outside the envelope: PUT on alarms is 405, and
        /// a malformed or empty body is 500.
        /// </summary>
        [Theory]
        [InlineData("PUT", "alarms", null, 405, "Method Not Allowed")]
        [InlineData("POST", "timers", "{not json", 500, "Data in incorrect format")]
        [InlineData("POST", "alarms", "", 500, "Data in incorrect format")]
        public void AWrongMethodOrAnUnreadableBodyGetsItsErrorPage(string method, string route, string body, int code, string page)
        {
            Tuple<int, string> reply = Cws.Call(method, _api + route, body);
            Assert.Equal(code, reply.Item1);
            Assert.Contains(page, reply.Item2);
        }

        /// <summary>
        /// Walks alarms, timers and delays end to end on the shared host; the alarm is deleted and
        /// the timer and delay cancelled before the test ends.
        /// </summary>
        [Fact]
        public void SavedItemsAreListedRunStartedAndDeletedThroughTheApi()
        {
            // The id is assigned by the driver and read from the returned data.
            string alarm = (string)Cws.Data(_api + "alarms", "POST", "{\"Label\":\"Api wake\",\"Hour\":6,\"Minute\":45,\"RepeatDays\":[1,2],\"Enabled\":true}")["Id"];
            JToken listed = Cws.Data(_api + "alarms").Single(a => (string)a["Id"] == alarm);
            Assert.Equal(6, (int)listed["Hour"]);
            Assert.Equal(new[] { 1, 2 }, listed["RepeatDays"].Select(d => (int)d));

            // Running an alarm on demand is recorded in history as kind "Test", titled with the
            // alarm's label.
            Cws.Data(_api + "alarms/" + alarm + "/run", "POST");
            Assert.Contains(Cws.Data(_api + "history"), h => (string)h["Title"] == "Api wake" && (string)h["Kind"] == "Test");
            Cws.Data(_api + "alarms/" + alarm, "DELETE");
            Assert.DoesNotContain(Cws.Data(_api + "alarms"), a => (string)a["Id"] == alarm);

            string timer = (string)Cws.Data(_api + "timers", "POST", "{\"Label\":\"Tea\",\"Minutes\":3}")["Id"];
            Cws.Data(_api + "timers/" + timer + "/start", "POST");
            Assert.Equal("Running", (string)Cws.Data(_api + "timers").Single(t => (string)t["Id"] == timer)["State"]);
            Cws.Data(_api + "timers/" + timer + "/cancel", "POST");

            // Names delay 4, then starts it for two minutes; the names route reports each delay's
            // Number, Name and Running flag.
            Cws.Data(_api + "delays/4", "POST", "{\"Name\":\"Porch\"}");
            Cws.Data(_api + "delays/4/start", "POST", "{\"Minutes\":2}");
            JToken delay = Cws.Data(_api + "names")["Delays"].Single(d => (int)d["Number"] == 4);
            Assert.Equal("Porch", (string)delay["Name"]);
            Assert.True((bool)delay["Running"]);
            Cws.Data(_api + "delays/4/cancel", "POST");
        }

        [Fact]
        public void HealthReportsRunningAndDegradedOnceTheClockStops()
        {
            // Polls for up to ten seconds, since the shared driver may not report Running straight
            // after loading.
            Assert.True(DriverTestHost.WaitFor(() => (string)Cws.Data(Cws.Base(_host) + "health")["State"] == "Running"));

            // Stop the clock and make its last tick a minute old, as if it had stalled.
            Type entity = _host.Entity.GetType();
            // Reaches private members by name through reflection: StopClock halts ticking and a
            // minute-old _lastTickUtc makes the last tick stale, so renaming either breaks this
            // test.
            entity.GetMethod("StopClock", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_host.Entity, null);
            entity.GetField("_lastTickUtc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_host.Entity, (DateTime?)DateTime.UtcNow.AddMinutes(-1));

            JToken health = Cws.Data(Cws.Base(_host) + "health");
            Assert.Equal("Degraded", (string)health["State"]);
            Assert.Contains("The scheduler is not ticking.", health["Warnings"].Select(w => (string)w));
        }
    }

    /// <summary>
    /// Turning off parallelization makes this collection run alone, never alongside tests whose
    /// drivers deploy the app as they load.
    /// </summary>
    [CollectionDefinition("Deploy", DisableParallelization = true)]
    public class DeployCollection
    {
    }

    /// <summary>Runs alone: the drivers of other tests deploy the same app as they load.</summary>
    [Collection("Deploy")]
    public class AppDeployerTests
    {
        [Fact]
        public void DeployWritesTheSetupAppAndItsVersionFile()
        {
            string page = Path.Combine(AppDeployer.AppFolder, "index.html");
            string version = Path.Combine(AppDeployer.AppFolder, AppDeployer.ComponentName + ".version.json");
            AppDeployer.Deploy(); // waits for any deploy a driver has still under way
            // Deleting both files forces the next Deploy to write them again, so the assertions
            // see fresh output rather than leftovers.
            File.Delete(page);
            File.Delete(version);

            AppDeployer.Deploy();

            Assert.Contains("<title>Alarm Clock V2 setup</title>", File.ReadAllText(page));
            // The version file is named after ComponentName and carries a Version field.
            Assert.Equal("2.0.0", (string)JObject.Parse(File.ReadAllText(version))["Version"]);
        }
    }
}
