/*
 * Tests PyngClient over FakeTransport, without any network. It covers login, relogin with a single
 * retry when the session is refused, logout and dispose, collection and item reads, failure kinds,
 * scene recall, raw reads, and the case where no token can be read. FakeTransport records every
 * request, so most tests check the exact URL sequence. The login sits at index 0 and the first
 * read at index 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pyng.Library;
using Pyng.Library.Models;
using Pyng.Library.Transport;
using Xunit;

namespace AlarmClock.Tests.Pyng.Library
{
    public class PyngClientTests
    {
        /// <summary>
        /// Null for login lets FakeTransport answer with its counted key; any other request gets a
        /// list of one room.
        /// </summary>
        private static PyngHttpResponse Rooms(PyngHttpRequest r)
        {
            return r.Url.EndsWith("/login") ? null : FakeTransport.Json("{\"rooms\":[{\"id\":1,\"name\":\"Bedroom\"}]}");
        }

        [Fact]
        public void LoginSendsTheTokenAndKeepsTheKeyOutOfTheResult()
        {
            // This body answers every request, login included, and supplies both the version and
            // the key.
            var transport = new FakeTransport(r => FakeTransport.Json("{\"version\":\"2.0\",\"AuthKey\":\"secret-key\"}"));
            var client = transport.Client();
            PyngResult<bool> login = client.Login();
            Assert.True(login.Ok);
            Assert.True(client.HasSession);
            Assert.Equal("2.0", client.ApiVersion);
            Assert.Equal("https://localhost/cws/api/login", transport.Requests[0].Url);
            Assert.Equal("the-token", transport.Requests[0].Headers["Crestron-RestAPI-AuthToken"]);
            // The served login body holds the key, so this shows the client strips it from the
            // RawBody it returns.
            Assert.DoesNotContain("secret-key", login.RawBody);
        }

        /// <summary>
        /// Rows are (status of a refused read, its body, whether every read is refused). A 200 with
        /// {} is no refusal. A 401, or a 500 with errorSource 5001, counts as one.
        /// </summary>
        [Theory]
        [InlineData(401, "{}", false)]
        [InlineData(200, "{}", false)]
        [InlineData(401, "{}", true)]
        [InlineData(500, "{\"errorSource\":5001}", true)]
        public void ARefusedSessionLogsInAgainAndRetriesOnce(int refusal, string body, bool refusedAgain)
        {
            int reads = 0;
            // The first read is refused, and later reads are too when refusedAgain is set. For
            // (401, false) the trace is: login key-1, rooms 401, login key-2, rooms succeeds.
            var transport = new FakeTransport(r => r.Url.EndsWith("/login") ? null
                : ++reads == 1 || refusedAgain ? FakeTransport.Json(body, refusal) : Rooms(r));
            var client = transport.Client();
            PyngResult<IReadOnlyList<PyngRoom>> rooms = client.GetRooms();
            if (refusal == 200) // not a refusal: no relogin
            {
                // Just the login and one read: a plain 200 does not start a relogin.
                Assert.Equal(2, transport.Requests.Count);
                return;
            }
            Assert.True(rooms.Relogged);
            // Even when the retry is refused there is no third login, so the client retries only
            // once.
            Assert.Equal(new[] { "login", "rooms", "login", "rooms" }, transport.Requests.Select(r => r.Url.Split('/').Last()));
            Assert.Equal("key-2", transport.Requests[3].Headers["Crestron-RestAPI-AuthKey"]);
            Assert.Equal(!refusedAgain, rooms.Ok);
            Assert.Equal(!refusedAgain, client.HasSession);
            if (refusedAgain) Assert.Equal(PyngFailure.SessionRejected, rooms.Failure);
        }

        [Fact]
        public void LogoutEndsTheSessionAndDisposeLogsOutOnceButLeavesTheTransport()
        {
            var transport = new FakeTransport(r => r.Url.EndsWith("/login") ? null : FakeTransport.Json("{}"));
            var client = transport.Client();
            client.Login();
            Assert.True(client.Logout().Ok);
            Assert.False(client.HasSession);
            Assert.Equal("key-1", transport.Requests[1].Headers["Crestron-RestAPI-AuthKey"]);
            // With no session, Logout fails without sending anything, which the count of four
            // below relies on.
            Assert.Equal("no session to end", client.Logout().ErrorMessage);

            client.Login();
            client.Dispose();
            // The second Dispose sends nothing more: only one logout goes out, for the second
            // login's key.
            client.Dispose();
            Assert.Equal("logout", transport.Requests.Last().Url.Split('/').Last());
            Assert.Equal(TimeSpan.FromSeconds(3), transport.Requests.Last().Timeout);
            Assert.Equal(4, transport.Requests.Count);
            // The client leaves a transport it was handed undisposed.
            Assert.False(transport.Disposed);
            Assert.Equal(PyngFailure.Disposed, client.GetRooms().Failure);
        }

        [Theory]
        [InlineData("rooms")]
        [InlineData("devices")]
        [InlineData("lights")]
        [InlineData("shades")]
        [InlineData("scenes")]
        [InlineData("sensors")]
        [InlineData("doorlocks")]
        [InlineData("securitydevices")]
        [InlineData("thermostats")]
        [InlineData("mediarooms")]
        [InlineData("quickactions")]
        public void ReadsEachCollectionAndAnItemById(string route)
        {
            // The processor names the lists in camel case ("doorLocks"); by id it answers a list of one.
            string member = route.Replace("locks", "Locks").Replace("devices", "Devices").Replace("rooms", "Rooms").Replace("actions", "Actions");
            // The answers for rooms and devices name the list "Rooms" and "Devices", so those rows
            // pass only if the client finds the member whatever its case. A URL ending in /2 gets
            // only B.
            var transport = new FakeTransport(r => r.Url.EndsWith("/login") ? null : FakeTransport.Json(
                "{\"" + member + "\":[" + (r.Url.EndsWith("/2") ? "" : "{\"id\":1,\"name\":\"A\"},") + "{\"id\":2,\"name\":\"B\"}]}"));
            var client = transport.Client();
            var readers = new Dictionary<string, Action>
            {
                ["rooms"] = () => Check(client.GetRooms(), client.GetRoom(2)),
                ["devices"] = () => Check(client.GetDevices(), client.GetDevice(2)),
                ["lights"] = () => Check(client.GetLights(), client.GetLight(2)),
                ["shades"] = () => Check(client.GetShades(), client.GetShade(2)),
                ["scenes"] = () => Check(client.GetScenes(), client.GetScene(2)),
                ["sensors"] = () => Check(client.GetSensors(), client.GetSensor(2)),
                ["doorlocks"] = () => Check(client.GetDoorLocks(), client.GetDoorLock(2)),
                ["securitydevices"] = () => Check(client.GetSecurityDevices(), client.GetSecurityDevice(2)),
                ["thermostats"] = () => Check(client.GetThermostats(), client.GetThermostat(2)),
                ["mediarooms"] = () => Check(client.GetMediaRooms(), client.GetMediaRoom(2)),
                ["quickactions"] = () => Check(client.GetQuickActions(), null),
            };
            readers[route]();
            // The list read follows the login, and the by-id read comes after it.
            Assert.Equal("https://localhost/cws/api/" + route, transport.Requests[1].Url);
            if (route != "quickactions") Assert.Equal("https://localhost/cws/api/" + route + "/2", transport.Requests[2].Url);
        }

        /// <summary>
        /// Names must come back in answer order. A null single result skips the item check, as for
        /// quick actions, which have no by-id read.
        /// </summary>
        private static void Check<T>(PyngResult<IReadOnlyList<T>> all, PyngResult<T> one) where T : PyngItem
        {
            Assert.True(all.Ok);
            Assert.Equal(new[] { "A", "B" }, all.Data.Select(i => i.Name));
            if (one != null) Assert.Equal(2, one.Data.Id);
        }

        /// <summary>
        /// An empty list is NotFound, and a single object where a list is expected is taken as the
        /// item. A missing member or a non-JSON body is Parse, and an errorSource in a 200 body is
        /// Api.
        /// </summary>
        [Theory]
        [InlineData("{\"rooms\":[]}", PyngFailure.NotFound)]
        [InlineData("{\"rooms\":{\"id\":7}}", PyngFailure.None)]
        [InlineData("{\"other\":[]}", PyngFailure.Parse)]
        [InlineData("<html>", PyngFailure.Parse)]
        [InlineData("{\"errorSource\":12,\"errorMessage\":\"busy\"}", PyngFailure.Api)]
        public void AnItemByIdFailsWhenTheAnswerHoldsNone(string body, PyngFailure failure)
        {
            var transport = new FakeTransport(r => r.Url.EndsWith("/login") ? null : FakeTransport.Json(body));
            PyngResult<PyngRoom> room = transport.Client().GetRoom(7);
            Assert.Equal(failure == PyngFailure.None, room.Ok);
            Assert.Equal(failure, room.Failure);
        }

        /// <summary>
        /// An empty body counts as success; a status other than success or failure is rejected with
        /// a message naming it.
        /// </summary>
        [Theory]
        [InlineData("{\"status\":\"success\"}", true, null)]
        [InlineData("", true, null)]
        [InlineData("{\"status\":\"failure\",\"errorMessage\":\"no such scene\"}", false, "no such scene")]
        [InlineData("{\"status\":\"busy\"}", false, "the API answered status 'busy'")]
        public void RecallsAScene(string body, bool ok, string error)
        {
            var transport = new FakeTransport(r => r.Url.EndsWith("/login") ? null : FakeTransport.Json(body));
            PyngResult<bool> recall = transport.Client().RecallScene(12);
            Assert.Equal(ok, recall.Ok);
            Assert.Equal(ok ? PyngFailure.None : PyngFailure.Rejected, recall.Failure);
            Assert.Equal(error, recall.ErrorMessage);
            Assert.Equal("POST", transport.Requests[1].Method);
            Assert.Equal("https://localhost/cws/api/scenes/recall/12", transport.Requests[1].Url);
        }

        [Fact]
        public void GetRawReturnsTheBodyAsItCame()
        {
            var transport = new FakeTransport(r => r.Url.EndsWith("/login") ? null : FakeTransport.Json("plain text"));
            // The route is appended to the API base, and the body comes back unchanged even though
            // it is not JSON.
            PyngResult<string> raw = transport.Client().GetRaw("version");
            Assert.True(raw.Ok);
            Assert.Equal("plain text", raw.Data);
            Assert.Equal("https://localhost/cws/api/version", transport.Requests[1].Url);
        }

        [Theory]
        [InlineData(null, "does not exist")]
        [InlineData("{\"Other\":1}", "holds no token")]
        [InlineData("not json", "is not readable JSON")]
        public void NoTokenFailsWithTheFilesDiagnosis(string content, string diagnosis)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
            if (content != null) File.WriteAllText(path, content);
            var transport = new FakeTransport(r => FakeTransport.Json("{}"));
            // Rows are a missing config file, one without the token, and one that is not JSON. In
            // each case the client must fail before sending any request, a login included.
            PyngResult<IReadOnlyList<PyngScene>> scenes = PyngClient.ForLocalProcessor(transport, null, path).GetScenes();
            Assert.Equal(PyngFailure.NoToken, scenes.Failure);
            Assert.Contains(diagnosis, scenes.ErrorMessage);
            Assert.Empty(transport.Requests);
            File.Delete(path);
        }
    }
}
