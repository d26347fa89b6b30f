using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.AlarmClock.Engine.Model;
using Sellevan.AlarmClock.Engine.Scheduling;

namespace Sellevan.AlarmClock.Engine.Editing
{
    /// <summary>
    /// Changes the clock's configuration for commands arriving from another
    /// app (create/edit/delete alarms and timers, name the events, run the
    /// delays), recomputing what is due.
    /// </summary>
    /// <remarks>
    /// Every result names the affected alarm or timer where it returns one.
    /// </remarks>
    public sealed class ClockEditor
    {
        /// <summary>Ten named events and ten delays.</summary>
        public const int EventCount = 10;
        public const int DelayCount = 10;

        /// <summary>Names are limited so a label sits on a dial without crowding out the other labels.</summary>
        public const int MaxNameLength = 40;

        /// <summary>A guard against an app that keeps asking for another alarm.</summary>
        public const int MaxAlarms = 50;
        public const int MaxTimers = 50;

        /// <summary>Sonos chimes are numbered one to ten.</summary>
        public const int MaxChimeId = 10;

        /// <summary>Longest a delay may run: one second short of a day.</summary>
        public const int MaxDurationSeconds = 86399;

        private readonly ClockState _state;
        private readonly Func<DateTime> _utcNow;
        private readonly TimeZoneInfo _zone;

        /// <summary>
        /// A null utcNow falls back to the system clock; zone is passed on unchanged.
        /// </summary>
        public ClockEditor(ClockState state, Func<DateTime> utcNow, TimeZoneInfo zone)
        {
            if (state == null) throw new ArgumentNullException("state");
            _state = state;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _zone = zone;
        }

        public ClockState State { get { return _state; } }

        /// <summary>
        /// A clock function returning a time with no kind is treated as UTC.
        /// </summary>
        private DateTime Now { get { return Occurrence.AsUtc(_utcNow()); } }

        public AlarmDefinition FindAlarm(string id)
        {
            // An empty id matches nothing, so it can never pick out an alarm whose Id is missing.
            return string.IsNullOrEmpty(id) ? null : _state.Alarms.FirstOrDefault(a => a.Id == id);
        }

        /// <summary>
        /// Creates an alarm, optionally with its label, time, days and actions
        /// set in the same step. A new alarm is off until it is switched on.
        /// </summary>
        public EditResult AddAlarm(AlarmChange initial = null)
        {
            // Checked before an id is drawn, so a refused add uses no number.
            if (_state.Alarms.Count >= MaxAlarms)
                return EditResult.Failure("There are already " + MaxAlarms + " alarms. Delete one first.");

            // The label counts from the list size, so with two alarms the next is 'Alarm 3'; the
            // id comes from NextId instead.
            var alarm = new AlarmDefinition
            {
                Id = "a" + NextId(),
                Label = "Alarm " + (_state.Alarms.Count + 1).ToString(CultureInfo.InvariantCulture),
                Hour = 7,
                Minute = 0,
                Enabled = false
            };

            // The initial change lands on the new alarm before it is listed, so a refused change
            // adds nothing.
            if (initial != null)
            {
                var problem = Apply(alarm, initial);
                if (problem != null) return EditResult.Failure(problem);
            }

            _state.Alarms.Add(alarm);
            // Rescheduled after the initial change, so the due time uses the final hour, minute
            // and days.
            ClockScheduler.Reschedule(alarm, Now, _zone);
            return EditResult.Success("Added " + alarm.Label + ".", alarm.Id);
        }

        /// <summary>
        /// Changes any part of an alarm, checking the whole change before any
        /// of it is kept.
        /// </summary>
        public EditResult UpdateAlarm(string id, AlarmChange change)
        {
            var alarm = FindAlarm(id);
            if (alarm == null) return NoSuchAlarm(id);
            // A null change is a no-op that still reports success.
            if (change == null) return EditResult.Success("Nothing to change.", id);

            // Apply to a copy so a bad change leaves the alarm untouched.
            var copy = CopyOf(alarm);
            var problem = Apply(copy, change);
            if (problem != null) return EditResult.Failure(problem);

            // Only the editable fields are taken back. Id, NextDueUtc and LastFiredUtc stay on the
            // original until the reschedule below.
            alarm.Label = copy.Label;
            alarm.Hour = copy.Hour;
            alarm.Minute = copy.Minute;
            alarm.RepeatDays = copy.RepeatDays;
            alarm.Enabled = copy.Enabled;
            alarm.Actions = copy.Actions;

            // Every save reschedules, even one that only renames.
            ClockScheduler.Reschedule(alarm, Now, _zone);
            return EditResult.Success(
                alarm.Enabled
                    ? alarm.Label + " saved. " + Describe.NextAlarm(alarm, Now, _zone) + "."
                    : alarm.Label + " saved, and switched off.",
                id);
        }

