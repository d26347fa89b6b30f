/*
 * Each test creates its own DriverTestHost in a using block, so every driver gets its own id,
 * state and UI files and is unloaded and cleaned up at the end. Panel buttons go through Do, panel
 * values through Set and programmable commands through Run. Results are read back from properties,
 * the UI definition XML, the commissioning host's lists and the Raised queue. Work that finishes
 * later, such as runTarget, timers and delays, is awaited by polling with WaitFor. Stop, EditState
 * and Start together stand for a restart with a hand-edited saved state.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlarmClock.Tests.Sellevan.Chome.AlarmClock
{
    /// <summary>The driver's jobs, run as Crestron Home runs them: through the entry point, the
    /// panel's extension commands and the programmable commands.</summary>
    public class DriverJobTests
    {
        [Fact]
        public void LoadWritesTheUiAndRegistersTheProgrammingEvents()
        {
            using (var host = new DriverTestHost())
            {
                string ui = host.Get("extension:uiDefinition");
                Assert.Contains("<layout id=\"MainPage\"", ui);
                // The uiDefinition property and the file written to the data folder hold the same
                // text.
                Assert.Equal(ui, File.ReadAllText(host.UiFile));
                Assert.Matches(@"^\d\d:\d\d$", host.Get("tileStatus"));
                // Loading registers ten clock events and ten passthru delay events, numbered from
                // 1, each under its default name.
                for (int n = 1; n <= 10; n++)
                {
                    Assert.Equal("Event " + n, host.Entity.EventName("clockEvent" + n));
                    Assert.Equal("Passthru Delay " + n, host.Entity.EventName("delayEvent" + n));
                }
            }
        }

        [Fact]
        public void PanelEditsAnAlarm()
        {
            using (var host = new DriverTestHost())
            {
                host.Do("addAlarm");
                Assert.Equal("Alarm 1", host.Get("alarmLabel"));
                host.Set("alarmLabel", "Wake");
                // From the default 07:00, one hour step and one five-minute step give 08:05.
                host.Do("alarmHourUp");
                host.Do("alarmMinuteUp5");
                Assert.Equal("08:05", host.Get("alarmTime"));
                // Repeat days are listed in weekday order, Mon before Fri.
                host.Set("repeatMon", true);
                host.Set("repeatFri", true);
                Assert.Equal("Repeat: Mon, Fri", host.Get("alarmRepeatText"));
                host.Set("alarmEnabled", true);
                Assert.StartsWith("Next: ", host.Get("alarmStatusText"));
                host.Set("pickEvent2", true);
                Assert.Equal("Events: Event 2", host.Get("targetEventsText"));

                // Adding a second alarm moves the selection to it; ids follow the order of adding,
                // so openAlarm_a1 goes back to the first.
                host.Do("addAlarm");
                host.Do("openAlarm_a1");
                Assert.Equal("Wake", host.Get("alarmLabel"));
                // The alarm list labels join label, time, days and next due with two spaces.
                Assert.Contains("label=\"Wake  08:05  Mon, Fri  Next: ", host.Get("extension:uiDefinition"));
                // runTarget raises the selected events of the open alarm asynchronously, hence the
                // wait.
                host.Do("runTarget");
                Assert.True(DriverTestHost.WaitFor(() => host.Raised.Contains("clockEvent2:Event 2")));

                // After deleting, no alarm is selected, so the label reads empty and only a2
                // remains.
                host.Do("deleteAlarm");
                Assert.Equal(string.Empty, host.Get("alarmLabel"));
                Assert.Equal(new[] { "a2" }, host.Driver.GetAlarms().Select(a => a.Id));
            }
        }

        [Fact]
        public void PanelEditsATimer()
        {
            using (var host = new DriverTestHost())
            {
                host.Do("addTimer");
                Assert.Equal("Timer 1", host.Get("timerLabel"));
                host.Set("timerLabel", "Tea");
                host.Do("timerMinutesUp");
                host.Do("timerSecondsUp");
                // One minutes step and one seconds step from the defaults give 6m 5s.
                Assert.Equal("Length 6m 5s", host.Get("timerDuration"));
                host.Do("startTimer");
                Assert.Equal("True", host.Get("timerRunning"));
                Assert.Equal("Restart", host.Get("timerStartLabel"));
                // Starting a running timer restarts it, so it stays running.
                host.Do("startTimer");
                Assert.Equal("True", host.Get("timerRunning"));
                host.Do("cancelTimer");
                Assert.Equal("False", host.Get("timerRunning"));
                // A cancelled timer's status still shows its length.
                Assert.Equal("6m 5s, cancelled", host.Get("timerStatusText"));
                host.Set("pickEvent4", true);
                host.Do("runTarget");
                Assert.True(DriverTestHost.WaitFor(() => host.Raised.Contains("clockEvent4:Event 4")));
                host.Do("deleteTimer");
                Assert.Empty(host.Driver.GetTimers());
            }
        }

        [Fact]
        public void RenamedEventsAndDelaysAreRaisedUnderTheirNewNames()
        {
            using (var host = new DriverTestHost())
            {
                // Renaming event 1 also renames the clockEvent1 programming event, and delay 2 is
                // renamed the same way.
                host.Set("eventName1", "Lights on");
                host.Set("delayName2", "Porch");
                Assert.Equal("Lights on", host.Get("eventName1"));
                Assert.Equal("Lights on", host.Entity.EventName("clockEvent1"));
                host.Do("addTimer");
                host.Set("pickEvent1", true);
                Assert.Equal("Events: Lights on", host.Get("targetEventsText"));
                host.Do("runTarget");
                // Starts delay 2 for one second through the programmable command; both events must
                // be raised under their new names.
                host.Run("startDelay", "delayNumber=2", "seconds=1");
                Assert.True(DriverTestHost.WaitFor(() => host.Raised.Contains("clockEvent1:Lights on") && host.Raised.Contains("delayEvent2:Porch")));
            }
        }

        [Fact]
        public void HistoryPageListsRunsMostRecentFirst()
        {
            using (var host = new DriverTestHost())
            {
                host.Do("addAlarm");
                host.Set("alarmLabel", "Wake");
                host.Do("runTarget");
                // Each run is recorded asynchronously, so the count is awaited before the next
                // step.
                Assert.True(DriverTestHost.WaitFor(() => host.Driver.GetHistory().Count == 1));
                host.Do("addTimer");
                host.Do("runTarget");
                Assert.True(DriverTestHost.WaitFor(() => host.Driver.GetHistory().Count == 2));
                host.Do("refreshUi");
                string ui = host.Get("extension:uiDefinition");
                // h0 is the newest entry; a timer run with no events picked is still recorded,
                // with a note that it had nothing to do.
                Assert.Matches("<textdisplay id=\"h0\" title=\"[^\"]+  Test: Timer 1\" line1label=\"Went off. It has nothing to do yet.\"", ui);
                Assert.Matches("<textdisplay id=\"h1\" title=\"[^\"]+  Test: Wake\"", ui);
                // The empty-history placeholder disappears once entries exist.
                Assert.DoesNotContain("noHistory", ui);
            }
        }

        [Fact]
        public void TimerAndDelayFallDueRaiseTheirEventsAndAreRecorded()
        {
            using (var host = new DriverTestHost())
            {
                host.Do("addTimer");
                // Lowers the hours and adds seconds so the timer falls due within the 15-second
                // wait below.
                host.Do("timerHoursDown");
                host.Do("timerSecondsUp");
                host.Set("pickEvent3", true);
                host.Do("startTimer");
                host.Run("startDelay", "delayNumber=1", "seconds=2");
                // Waits 15 seconds rather than the default 10, because the timer and the
                // two-second delay must both fall due.
                Assert.True(DriverTestHost.WaitFor(() => host.Driver.GetHistory().Count == 2, 15));
                Assert.Contains("clockEvent3:Event 3", host.Raised);
                Assert.Contains("delayEvent1:Passthru Delay 1", host.Raised);
                // Sorting the kinds keeps the assertion independent of which one fires first.
                Assert.Equal(new[] { "Delay", "Timer" }, host.Driver.GetHistory().Select(h => h.Kind).OrderBy(k => k));
                Assert.All(host.Driver.GetHistory(), h => Assert.True(h.Ok));
                // A timer that has run out stays listed, in the Expired state.
                Assert.Equal("Expired", host.Driver.GetTimers().Single().State);
            }
        }

        [Fact]
        public void RepeatingAlarmMovesOnAndOneShotSwitchesOff()
        {
            using (var host = new DriverTestHost())
            {
                host.Do("addAlarm");
                host.Set("pickEvent1", true);
                host.Set("alarmEnabled", true);
                host.Do("addAlarm");
                host.Set("repeatWed", true);
                host.Set("alarmEnabled", true);
                // Stopping writes the state file, which EditState then changes before the restart.
                host.Stop();
                // The one-shot alarm falls due while running; the repeating one fell due just before the start.
                host.EditState(s =>
                {
                    // The one-shot alarm falls due three seconds after the edit; the repeating one
                    // is already five seconds overdue when the driver starts.
                    s["Alarms"][0]["NextDueUtc"] = DateTime.UtcNow.AddSeconds(3);
                    s["Alarms"][1]["NextDueUtc"] = DateTime.UtcNow.AddSeconds(-5);
                });
                host.Start();
                // Both count as ordinary alarm runs, so five seconds overdue is not recorded as
                // missed, whereas ten minutes is in the last test.
                Assert.True(DriverTestHost.WaitFor(() => host.Driver.GetHistory().Count == 2));
                Assert.Contains("clockEvent1:Event 1", host.Raised);
                Assert.All(host.Driver.GetHistory(), h => Assert.Equal("Alarm", h.Kind));
                // Once it has fired, the one-shot alarm switches itself off.
                Assert.False(host.Driver.GetAlarms().Single(a => a.Id == "a1").Enabled);
                var repeating = host.Driver.GetAlarms().Single(a => a.Id == "a2");
                Assert.True(repeating.Enabled);
                // The repeating alarm stays on and moves its next due time into the future.
                Assert.True(DateTime.Parse(repeating.NextDueUtc).ToUniversalTime() > DateTime.UtcNow);
            }
        }

        [Fact]
        public void ProgrammableDelaysStartCancelRenameAndRefuseABadNumber()
        {
            using (var host = new DriverTestHost())
            {
                host.Run("renameDelay", "delayNumber=3", "name=Gate");
                Assert.Equal("Gate", host.Entity.EventName("delayEvent3"));

                // Serialized names before and after show that delay number 11 changes nothing.
                string before = JsonConvert.SerializeObject(host.Driver.GetNames());
                host.Run("startDelay", "delayNumber=11", "seconds=1");
                Assert.Equal(before, JsonConvert.SerializeObject(host.Driver.GetNames()));

                host.Run("startDelay", "delayNumber=2", "minutes=1");
                // Delays is zero-based, so index 1 is delay 2.
                Assert.True(host.Driver.GetNames().Delays[1].Running);
                host.Run("cancelDelay", "delayNumber=2");
                Assert.False(host.Driver.GetNames().Delays[1].Running);

                host.Run("startDelay", "delayNumber=1", "seconds=2");
                Assert.True(DriverTestHost.WaitFor(() => host.Raised.Contains("delayEvent1:Passthru Delay 1")));
                // The cancelled delay 2 never fires, while delay 1 runs to the end.
                Assert.DoesNotContain(host.Raised, e => e.StartsWith("delayEvent2"));
            }
        }

        [Fact]
        public void QuittingSavesAndANewStartRestores()
        {
            using (var host = new DriverTestHost())
            {
                host.Do("addAlarm");
                host.Set("alarmLabel", "Wake");
                host.Do("addTimer");
                host.Set("timerLabel", "Tea");
                host.Do("runTarget");
                Assert.True(DriverTestHost.WaitFor(() => host.Driver.GetHistory().Count == 1));
                // Unloading saves the state file.
                host.Stop();
                Assert.True(File.Exists(host.StateFile));

                host.Start();
                Assert.Equal("Wake", host.Driver.GetAlarms().Single().Label);
                Assert.Equal("Tea", host.Driver.GetTimers().Single().Label);
                Assert.Equal("Tea", host.Driver.GetHistory().Single().Title);
                // The restored alarm keeps its default 07:00 time.
                Assert.Contains("label=\"Wake  07:00", host.Get("extension:uiDefinition"));

                // Cut off after the old save was removed and before the new one took its name.
                host.Stop();
                // Only a .tmp file is left; the restarted driver restores the state from it.
                File.Move(host.StateFile, host.StateFile + ".tmp");
                host.Start();
                Assert.Equal("Wake", host.Driver.GetAlarms().Single().Label);
            }
        }

        [Fact]
        public void AlarmDueWhileTheDriverWasDownIsRecordedAsMissed()
        {
            using (var host = new DriverTestHost())
            {
                host.Do("addAlarm");
                host.Set("alarmLabel", "Wake");
                host.Set("pickEvent1", true);
                host.Set("alarmEnabled", true);
                host.Stop();
                // Ten minutes overdue while stopped: on start it is recorded as Missed and not Ok,
                // the one-shot is switched off, and no event is raised within two seconds.
                host.EditState(s => s["Alarms"][0]["NextDueUtc"] = DateTime.UtcNow.AddMinutes(-10));

                host.Start();
                var missed = host.Driver.GetHistory().Single();
                Assert.Equal("Missed", missed.Kind);
                Assert.Equal("Wake", missed.Title);
                Assert.False(missed.Ok);
                Assert.False(host.Driver.GetAlarms().Single().Enabled);
                Assert.False(DriverTestHost.WaitFor(() => host.Raised.Any(), 2));
            }
        }
    }
}
