/*
 * Drives the alarm-clock driver through a DriverTestHost against ProcessorApiStandIn and a
 * SonosChimeDriver that reads a copied presets file. The tests check that scenes and chimes load
 * into the panel, can be picked and cleared, are recalled and played when an alarm runs, and are
 * flagged by the troubleshooter. Each test builds its host with NewHost, which starts both
 * services first. The Sonos driver is created once per process through a Lazy and shared by every
 * test. Load presses a load command and waits until the UI definition offers pick commands. Edit
 * rewrites a JSON data file and returns a Restore that writes the old text back on dispose, so a
 * using block scopes each change.
 */
using System;
using System.IO;
using System.Linq;
using AlarmClock.Tests.Pyng.Library;
using Newtonsoft.Json.Linq;
using Stubs.SonosChime;
using Xunit;

namespace AlarmClock.Tests.Sellevan.Chome.AlarmClock.Integrations
{
    /// <summary>Lighting scenes and Sonos chimes, through the driver against the processor API and Sonos Chime driver stand-ins.</summary>
    public class ScenesAndChimesTests
    {
        /// <summary>
        /// A new Guid per process keeps the copied presets file apart from any other run; this is
        /// the file Edit changes to disable a chime.
        /// </summary>
        private static readonly string PresetsPath = Path.Combine(Path.GetTempPath(), "sonos-presets-" + Guid.NewGuid().ToString("N") + ".json");

        /// <summary>
        /// The factory runs on first use only; later NewHost calls reuse this instance.
        /// </summary>
        private static readonly Lazy<SonosChimeDriver> Sonos = new Lazy<SonosChimeDriver>(() =>
        {
            // File.Copy throws if the target already exists, so the unique name and the single run
            // of the Lazy factory both matter here.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sonos-presets.json"), PresetsPath);
            var sonos = new SonosChimeDriver(PresetsPath);
            sonos.Start();
            return sonos;
        });

        private static DriverTestHost NewHost()
        {
            ProcessorApiStandIn.Start();
            // Start is called on every host build, not only when the shared driver is first
            // created.
            Sonos.Value.Start();
            return new DriverTestHost();
        }

        /// <summary>Presses a load button and waits for the panel to offer what was loaded; returns the status text.</summary>
        private static string Load(DriverTestHost host, string command, string pick, string status)
        {
            host.Do(command);
            // WaitFor polls the condition; if it never holds, the current status text becomes the
            // assertion message, so a failed load shows its reason.
            Assert.True(DriverTestHost.WaitFor(() => host.Get("extension:uiDefinition").Contains("command:" + pick)), host.Get(status));
            // The status is read after the wait, so it reflects the loaded list, for example "3
            // lighting scene(s).".
            return host.Get(status);
        }

        /// <summary>Changes a stand-in's data file for the length of a test.</summary>
        private static IDisposable Edit(string path, Action<JObject> edit)
        {
            // The raw text is kept rather than the parsed object, so undoing writes back exactly
            // the bytes that were there.
            string before = File.ReadAllText(path);
            JObject data = JObject.Parse(before);
            edit(data);
            // The edit is on disk before Edit returns, so it is in force for the whole body of the
            // caller's using block.
            File.WriteAllText(path, data.ToString());
            // Disposing the result undoes the edit; nested using blocks undo in reverse order.
            return new Restore(() => File.WriteAllText(path, before));
        }

        /// <summary>
        /// Wraps an undo action as IDisposable so that Edit can be scoped with using; Dispose runs
        /// the action each time it is called.
        /// </summary>
        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            public Restore(Action undo) { _undo = undo; }
            public void Dispose() { _undo(); }
        }

        [Fact]
        public void PanelLoadsScenesByRoomAndEnabledChimesAndPicksAndClearsThem()
        {
            using (DriverTestHost host = NewHost())
            {
                host.Do("addAlarm");
                Assert.Equal("3 lighting scene(s).", Load(host, "loadScenes", "pickScene_", "scenesStatusText"));
                // Newlines are replaced because '.' in a Regex does not match a newline by
                // default; the pattern needs each room's label to come before its own scenes.
                Assert.Matches("label=\"Bedroom\".*label=\"Lights Off\".*label=\"Wake Up\".*label=\"Kitchen\".*label=\"Breakfast\"",
                    host.Get("extension:uiDefinition").Replace("\n", " "));
                // Scene id 10 is Wake Up in Bedroom, as the target text below shows.
                host.Do("pickScene_10");
                Assert.Equal("Lighting: Wake Up in Bedroom", host.Get("targetSceneText"));
                host.Do("clearScene");
                Assert.Equal("Lighting: none", host.Get("targetSceneText"));

                // Only two of the three presets are enabled (see the Enabled check in the setup
                // test), so preset 3 gets no pick command.
                Assert.Equal("2 chime(s).", Load(host, "loadChimes", "pickChime_", "chimesStatusText"));
                string ui = host.Get("extension:uiDefinition");
                Assert.Contains("label=\"Doorbell: Bell\" action=\"command:pickChime_2\"", ui);
                // The closing quote pins the id, so only pickChime_3 itself is looked for and not
                // a longer id such as pickChime_30.
                Assert.DoesNotContain("pickChime_3\"", ui);
                host.Do("pickChime_2");
                Assert.Equal("Chime: Doorbell: Bell", host.Get("targetChimeText"));
                host.Do("clearChime");
                Assert.Equal("Chime: none", host.Get("targetChimeText"));
            }
        }