        public EditResult SetAlarmEnabled(string id, bool enabled)
        {
            // Going through UpdateAlarm gives switching on or off the same checks, reschedule and
            // message as any other edit.
            return UpdateAlarm(id, new AlarmChange { Enabled = enabled });
        }

        /// <summary>Ticks one day on or off a repeating alarm. Turning all seven off leaves it one-shot.</summary>
        public EditResult SetRepeatDay(string id, DayOfWeek day, bool on)
        {
            var alarm = FindAlarm(id);
            if (alarm == null) return NoSuchAlarm(id);

            // The day is removed first so switching on a day that is already set does not list it
            // twice.
            var days = (alarm.RepeatDays ?? new List<DayOfWeek>()).Where(d => d != day).ToList();
            if (on) days.Add(day);

            // An empty list, from switching the last day off, makes the alarm one-shot.
            return UpdateAlarm(id, new AlarmChange { RepeatDays = days });
        }

        public EditResult DeleteAlarm(string id)
        {
            var alarm = FindAlarm(id);
            if (alarm == null) return NoSuchAlarm(id);

            _state.Alarms.Remove(alarm);
            // The removed alarm's label and id are still reported.
            return EditResult.Success("Deleted " + alarm.Label + ".", id);
        }

        public TimerDefinition FindTimer(string id)
        {
            return string.IsNullOrEmpty(id) ? null : _state.Timers.FirstOrDefault(t => t.Id == id);
        }

        public EditResult AddTimer(TimerChange initial = null)
        {
            if (_state.Timers.Count >= MaxTimers)
                return EditResult.Failure("There are already " + MaxTimers + " timers. Delete one first.");

            var timer = new TimerDefinition
            {
                Id = "t" + NextId(),
                Label = "Timer " + (_state.Timers.Count + 1).ToString(CultureInfo.InvariantCulture),
                Minutes = 5,
                State = TimerState.Idle
            };

            // As with alarms, a refused initial change adds no timer.
            if (initial != null)
            {
                var problem = Apply(timer, initial);
                if (problem != null) return EditResult.Failure(problem);
            }

            // An idle timer has no end time; it gains one only when started.
            _state.Timers.Add(timer);
            return EditResult.Success("Added " + timer.Label + ".", timer.Id);
        }

        /// <summary>Changes a timer's label, duration or actions. A running timer keeps running.</summary>
        public EditResult UpdateTimer(string id, TimerChange change)
        {
            var timer = FindTimer(id);
            if (timer == null) return NoSuchTimer(id);
            if (change == null) return EditResult.Success("Nothing to change.", id);

            // State, StartedUtc and EndsUtc are neither copied nor written back, so a running
            // timer keeps its end time and a new duration applies from the next start.
            var copy = new TimerDefinition
            {
                Label = timer.Label, Hours = timer.Hours, Minutes = timer.Minutes, Seconds = timer.Seconds,
                Actions = (timer.Actions ?? new ActionSet()).Copy()
            };
            var problem = Apply(copy, change);
            if (problem != null) return EditResult.Failure(problem);

            timer.Label = copy.Label;
            timer.Hours = copy.Hours;
            timer.Minutes = copy.Minutes;
            timer.Seconds = copy.Seconds;
            timer.Actions = copy.Actions;
            return EditResult.Success(timer.Label + " saved.", id);
        }

