/*
 * Checks how the alarm-clock driver handles a licence server that refuses keys. The static
 * constructor starts a LicenceServerStandIn on port 0 and puts its URL in the server URL setting,
 * so drivers and LicenceManagers created afterwards ask that server. Key builds the one-item
 * configuration dictionary that ApplyConfiguration takes. Tests compare Server.RequestCount before
 * and after an action to tell whether a request went out. The refusal is then looked for in item
 * errors, the status and health routes and the support report, and an empty key is shown to block
 * scheduled actions but not a manual run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlarmClock.Tests.Sellevan.Chome.AlarmClock.Commissioning;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using LicenceServer;
using Sellevan.Chome.AlarmClock.Commissioning;
using Sellevan.Chome.AlarmClock.Licensing;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace AlarmClock.Tests.Sellevan.Chome.AlarmClock.Licensing
{
    public class LicensingTests
    {
        /// <summary>The refusing licence server; every driver made after it starts is pointed at it.</summary>
        private static readonly LicenceServerStandIn Server;

        static LicensingTests()
        {
            // Port 0 lets the system choose a free port; Url carries the chosen one.
            Server = LicenceServerStandIn.Start(0);
            // Set in the static constructor so it is in place before any test in this class builds
            // a driver; the environment variable applies to the whole process.
            Environment.SetEnvironmentVariable(LicenceManager.ServerUrlSetting, Server.Url);
        }

        private static Dictionary<string, DriverEntityValue?> Key(string key)
        {
            // LicenceKey is the item name, and errors come back keyed by the same name.
            return new Dictionary<string, DriverEntityValue?> { { "LicenceKey", new DriverEntityValue(key) } };
        }

        [Theory]
        [InlineData(Action.Validate, "Licence")]
        [InlineData(Action.Set, null)]
        public void AKeyReachesTheServerAndItsRefusalLandsOnTheLicenceKeyItem(Action action, string step)
        {
            // Each action gets its own key text, so each case's error message can be told apart.
            string key = "KEY-" + action;
            using (DriverTestHost host = new DriverTestHost())
            {
                int before = Server.RequestCount;
                ConfigurationItemErrors errors = host.Configuration.ApplyConfiguration(action, step, Key(key));

                // The count is compared rather than checked for an exact value, because one server
                // is shared by every test in the class.
                Assert.True(Server.RequestCount > before);
                Assert.Contains("licence key '" + key + "'", errors.ItemErrors["LicenceKey"]);
                // The refusal must show in three places: the status route, the health route and a
                // line of the support report.
                Assert.Equal("Rejected", (string)Cws.Data(Cws.Base(host) + "SELLEVAN.AlarmClock/2/status")["LicenceState"]);
                Assert.Equal("Rejected", (string)Cws.Data(Cws.Base(host) + "health")["Licence"]["State"]);
                Assert.Contains(host.Driver.RunTroubleshooter().SupportReport.Split('\n'), l => l.Trim() == "Licence: Rejected");
            }
        }

        [Fact]
        public void AnEmptyKeyBlocksActionsButRunItNowStillRuns()
        {
            using (DriverTestHost host = new DriverTestHost())
            {
                // Even an empty key returns an errors object.
                Assert.NotNull(host.Configuration.ApplyConfiguration(Action.Set, null, Key("")));

                host.Run("startDelay", "delayNumber=1", "minutes=1");
                // With no key, the delay does not start.
                Assert.False(host.Driver.GetNames().Delays[0].Running);

                // A one-second timer; starting it is expected to leave a failed history entry that
                // says No licence key.
                string timer = host.Driver.SaveTimer(new TimerSaveRequest { Label = "Egg", Minutes = 0, Seconds = 1 }).Id;
                host.Driver.StartTimer(timer);
                Assert.True(DriverTestHost.WaitFor(() => host.Driver.GetHistory().Any(h => h.Title == "Egg" && !h.Ok && h.Detail.Contains("No licence key"))));

                // RunTimer is the run-it-now path and succeeds despite the missing key.
                CommissioningActionResult run = host.Driver.RunTimer(timer);
                Assert.True(run.Ok, run.Message);
            }
        }

        [Fact]
        public void EachApplyPublishesTheAppUrls()
        {
            AppDeployer.Deploy();
            using (DriverTestHost host = new DriverTestHost())
            {
                List<IDictionary<string, DriverEntityValue?>> published = new List<IDictionary<string, DriverEntityValue?>>();
                // Every ValuesChanged payload is collected; only those carrying SetupAppUrl are
                // counted below.
                host.Configuration.ValuesChanged += published.Add;

                host.Configuration.ApplyConfiguration(Action.Validate, "Licence", new Dictionary<string, DriverEntityValue?>());
                host.Configuration.ApplyConfiguration(Action.Validate, "Other", new Dictionary<string, DriverEntityValue?>());

                List<IDictionary<string, DriverEntityValue?>> urls = published.Where(v => v.ContainsKey("SetupAppUrl")).ToList();
                // Two applies give two URL publications, whatever the step name.
                Assert.Equal(2, urls.Count);
                Assert.All(urls, v => Assert.Equal("", v["ProductAppUrl"].ToString()));
                // The setup app's page, told where the driver's API answers.
                string[] page = urls[1]["SetupAppUrl"].ToString().Split(new[] { "?api=" }, StringSplitOptions.None);
                Assert.EndsWith("/lcddrivers/Components/SELLEVAN.AlarmClock/index.html", page[0]);
                // The api parameter is URL-escaped; once unescaped, it is a base URL under which
                // the status route answers.
                Assert.NotNull(Cws.Data(Uri.UnescapeDataString(page[1]) + "status"));
            }
        }

        [Fact]
        public void DisposeStopsTheDailyCheck()
        {
            // Built directly, without a host; the refusing server leaves it Rejected after
            // Initialize.
            LicenceManager licence = new LicenceManager("CHALARMCLOCK", new CrestronConsoleLog());
            licence.Initialize("KEY-DAILY");
            Assert.Equal(LicenceState.Rejected, licence.State);
            int before = Server.RequestCount;

            licence.Dispose();
            // After Dispose, a forced check must send no request: WaitFor, given a limit of 1, has
            // to time out with the count unchanged.
            licence.Client.CheckNowTest();

            Assert.False(DriverTestHost.WaitFor(() => Server.RequestCount > before, 1));
        }
    }
}
