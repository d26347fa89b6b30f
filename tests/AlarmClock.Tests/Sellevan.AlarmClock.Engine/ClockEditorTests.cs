/*
 * Checks the clock editor, which validates changes to alarms, timers, passthrough delays, event
 * names and tile placement and applies them to a ClockState. Every editor is built from a
 * normalised empty state with a fixed clock and UTC, so all due times are exact. The tests show
 * that a refused change leaves the state untouched and that alarms and timers draw ids from one
 * counter. They also show that enabling or editing an alarm recomputes its next due time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.AlarmClock.Engine.Editing;
using Sellevan.AlarmClock.Engine.Model;
using Xunit;

namespace AlarmClock.Tests.Sellevan.AlarmClock.Engine
{
    public class ClockEditorTests
    {
        // Friday 1 March 2024, 12:00 UTC.
        private static readonly DateTime Now = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        private static ClockEditor NewEditor()
        {
            // The lambda always returns the fixed Friday noon, so every time the editor computes
            // is predictable.
            return new ClockEditor(ClockDefaults.Normalise(new ClockState()), () => Now, TimeZoneInfo.Utc);
        }

        [Fact]
        public void AddUpdateRepeatAndDeleteAnAlarm()
        {
            var editor = NewEditor();
            // A new alarm has its label trimmed of spaces and line breaks, and it starts disabled
            // with no due time.
            var added = editor.AddAlarm(new AlarmChange { Label = " Wake\n ", Hour = 6, Minute = 30 });
            Assert.True(added.Ok);
            var alarm = editor.FindAlarm(added.Id);
            Assert.Equal("Wake", alarm.Label);
            Assert.False(alarm.Enabled);
            Assert.Null(alarm.NextDueUtc);

            Assert.True(editor.SetAlarmEnabled(alarm.Id, true).Ok);
            // At Friday 12:00, a 06:30 alarm has already passed for today, so the next is Saturday
            // 2 March 06:30. DateTime equality compares ticks and ignores Kind, so the
            // unspecified-kind expectation still matches.
            Assert.Equal(new DateTime(2024, 3, 2, 6, 30, 0), alarm.NextDueUtc);

            // Monday only: the next one is Monday 4 March.
            Assert.True(editor.SetRepeatDay(alarm.Id, DayOfWeek.Monday, true).Ok);
            // Setting a day that is already set succeeds and does not add it twice.
            Assert.True(editor.SetRepeatDay(alarm.Id, DayOfWeek.Monday, true).Ok);
            Assert.Equal(new List<DayOfWeek> { DayOfWeek.Monday }, alarm.RepeatDays);
            Assert.Equal(new DateTime(2024, 3, 4, 6, 30, 0), alarm.NextDueUtc);

            // The update replaces the repeat days and the actions. Days come back Monday-first
            // with Sunday last, event numbers are sorted with the duplicate dropped, and a scene
            // name without a scene id is cleared.
            var upd = editor.UpdateAlarm(alarm.Id, new AlarmChange { RepeatDays = new List<DayOfWeek> { DayOfWeek.Sunday, DayOfWeek.Friday },
                Actions = new ActionSet { EventNumbers = new List<int> { 3, 1, 3 }, SceneName = "stale" } });
            Assert.True(upd.Ok);
            Assert.Equal(new List<DayOfWeek> { DayOfWeek.Friday, DayOfWeek.Sunday }, alarm.RepeatDays);
            Assert.Equal(new[] { 1, 3 }, alarm.Actions.EventNumbers);
            Assert.Null(alarm.Actions.SceneName);
            // From Friday 12:00 the Friday 06:30 slot is gone, so the next of Friday and Sunday is
            // Sunday 3 March.
            Assert.Equal(new DateTime(2024, 3, 3, 6, 30, 0), alarm.NextDueUtc);

            Assert.True(editor.DeleteAlarm(alarm.Id).Ok);
            Assert.Empty(editor.State.Alarms);
        }

        /// <summary>
        /// Each change breaks one rule: hour 25, minute 60, a day value outside DayOfWeek, a blank
        /// label, a 41-character label, event 11 when events run 1 to 10, scene id 0, or chime id
        /// 11.
        /// </summary>
        public static IEnumerable<object[]> BadAlarmChanges()
        {
            yield return new object[] { new AlarmChange { Hour = 25 } };
            yield return new object[] { new AlarmChange { Minute = 60 } };
            yield return new object[] { new AlarmChange { RepeatDays = new List<DayOfWeek> { (DayOfWeek)9 } } };
            yield return new object[] { new AlarmChange { Label = " \t" } };
            yield return new object[] { new AlarmChange { Label = new string('x', 41) } };
            yield return new object[] { new AlarmChange { Actions = new ActionSet { EventNumbers = new List<int> { 11 } } } };
            yield return new object[] { new AlarmChange { Actions = new ActionSet { SceneId = 0 } } };
            yield return new object[] { new AlarmChange { Actions = new ActionSet { ChimeId = 11 } } };
        }

        [Theory]
        [MemberData(nameof(BadAlarmChanges))]
        public void BadAlarmChangeIsRefusedAndLeavesNothingChanged(AlarmChange change)
        {
            var editor = NewEditor();
            // A refused add leaves no alarm behind.
            Assert.False(editor.AddAlarm(change).Ok);
            Assert.Empty(editor.State.Alarms);

            // The default alarm is at hour 7, labelled "Alarm 1" and disabled; the asserts below
            // check that none of this moved.
            var id = editor.AddAlarm().Id;
            // Enabled is sent along with the bad field, so the test also shows that the valid part
            // of a refused update is not applied.
            change.Enabled = true;
            var result = editor.UpdateAlarm(id, change);
            Assert.False(result.Ok);
            Assert.Null(result.Id);
            var alarm = editor.FindAlarm(id);
            Assert.Equal(7, alarm.Hour);
            Assert.Equal("Alarm 1", alarm.Label);
            Assert.False(alarm.Enabled);
        }

        [Fact]
        public void UnknownIdsAreRefused()
        {
            var editor = NewEditor();
            // Unknown, empty and null ids are all refused rather than thrown on.
            Assert.False(editor.UpdateAlarm("a9", new AlarmChange { Hour = 1 }).Ok);
            Assert.False(editor.SetRepeatDay("", DayOfWeek.Monday, true).Ok);
            Assert.False(editor.DeleteAlarm(null).Ok);
            Assert.False(editor.StartTimer("t9").Ok);
            Assert.False(editor.UpdateTimer("t9", new TimerChange()).Ok);
            Assert.False(editor.DeleteTimer("t9").Ok);
        }

        [Fact]
        public void AlarmCountIsCapped()
        {
            var editor = NewEditor();
            for (var i = 0; i < ClockEditor.MaxAlarms; i++) Assert.True(editor.AddAlarm().Ok);
            Assert.False(editor.AddAlarm().Ok);
            // The refused add uses no id: MaxAlarms successful adds leave NextId at MaxAlarms + 1.
            Assert.Equal(ClockEditor.MaxAlarms + 1, editor.State.NextId);
        }

        [Fact]
        public void TimerStartRestartCancelAndRefusals()
        {
            var editor = NewEditor();
            // The alarm takes the first id from the shared counter, so the timer becomes t2.
            editor.AddAlarm();
            var id = editor.AddTimer(new TimerChange { Hours = 1, Minutes = 30, Seconds = 0 }).Id;
            Assert.Equal("t2", id);
            var timer = editor.FindTimer(id);

            Assert.Contains("started: 1h 30m", editor.StartTimer(id).Message);
            // Started at 12:00 for 1h 30m, the timer ends at 13:30.
            Assert.Equal(new DateTime(2024, 3, 1, 13, 30, 0), timer.EndsUtc);
            Assert.Contains("restarted", editor.StartTimer(id).Message);

            // 24 hours is over the limit. Setting only the minutes to 0 keeps the 1-hour part and
            // leaves the running timer and its end time as they were.
            Assert.False(editor.UpdateTimer(id, new TimerChange { Hours = 24 }).Ok);
            Assert.True(editor.UpdateTimer(id, new TimerChange { Minutes = 0 }).Ok);
            Assert.Equal(TimerState.Running, timer.State);
            Assert.Equal(new DateTime(2024, 3, 1, 13, 30, 0), timer.EndsUtc);

            // Cancelling clears the end time, and a second cancel is refused because nothing is
            // running.
            Assert.True(editor.CancelTimer(id).Ok);
            Assert.Equal(TimerState.Cancelled, timer.State);
            Assert.Null(timer.EndsUtc);
            Assert.False(editor.CancelTimer(id).Ok);

            // With hours also set to 0 the duration is zero, which is accepted as a setting but
            // refused when starting.
            Assert.True(editor.UpdateTimer(id, new TimerChange { Hours = 0 }).Ok);
            Assert.False(editor.StartTimer(id).Ok);
        }

        /// <summary>
        /// Delay 11 does not exist, since slots run 1 to 10. Negative minutes and 24 hours are out
        /// of range. 700000 hours, more than int.MaxValue once counted in seconds, is refused too.
        /// </summary>
        [Theory]
        [InlineData(11, 0, 1, 0)]
        [InlineData(1, 0, -1, 0)]
        [InlineData(1, 24, 0, 0)]
        [InlineData(1, 700000, 0, 0)]
        public void BadDelayStartIsRefused(int number, int h, int m, int s)
        {
            var editor = NewEditor();
            Assert.False(editor.StartDelay(number, h, m, s).Ok);
            // No slot is left running after a refusal.
            Assert.All(editor.State.Delays, d => Assert.False(d.IsRunning));
        }

        [Fact]
        public void DelayStartCancelAndRename()
        {
            var editor = NewEditor();
            // Delay minutes are not capped at 59 here: 90 minutes is 5400 seconds, ending 90
            // minutes after the fixed now.
            Assert.True(editor.StartDelay(3, 0, 90, 0).Ok);
            var delay = editor.FindDelay(3);
            Assert.Equal(5400, delay.DurationSeconds);
            Assert.Equal(Now.AddSeconds(5400), delay.EndsUtc);
            Assert.True(editor.CancelDelay(3).Ok);
            Assert.False(delay.IsRunning);
            // A second cancel is refused because the delay is no longer running.
            Assert.False(editor.CancelDelay(3).Ok);
            Assert.False(editor.CancelDelay(11).Ok);

            // Renaming works on a stopped delay.
            Assert.True(editor.RenameDelay(3, "Porch").Ok);
            Assert.Equal("Porch", delay.Name);
            Assert.False(editor.RenameDelay(11, "x").Ok);
        }

        [Fact]
        public void EventRenameRefusesDuplicatesAndUnknownNumbers()
        {
            var editor = NewEditor();
            // Event 2 may take a different case of its own name. Names are compared ignoring case,
            // so event 3 cannot take "LIGHTS" and keeps its default name.
            Assert.True(editor.RenameEvent(2, "Lights").Ok);
            Assert.True(editor.RenameEvent(2, "lights").Ok);
            Assert.False(editor.RenameEvent(3, "LIGHTS").Ok);
            Assert.False(editor.RenameEvent(11, "x").Ok);
            Assert.Equal("Event 3", editor.FindEvent(3).Name);
        }

        [Theory]
        [InlineData(true, true, "the Home page and the room page")]
        [InlineData(false, true, "the room page only")]
        [InlineData(false, false, "neither page")]
        public void TilePlacement(bool home, bool room, string where)
        {
            var editor = NewEditor();
            // The message names where the tile will show, and both flags are stored as given.
            Assert.Contains(where, editor.SetTilePlacement(home, room).Message);
            Assert.Equal(home, editor.State.Tile.ShowOnHomePage);
            Assert.Equal(room, editor.State.Tile.ShowOnRoomPage);
        }
    }
}