        /// <summary>
        /// Starts a timer for its duration. Repeating the command while it is
        /// running starts it again from the top.
        /// </summary>
        public EditResult StartTimer(string id)
        {
            var timer = FindTimer(id);
            if (timer == null) return NoSuchTimer(id);
            // A zero duration can be saved but not started.
            if (timer.TotalSeconds <= 0)
                return EditResult.Failure(timer.Label + " has no duration. Set hours, minutes or seconds first.");

            var now = Now;
            // Read before State is overwritten, to word the reply.
            var restarting = timer.State == TimerState.Running;

            timer.State = TimerState.Running;
            timer.StartedUtc = now;
            // Example: a 1 h 30 min timer started at 12:00:00 UTC ends at 13:30:00 UTC.
            timer.EndsUtc = now.AddSeconds(timer.TotalSeconds);

            return EditResult.Success(
                timer.Label + (restarting ? " restarted" : " started") + ": " + Describe.Duration(timer.TotalSeconds) + ".",
                id);
        }

        public EditResult CancelTimer(string id)
        {
            var timer = FindTimer(id);
            if (timer == null) return NoSuchTimer(id);
            if (timer.State != TimerState.Running)
                return EditResult.Failure(timer.Label + " is not running.");

            // StartedUtc is kept; only the end time is cleared.
            timer.State = TimerState.Cancelled;
            timer.EndsUtc = null;
            return EditResult.Success(timer.Label + " cancelled.", id);
        }

        public EditResult DeleteTimer(string id)
        {
            var timer = FindTimer(id);
            if (timer == null) return NoSuchTimer(id);

            _state.Timers.Remove(timer);
            return EditResult.Success("Deleted " + timer.Label + ".", id);
        }

        public NamedEvent FindEvent(int number)
        {
            // Looked up by Number, not list position, so a slot absent from the state is reported
            // as missing.
            return _state.Events.FirstOrDefault(e => e.Number == number);
        }

        public DelaySlot FindDelay(int number)
        {
            return _state.Delays.FirstOrDefault(d => d.Number == number);
        }

        /// <summary>
        /// Decides where the clock's tile appears.
        /// </summary>
        public EditResult SetTilePlacement(bool showOnHomePage, bool showOnRoomPage)
        {
            // Both flags are replaced together. Hiding the tile from both pages is allowed.
            _state.Tile = new TileSettings
            {
                ShowOnHomePage = showOnHomePage,
                ShowOnRoomPage = showOnRoomPage
            };

            string where;
            if (showOnHomePage && showOnRoomPage) where = "the Home page and the room page";
            else if (showOnHomePage) where = "the Home page only";
            else if (showOnRoomPage) where = "the room page only";
            else where = "neither page";
            return EditResult.Success("The tile now shows on " + where + ".", null);
        }

        public EditResult RenameEvent(int number, string name)
        {
            var ev = FindEvent(number);
            if (ev == null) return EditResult.Failure("There is no event " + number + ". Events are 1 to " + EventCount + ".");

            string problem;
            var cleaned = CleanName(name, out problem);
            if (problem != null) return EditResult.Failure(problem);

            // Duplicate names are ambiguous on the dial and in an action's response.
            if (_state.Events.Any(e => e.Number != number && string.Equals(e.Name, cleaned, StringComparison.OrdinalIgnoreCase)))
                return EditResult.Failure("Another event is already called '" + cleaned + "'.");

            ev.Name = cleaned;
            return EditResult.Success("Event " + number + " is now '" + cleaned + "'.");
        }

        public EditResult RenameDelay(int number, string name)
        {
            var delay = FindDelay(number);
            if (delay == null) return EditResult.Failure("There is no delay " + number + ". Delays are 1 to " + DelayCount + ".");

            string problem;
            var cleaned = CleanName(name, out problem);
            if (problem != null) return EditResult.Failure(problem);

            delay.Name = cleaned;
            return EditResult.Success("Delay " + number + " is now '" + cleaned + "'.");
        }

        /// <summary>
        /// Starts a delay from the command's own duration. Starting it again
        /// while it is running re-arms it.
        /// </summary>
        public EditResult StartDelay(int number, int hours, int minutes, int seconds)
        {
            var delay = FindDelay(number);
            if (delay == null) return EditResult.Failure("There is no delay " + number + ". Delays are 1 to " + DelayCount + ".");
            if (hours < 0 || minutes < 0 || seconds < 0)
                return EditResult.Failure("A delay cannot be negative.");

            // Worked in long so large inputs cannot wrap before the limit check: 700000 hours is
            // 2,520,000,000 s, beyond int, and is refused. Minutes above 59 are accepted, so 90
            // minutes is 5400 s.
            var total = hours * 3600L + minutes * 60L + seconds;
            if (total > MaxDurationSeconds)
                return EditResult.Failure("A delay can be at most " + Describe.Duration(MaxDurationSeconds) + ".");

            var now = Now;
            // The cast is exact, since total is at most 86399 here.
            delay.DurationSeconds = (int)total;
            delay.StartedUtc = now;
            // A zero total is allowed and ends at the moment it starts.
            delay.EndsUtc = now.AddSeconds(total);
            return EditResult.Success(delay.Name + " started: " + Describe.Duration((int)total) + ".");
        }