        [Fact]
        public void AnAlarmRecallsItsSceneAndPlaysItsChimeAndAGoneSceneOrDisabledPresetIsRecordedWithItsReason()
        {
            using (DriverTestHost host = NewHost())
            {
                host.Do("addAlarm");
                host.Set("alarmLabel", "Wake");
                // Ties the alarm to event 1, which raises the clockEvent1 entries counted at the
                // end.
                host.Set("pickEvent1", true);
                Load(host, "loadScenes", "pickScene_", "scenesStatusText");
                Load(host, "loadChimes", "pickChime_", "chimesStatusText");
                host.Do("pickScene_10");
                host.Do("pickChime_1");
                host.Do("runTarget");
                // History is filled asynchronously after runTarget, hence the wait for the count.
                Assert.True(DriverTestHost.WaitFor(() => host.Driver.GetHistory().Count == 1));
                var ran = host.Driver.GetHistory().Single();
                Assert.True(ran.Ok, ran.Detail);
                Assert.Contains("recalled Wake Up in Bedroom", ran.Detail);
                Assert.Contains("played Preset 1: Ocean Wave", ran.Detail);
                // Played holds the preset numbers the Sonos driver played; picking chime 1 played
                // preset 1.
                Assert.Contains(1, Sonos.Value.Played);

                host.Do("pickScene_12");
                host.Do("pickChime_2");
                // Both edits stay in force until the second run is recorded; leaving the using
                // blocks puts scene 12 and the chime back. chimes[1] is the second entry, preset
                // 2, as the failure text below confirms.
                using (Edit(ProcessorApiStandIn.DataPath, d => d["scenes"].Single(s => (int)s["id"] == 12).Remove()))
                using (Edit(PresetsPath, d => d["chimes"][1]["Enabled"] = false))
                {
                    host.Do("runTarget");
                    Assert.True(DriverTestHost.WaitFor(() => host.Driver.GetHistory().Count == 2));
                }
                // The first run was Ok and this entry is not, so history lists the newest run
                // first.
                var failed = host.Driver.GetHistory().First();
                Assert.False(failed.Ok);
                Assert.Contains("could not recall Breakfast in Kitchen (scene 12 does not exist)", failed.Detail);
                Assert.Contains("could not play Doorbell: Bell (the Sonos driver did not play it: preset 2 is disabled)", failed.Detail);
                // Event 1 is raised on both runs, whether the run failed or not.
                Assert.Equal(2, host.Raised.Count(e => e == "clockEvent1:Event 1"));
            }
        }

        [Fact]
        public void SetupApiShowsTheStandInsAndTheTroubleshooterFlagsAGoneSceneAndASilentChimeDriver()
        {
            using (DriverTestHost host = NewHost())
            {
                // Scenes are named "scene in room" and listed in the order the processor data
                // holds them.
                Assert.Equal(new[] { "Lights Off in Bedroom", "Wake Up in Bedroom", "Breakfast in Kitchen" }, host.Driver.GetScenes().Items.Select(s => s.DisplayName));
                var chimes = host.Driver.GetChimes();
                Assert.True(chimes.Reachable);
                // The third preset is disabled in the presets file.
                Assert.Equal(new[] { true, true, false }, chimes.Items.Select(c => c.Enabled));

                host.Do("addAlarm");
                host.Set("alarmLabel", "Wake");
                host.Do("pickScene_12");
                host.Do("pickChime_1");
                // With scene 12 present, the scenes check passes.
                Assert.Equal("Pass", host.Driver.RunTroubleshooter().Checks.Single(c => c.Id == "scenes").Verdict);
                using (Edit(ProcessorApiStandIn.DataPath, d => d["scenes"].Single(s => (int)s["id"] == 12).Remove()))
                {
                    // Stopping the shared driver makes the chime check get no answer; it is
                    // started again before any assert, so a failing assert does not leave it
                    // stopped for later tests.
                    Sonos.Value.Dispose();
                    var checks = host.Driver.RunTroubleshooter().Checks;
                    Sonos.Value.Start();
                    Assert.Equal("Wake recall a scene the processor no longer has.", checks.Single(c => c.Id == "scenes").Detail);
                    Assert.StartsWith("The SELLEVAN Sonos Chime driver did not answer, so Wake", checks.Single(c => c.Id == "chimes").Detail);
                }
            }
        }
    }
}
