/*
 * Checks the Describe helpers and ClockDefaults.Normalise. The helpers turn days, durations, due
 * times, actions and alarm or timer state into the short texts shown to users. Normalise turns a
 * missing or hand-edited ClockState into a complete, in-range one. The When cases use the test
 * zone from OccurrenceTests, so UTC and local dates differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.AlarmClock.Engine.Editing;
using Sellevan.AlarmClock.Engine.Model;
using Xunit;

namespace AlarmClock.Tests.Sellevan.AlarmClock.Engine
{
    public class DescribeAndDefaultsTests
    {
        /// <summary>
        /// Named sets are recognised in any order. Other sets are listed Monday first with Sunday
        /// last and duplicates dropped, so "0,2,2" reads "Tue, Sun"; an empty list means Once.
        /// </summary>
        [Theory]
        [InlineData("", "Once")]
        [InlineData("0,1,2,3,4,5,6", "Every day")]
        [InlineData("5,4,3,2,1", "Weekdays")]
        [InlineData("1,2,3,4,5,6", "Mon, Tue, Wed, Thu, Fri, Sat")]
        [InlineData("0,6", "Weekends")]
        [InlineData("0,2,2", "Tue, Sun")]
        public void RepeatDays(string days, string expected)
        {
            Assert.Equal(expected, Describe.RepeatDays(OccurrenceTests.Days(days)));
        }

        /// <summary>
        /// Negative values clamp to "0s", and zero parts are left out: 3725 is 1h, 2m and 5s, while
        /// 3600 is just "1h".
        /// </summary>
        [Theory]
        [InlineData(-5, "0s")]
        [InlineData(3725, "1h 2m 5s")]
        [InlineData(3600, "1h")]
        public void Duration(int seconds, string expected)
        {
            Assert.Equal(expected, Describe.Duration(seconds));
        }

        [Theory]
        // Now is Saturday 2 March 2024 23:30 UTC, already Sunday 00:30 in the test zone.
        [InlineData("2024-03-03 06:00", "today at 07:00")]
        [InlineData("2024-03-04 06:00", "tomorrow at 07:00")]
        [InlineData("2024-03-09 06:00", "Sat at 07:00")]
        [InlineData("2024-03-10 06:00", "Sun 10 Mar at 07:00")]
        public void WhenIsWrittenInTheClocksZone(string utc, string expected)
        {
            // Each 06:00 UTC reads as 07:00 local. The day is written as today or tomorrow, then
            // by weekday up to six days ahead, and with the date added on the seventh day.
            Assert.Equal(expected, Describe.When(OccurrenceTests.Utc(utc), OccurrenceTests.Utc("2024-03-02 23:30"), OccurrenceTests.Zone));
        }

        [Fact]
        public void ActionsAndSummaries()
        {
            // Only event 2 has a name here; event 3 falls back to "Event 3".
            var events = new[] { new NamedEvent { Number = 2, Name = "Lights" } };
            Assert.Equal("Does nothing yet", Describe.Actions(new ActionSet(), events));
            // Clauses are joined with "; " and only the first is capitalised. A chime name is used
            // in place of its id, and a null event list still works, giving "Plays chime 4".
            Assert.Equal("Raises Lights, Event 3; recalls scene 7; plays Bell",
                Describe.Actions(new ActionSet { EventNumbers = new List<int> { 2, 3 }, SceneId = 7, ChimeId = 1, ChimeName = "Bell" }, events));
            Assert.Equal("Plays chime 4", Describe.Actions(new ActionSet { ChimeId = 4 }, null));

            var now = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            // 60.2 seconds left shows as 1m 1s, so part seconds round up. Once past the end, the
            // time left shows 0s and the state still reads running.
            var timer = new TimerDefinition { Minutes = 5, State = TimerState.Running, EndsUtc = now.AddSeconds(60.2) };
            Assert.Equal("5m, running, 1m 1s left", Describe.TimerSummary(timer, now));
            timer.EndsUtc = now.AddSeconds(-3);
            Assert.Equal("5m, running, 0s left", Describe.TimerSummary(timer, now));

            // A disabled alarm shows Off. Once enabled, it shows its next time in the same wording
            // as When, here 13:00 today.
            var alarm = new AlarmDefinition { Hour = 6, Minute = 5, NextDueUtc = now.AddHours(1) };
            Assert.Equal("06:05  Once  Off", Describe.AlarmSummary(alarm, now, TimeZoneInfo.Utc));
            alarm.Enabled = true;
            Assert.Equal("06:05  Once  Next: today at 13:00", Describe.AlarmSummary(alarm, now, TimeZoneInfo.Utc));
        }

        [Fact]
        public void NormaliseOfNothingGivesTenEventsAndTenDelays()
        {
            // A null state gives a fresh one whose events and delays are numbered 1 to 10 and
            // named by number.
            var state = ClockDefaults.Normalise(null);
            Assert.Equal(Enumerable.Range(1, 10), state.Events.Select(e => e.Number));
            Assert.Equal("Event 10", state.Events[9].Name);
            Assert.Equal(Enumerable.Range(1, 10), state.Delays.Select(d => d.Number));
            Assert.Equal("Passthru Delay 1", state.Delays[0].Name);
        }

        [Fact]
        public void NormaliseTidiesAHandEditedState()
        {
            var stamp = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            // Each part below breaks a rule that Normalise repairs: zero versions and ids, null
            // parts, out-of-range values, duplicate ids and numbers, and too much history.
            var state = new ClockState
            {
                SchemaVersion = 0, NextId = 0, Tile = null, Events = null,
                Alarms = new List<AlarmDefinition>
                {
                    new AlarmDefinition { Id = "a1", Label = "One", Hour = 30, Minute = -4, Actions = null,
                        RepeatDays = new List<DayOfWeek> { DayOfWeek.Sunday, (DayOfWeek)9, DayOfWeek.Monday, DayOfWeek.Sunday } },
                    null,
                    new AlarmDefinition { Id = "a1", Label = " ", Actions = new ActionSet { EventNumbers = new List<int> { 12, 4, 0, 4 }, SceneId = -1, SceneName = "x", ChimeId = 11, ChimeName = "y" } },
                },
                Timers = new List<TimerDefinition>
                {
                    new TimerDefinition { Id = "a1", Hours = 40, Seconds = 99, State = TimerState.Cancelled, EndsUtc = stamp },
                    new TimerDefinition { Id = "t9", State = TimerState.Running, EndsUtc = stamp },
                },
                Delays = new List<DelaySlot>
                {
                    new DelaySlot { Number = 3, Name = "Porch", StartedUtc = stamp },
                    new DelaySlot { Number = 3, Name = "Second" },
                    new DelaySlot { Number = 11, Name = "Out" },
                },
                History = Enumerable.Range(0, 60).Select(i => new HistoryEntry { Title = "h" + i }).ToList(),
            };

            // Normalise changes the state in place; its return value is not used here.
            ClockDefaults.Normalise(state);

            // One id set for alarms and timers: later holders of "a1" get fresh ids from NextId.
            Assert.Equal(new[] { "a1", "a2", "t3", "t9" }, state.Alarms.Select(a => a.Id).Concat(state.Timers.Select(t => t.Id)));
            // NextId ends at 4, one past t3, the last id handed out.
            Assert.Equal(4, state.NextId);
            // A blank label becomes "Alarm".
            Assert.Equal("Alarm", state.Alarms[1].Label);
            // Hour 30 clamps to 23 and minute -4 to 0.
            Assert.Equal("23:00", Describe.TimeOfDay(state.Alarms[0].Hour, state.Alarms[0].Minute));
            // Day 9 and the second Sunday are dropped, and the rest are sorted Monday first.
            Assert.Equal(new List<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Sunday }, state.Alarms[0].RepeatDays);
            var actions = state.Alarms[1].Actions;
            // Events 12 and 0 are out of range and the repeated 4 is dropped. The out-of-range
            // scene and chime ids are removed, and their names with them.
            Assert.Equal(new[] { 4 }, actions.EventNumbers);
            Assert.True(actions.SceneId == null && actions.SceneName == null && actions.ChimeId == null && actions.ChimeName == null);
            // 40 hours clamps to 23 and 99 seconds to 59. A cancelled timer loses its end time,
            // while a running one keeps it.
            Assert.Equal(23 * 3600 + 59, state.Timers[0].TotalSeconds);
            Assert.Null(state.Timers[0].EndsUtc);
            Assert.Equal(stamp, state.Timers[1].EndsUtc);
            // Slot 3 keeps the first "Porch" entry with its start time cleared; the duplicate and
            // slot 11 are dropped.
            Assert.Equal("Porch", state.Delays[2].Name);
            Assert.Null(state.Delays[2].StartedUtc);
            // Missing slots up to 10 are filled with defaults.
            Assert.Equal("Passthru Delay 10", state.Delays[9].Name);
            // History is cut to 50 from the end, so h0 stays first.
            Assert.Equal(50, state.History.Count);
            Assert.Equal("h0", state.History[0].Title);
            // Null events give the ten defaults, and schema version 0 becomes 1.
            Assert.Equal(10, state.Events.Count);
            Assert.Equal(1, state.SchemaVersion);
        }
    }
}