        public EditResult CancelDelay(int number)
        {
            var delay = FindDelay(number);
            if (delay == null) return EditResult.Failure("There is no delay " + number + ".");
            if (!delay.IsRunning) return EditResult.Failure(delay.Name + " is not running.");

            // Both times are cleared; the last DurationSeconds is kept.
            delay.EndsUtc = null;
            delay.StartedUtc = null;
            return EditResult.Success(delay.Name + " cancelled.");
        }

        // ----- Applying a change -----------------------------------------

        private string Apply(AlarmDefinition alarm, AlarmChange change)
        {
            // Parts are applied in order and the first problem stops the rest, possibly after
            // earlier parts were written. Callers therefore pass a copy or an alarm not yet
            // listed.
            if (change.Label != null)
            {
                string problem;
                var label = CleanName(change.Label, out problem);
                if (problem != null) return problem;
                alarm.Label = label;
            }

            if (change.Hour.HasValue)
            {
                if (change.Hour.Value < 0 || change.Hour.Value > 23) return "The hour must be 0 to 23.";
                alarm.Hour = change.Hour.Value;
            }

            if (change.Minute.HasValue)
            {
                if (change.Minute.Value < 0 || change.Minute.Value > 59) return "The minute must be 0 to 59.";
                alarm.Minute = change.Minute.Value;
            }

            // Null leaves the days alone; an empty list makes the alarm one-shot.
            if (change.RepeatDays != null)
            {
                if (change.RepeatDays.Any(d => d < DayOfWeek.Sunday || d > DayOfWeek.Saturday))
                    return "A repeat day is not a day of the week.";
                // Duplicates are dropped and the days put in Describe.WeekOrder order.
                alarm.RepeatDays = change.RepeatDays.Distinct().OrderBy(Describe.WeekOrder).ToList();
            }

            if (change.Actions != null)
            {
                var problem = Validate(change.Actions);
                if (problem != null) return problem;
                alarm.Actions = Clean(change.Actions);
            }

            // Applied last, only once every other part has passed.
            if (change.Enabled.HasValue) alarm.Enabled = change.Enabled.Value;
            return null;
        }

        private string Apply(TimerDefinition timer, TimerChange change)
        {
            if (change.Label != null)
            {
                string problem;
                var label = CleanName(change.Label, out problem);
                if (problem != null) return problem;
                timer.Label = label;
            }

            // Parts not given fall back to the current values, so the combined duration is checked
            // as a whole.
            var hours = change.Hours ?? timer.Hours;
            var minutes = change.Minutes ?? timer.Minutes;
            var seconds = change.Seconds ?? timer.Seconds;

            // These caps keep a timer under a day, at most 86399 s.
            if (hours < 0 || hours > 23) return "Hours must be 0 to 23.";
            if (minutes < 0 || minutes > 59) return "Minutes must be 0 to 59.";
            if (seconds < 0 || seconds > 59) return "Seconds must be 0 to 59.";

            timer.Hours = hours;
            timer.Minutes = minutes;
            timer.Seconds = seconds;

            if (change.Actions != null)
            {
                var problem = Validate(change.Actions);
                if (problem != null) return problem;
                timer.Actions = Clean(change.Actions);
            }
            return null;
        }

        private static string Validate(ActionSet actions)
        {
            // A null event list passes. Scene and chime ids are only range-checked here, not
            // looked up.
            if (actions.EventNumbers != null && actions.EventNumbers.Any(n => n < 1 || n > EventCount))
                return "Events are numbered 1 to " + EventCount + ".";
            if (actions.SceneId.HasValue && actions.SceneId.Value <= 0)
                return "That is not a scene on this processor.";
            if (actions.ChimeId.HasValue && (actions.ChimeId.Value < 1 || actions.ChimeId.Value > MaxChimeId))
                return "Sonos chimes are numbered 1 to " + MaxChimeId + ".";
            return null;
        }

