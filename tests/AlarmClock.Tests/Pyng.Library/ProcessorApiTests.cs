using System;
using System.IO;
using System.Linq;
using Pyng.Library;
using Pyng.Library.Models;
using Stubs.ProcessorApi;
using Xunit;

namespace AlarmClock.Tests.Pyng.Library
{
    /// <summary>The processor API stand-in on 443, as on a processor, over a copy of its data file that tests may change.</summary>
    internal static class ProcessorApiStandIn
    {
        public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "processor-data-" + Guid.NewGuid().ToString("N") + ".json");

        /// <summary>
        /// Lazy gives one server for the whole test run, started on first use. The data file is
        /// copied from the test output folder to a fresh temporary path.
        /// </summary>
        private static readonly Lazy<ProcessorApiServer> Server = new Lazy<ProcessorApiServer>(() =>
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "processor-data.json"), DataPath);
            var server = new ProcessorApiServer(DataPath);
            server.Start();
            return server;
        });

        public static ProcessorApiServer Start() { return Server.Value; }
    }

    public class ProcessorApiTests
    {
        [Fact]
        public void TheLocalProcessorClientReadsRecallsAndLogsInAgainAfterARestart()
        {
            ProcessorApiServer server = ProcessorApiStandIn.Start();
            using (PyngClient client = PyngClient.ForLocalProcessor())
            {
                Assert.Contains("Bedroom", client.GetRooms().Data.Select(r => r.Name));
                Assert.True(client.GetScene(10).Data.IsLighting);
                Assert.True(client.RecallScene(10).Ok);
                PyngResult<bool> refused = client.RecallScene(99);
                Assert.Equal(PyngFailure.Rejected, refused.Failure);
                Assert.Equal("scene 99 does not exist", refused.ErrorMessage);

                // With every session dropped, the next read gets a 401, so GetRoom must log in
                // again and report it, making two logins.
                server.ExpireSessions();
                PyngResult<PyngRoom> room = client.GetRoom(2);
                Assert.True(room.Relogged);
                Assert.Equal("Bedroom", room.Data.Name);
                Assert.Equal(2, client.LoginCount);
                Assert.True(client.Logout().Ok);
            }
            Assert.Equal(PyngFailure.Authentication, new PyngClient("localhost", "wrong").Login().Failure);
        }
    }
}
