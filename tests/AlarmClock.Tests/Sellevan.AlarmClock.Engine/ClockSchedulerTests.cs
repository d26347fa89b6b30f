/*
 * Checks the clock scheduler. On each Tick it compares alarms, timers and delays with the given
 * time and reports what fires now and what was missed; Restore does the same after downtime.
 * Firing and missing both move the item on: repeating alarms go to their next day, one-shot alarms
 * turn off, timers expire and delays stop. Misses are written to the state's history, a bounded
 * list kept newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.AlarmClock.Engine.Editing;
using Sellevan.AlarmClock.Engine.Model;
using Sellevan.AlarmClock.Engine.Scheduling;
using Xunit;

namespace AlarmClock.Tests.Sellevan.AlarmClock.Engine
{
    public class ClockSchedulerTests
    {
        // Friday 1 March 2024, 06:00 UTC.
        private static readonly DateTime Due = new DateTime(2024, 3, 1, 6, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Builds a normalised state with one enabled 06:00 alarm that raises event 2, repeats on
        /// Friday and Saturday or runs once, and is due at the given time.
        /// </summary>
        private static ClockState StateWith(bool repeating, DateTime? nextDue)
        {
            var state = ClockDefaults.Normalise(new ClockState());
            state.Alarms.Add(new AlarmDefinition
            {
                Id = "a1", Label = "Wake", Hour = 6, Minute = 0, Enabled = true, NextDueUtc = nextDue,
                RepeatDays = repeating ? new List<DayOfWeek> { DayOfWeek.Friday, DayOfWeek.Saturday } : new List<DayOfWeek>(),
                Actions = new ActionSet { EventNumbers = new List<int> { 2 } }
            });
            return state;
        }

        /// <summary>
        /// 120 seconds late still fires and 121 is a miss, so the window includes its 120-second
        /// edge. A miss fires nothing and adds one failed Missed entry to the history.
        /// </summary>
        [Theory]
        [InlineData(120, true, true)]
        [InlineData(121, true, false)]
        [InlineData(0, false, true)]
        [InlineData(121, false, false)]
        public void TickFiresInsideTheWindowAndRecordsAMissOutsideIt(int secondsLate, bool repeating, bool fires)
        {
            var state = StateWith(repeating, Due);
            var now = Due.AddSeconds(secondsLate);

            var result = ClockScheduler.Tick(state, now, TimeZoneInfo.Utc);

            var alarm = state.Alarms[0];
            Assert.True(result.Changed);
            Assert.Equal(fires ? 1 : 0, result.Fire.Count);
            Assert.Equal(fires ? 0 : 1, result.Missed.Count);
            Assert.Equal(fires ? 0 : 1, state.History.Count(h => h.Kind == HistoryKind.Missed && !h.Ok));
            if (fires)
            {
                Assert.Equal(DueKind.Alarm, result.Fire[0].Kind);
                Assert.Equal(new[] { 2 }, result.Fire[0].Actions.EventNumbers);
                // The fired entry carries the alarm's event numbers, and the alarm records the
                // tick time as its last firing.
                Assert.Equal(now, alarm.LastFiredUtc);
            }
            // Either way, a repeating alarm stays on and moves to Saturday 06:00, while a one-shot
            // alarm is switched off with no due time.
            Assert.Equal(repeating, alarm.Enabled);
            Assert.Equal(repeating ? Due.AddDays(1) : (DateTime?)null, alarm.NextDueUtc);
        }

        [Fact]
        public void TickBeforeDueTimeDoesNothingAndAnUnscheduledAlarmOnlyGetsScheduled()
        {
            var state = StateWith(true, Due);
            // One second early, nothing changes.
            var early = ClockScheduler.Tick(state, Due.AddSeconds(-1), TimeZoneInfo.Utc);
            Assert.False(early.Changed);
            Assert.Empty(early.Fire);

            state.Alarms[0].NextDueUtc = null;
            // With no due time the alarm is only scheduled. At Friday 06:00 exactly, that slot is
            // not taken, so the next is Saturday 06:00 and nothing fires.
            var result = ClockScheduler.Tick(state, Due, TimeZoneInfo.Utc);
            Assert.True(result.Changed);
            Assert.Empty(result.Fire);
            Assert.Equal(Due.AddDays(1), state.Alarms[0].NextDueUtc);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RestoreAfterDowntimeRecordsMissedAlarmsInsteadOfRunningThemLate(bool repeating)
        {
            var state = StateWith(repeating, Due);
            var now = Due.AddHours(3);

            // Three hours late is far outside the window, so the alarm is recorded as missed, with
            // its due time in the detail, and it is not run.
            var result = ClockScheduler.Restore(state, now, TimeZoneInfo.Utc);

            var alarm = state.Alarms[0];
            Assert.True(result.Changed);
            Assert.Empty(result.Fire);
            Assert.Single(result.Missed);
            Assert.Equal(HistoryKind.Missed, state.History[0].Kind);
            Assert.Contains("Fri 1 Mar 06:00", state.History[0].Detail);
            Assert.Equal(repeating, alarm.Enabled);
            Assert.Equal(repeating ? Due.AddDays(1) : (DateTime?)null, alarm.NextDueUtc);
        }

        [Fact]
        public void RestoreInsideTheWindowStillFiresAndKeepsFutureOneShots()
        {
            var state = StateWith(true, Due);
            var later = new DateTime(2024, 3, 5, 6, 0, 0, DateTimeKind.Utc);
            // a2 is an enabled one-shot due in the future; a3 is a disabled one that still has a
            // due time.
            state.Alarms.Add(new AlarmDefinition { Id = "a2", Hour = 6, Enabled = true, NextDueUtc = later });
            state.Alarms.Add(new AlarmDefinition { Id = "a3", Hour = 6, Enabled = false, NextDueUtc = later });

            // Thirty seconds late is inside the window, so Restore fires the alarm just as Tick
            // would.
            var result = ClockScheduler.Restore(state, Due.AddSeconds(30), TimeZoneInfo.Utc);

            Assert.Single(result.Fire);
            Assert.Empty(result.Missed);
            // The future one-shot keeps its due time, while the disabled alarm's due time is
            // cleared.
            Assert.Equal(later, state.Alarms[1].NextDueUtc);
            Assert.Null(state.Alarms[2].NextDueUtc);
        }

        [Fact]
        public void TimersAndDelaysFallDue()
        {
            var now = Due;
            // The lambda reads the local now, which never changes, so the timer and the delay both
            // start at Due; each Tick then gets its own time.
            var editor = new ClockEditor(ClockDefaults.Normalise(new ClockState()), () => now, TimeZoneInfo.Utc);
            var id = editor.AddTimer(new TimerChange { Minutes = 1, Actions = new ActionSet { ChimeId = 4 } }).Id;
            editor.StartTimer(id);
            editor.StartDelay(4, 0, 0, 30);

            // At 29 seconds the 30-second delay is not yet due.
            Assert.Empty(ClockScheduler.Tick(editor.State, now.AddSeconds(29), TimeZoneInfo.Utc).Fire);

            // At exactly its end time the delay fires under its default name and stops running.
            var delay = ClockScheduler.Tick(editor.State, now.AddSeconds(30), TimeZoneInfo.Utc).Fire.Single();
            Assert.Equal(DueKind.Delay, delay.Kind);
            Assert.Equal(4, delay.DelayNumber);
            Assert.Equal("Passthru Delay 4", delay.Title);
            Assert.False(editor.FindDelay(4).IsRunning);

            // The one-minute timer fires by 61 seconds and expires, so the next tick fires nothing
            // again.
            var timer = ClockScheduler.Tick(editor.State, now.AddSeconds(61), TimeZoneInfo.Utc).Fire.Single();
            Assert.Equal(DueKind.Timer, timer.Kind);
            Assert.Equal(id, timer.Id);
            Assert.Equal(4, timer.Actions.ChimeId);
            Assert.Equal(TimerState.Expired, editor.FindTimer(id).State);
            Assert.Empty(ClockScheduler.Tick(editor.State, now.AddSeconds(62), TimeZoneInfo.Utc).Fire);
        }

        [Fact]
        public void TimersAndDelaysThatEndedDuringDowntimeAreMissed()
        {
            var state = ClockDefaults.Normalise(new ClockState());
            // t1 ended at Due during the downtime; t2 is running but has no end time.
            state.Timers.Add(new TimerDefinition { Id = "t1", Label = "Tea", Minutes = 5, State = TimerState.Running, EndsUtc = Due });
            state.Timers.Add(new TimerDefinition { Id = "t2", Label = "Bad", Minutes = 5, State = TimerState.Running });
            state.Delays[0].EndsUtc = Due;

            var result = ClockScheduler.Restore(state, Due.AddMinutes(10), TimeZoneInfo.Utc);

            Assert.Empty(result.Fire);
            // Only the timer and the delay that have end times get history entries. The entries
            // are newest first, so the timer was recorded before the delay. Both timers end up
            // expired, and the delay's end time is cleared.
            Assert.Equal(new[] { "Passthru Delay 1", "Tea" }, state.History.Select(h => h.Title));
            Assert.All(state.Timers, t => Assert.Equal(TimerState.Expired, t.State));
            Assert.Null(state.Delays[0].EndsUtc);
        }

        [Fact]
        public void HistoryKeepsTheNewestFiftyFirst()
        {
            var state = new ClockState();
            // 55 entries go into a history whose capacity is 50.
            for (var i = 0; i < 55; i++)
                History.Add(state, HistoryKind.Alarm, "n" + i, null, Due.AddMinutes(i), true);

            Assert.Equal(History.Capacity, state.History.Count);
            // The newest entry sits first, and the five oldest, n0 to n4, are dropped.
            Assert.Equal("n54", state.History[0].Title);
            Assert.Equal("n5", state.History.Last().Title);
            // Add with no state still builds and returns the entry.
            Assert.Equal("x", History.Add(null, HistoryKind.Test, "x", null, Due, true).Title);
        }
    }
}