        private static ActionSet Clean(ActionSet actions)
        {
            var copy = actions.Copy();
            // Copy never leaves EventNumbers null. Example: [3, 1, 3] becomes [1, 3].
            copy.EventNumbers = copy.EventNumbers.Distinct().OrderBy(n => n).ToList();
            // A name that no longer matches its id is worse than none at all.
            if (!copy.SceneId.HasValue) copy.SceneName = null;
            if (!copy.ChimeId.HasValue) copy.ChimeName = null;
            return copy;
        }

        /// <summary>
        /// Trims a name and checks it. Returns the cleaned name, or null with a
        /// reason if it cannot be used.
        /// </summary>
        public static string CleanName(string name, out string problem)
        {
            problem = null;
            // Control characters can arrive from any client and then appear on the
            // dial, so they are dropped rather than displayed.
            var clean = new string((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
            // Length is counted after control characters are dropped and the ends trimmed: "
            // Wake\n " becomes "Wake", four characters. Null becomes empty and is refused.
            if (clean.Length == 0) { problem = "A name cannot be empty."; return null; }
            if (clean.Length > MaxNameLength) { problem = "A name can be at most " + MaxNameLength + " characters."; return null; }
            return clean;
        }

        private string NextId()
        {
            // Resets a zero or negative counter from a restored state. The current value is handed
            // out, then advanced.
            if (_state.NextId < 1) _state.NextId = 1;
            return (_state.NextId++).ToString(CultureInfo.InvariantCulture);
        }

        private static AlarmDefinition CopyOf(AlarmDefinition alarm)
        {
            // Fresh lists and a fresh action set, so the copy shares nothing with the alarm it was
            // made from.
            return new AlarmDefinition
            {
                Id = alarm.Id,
                Label = alarm.Label,
                Hour = alarm.Hour,
                Minute = alarm.Minute,
                RepeatDays = new List<DayOfWeek>(alarm.RepeatDays ?? new List<DayOfWeek>()),
                Enabled = alarm.Enabled,
                Actions = (alarm.Actions ?? new ActionSet()).Copy()
            };
        }

        private static EditResult NoSuchAlarm(string id)
        {
            // The id is shown only when one was given.
            return EditResult.Failure("That alarm no longer exists" + (string.IsNullOrEmpty(id) ? "." : " (" + id + ")."));
        }

        private static EditResult NoSuchTimer(string id)
        {
            return EditResult.Failure("That timer no longer exists" + (string.IsNullOrEmpty(id) ? "." : " (" + id + ")."));
        }
    }

    /// <summary>The outcome of an edit, with a message saying what happened.</summary>
    public sealed class EditResult
    {
        public bool Ok { get; private set; }
        public string Message { get; private set; }

        /// <summary>The alarm or timer the command changed, where it changed one.</summary>
        public string Id { get; private set; }

        public static EditResult Success(string message, string id = null)
        {
            return new EditResult { Ok = true, Message = message, Id = id };
        }

        public static EditResult Failure(string message)
        {
            // A failure carries no id.
            return new EditResult { Ok = false, Message = message };
        }
    }

    /// <summary>
    /// A part-wise change to an alarm. Every field is optional, so an app that
    /// only wants to rename one can, and leaves the rest alone.
    /// </summary>
    public sealed class AlarmChange
    {
        public string Label { get; set; }
        public int? Hour { get; set; }
        public int? Minute { get; set; }

        /// <summary>Empty for a one-shot alarm, the days for a repeating one.</summary>
        public List<DayOfWeek> RepeatDays { get; set; }

        /// <summary>Whether the alarm is switched on. Null leaves it as it is.</summary>
        public bool? Enabled { get; set; }

        public ActionSet Actions { get; set; }
    }

    /// <summary>
    /// A part-wise change to a timer. A running timer keeps running, so a
    /// change does not silently restart one.
    /// </summary>
    public sealed class TimerChange
    {
        public string Label { get; set; }
        public int? Hours { get; set; }
        public int? Minutes { get; set; }
        public int? Seconds { get; set; }
        public ActionSet Actions { get; set; }
    }
}
