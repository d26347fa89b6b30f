/*
 * Brings a clock state into a consistent shape before it is used. Normalise replaces null lists
 * and settings, drops null entries, clamps times into range, gives every alarm and timer an id no
 * other item in the state shares, and rebuilds the event and delay tables so they hold exactly one
 * entry per slot number. NextId is shared state: FreshId reads and advances it, so ids handed out
 * here are not reused later. Action sets are tidied by NormaliseActions, and the numbered tables
 * by the generic Numbered helper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.AlarmClock.Engine.Model;
using Sellevan.AlarmClock.Engine.Scheduling;

namespace Sellevan.AlarmClock.Engine.Editing
{
    /// <summary>
    /// Tidies a loaded or hand-edited clock state into shape: defaults filled in, values clamped,
    /// ids made unique, and events and delays numbered 1 to 10.
    /// </summary>
    public static class ClockDefaults
    {
        /// <summary>
        /// Used both for new events and to fill blank names, e.g. 3 gives "Event 3".
        /// </summary>
        public static string DefaultEventName(int number) { return "Event " + number.ToString(CultureInfo.InvariantCulture); }

        public static string DefaultDelayName(int number) { return "Passthru Delay " + number.ToString(CultureInfo.InvariantCulture); }

        public static ClockState Normalise(ClockState state)
        {
            state = state ?? new ClockState();
            state.Alarms = (state.Alarms ?? new List<AlarmDefinition>()).Where(delegate(AlarmDefinition a) { return a != null; }).ToList();
            state.Timers = (state.Timers ?? new List<TimerDefinition>()).Where(delegate(TimerDefinition t) { return t != null; }).ToList();
            // Keeps the first History.Capacity entries in their stored order and drops the rest.
            state.History = (state.History ?? new List<HistoryEntry>()).Where(delegate(HistoryEntry h) { return h != null; }).Take(History.Capacity).ToList();
            if (state.NextId < 1) state.NextId = 1;
            if (state.Tile == null) state.Tile = new TileSettings();

            // One set covers alarms and timers alike, so a timer cannot keep an id already used by
            // an alarm; the first item with a given id keeps it and any later copy is renamed.
            var ids = new HashSet<string>();
            foreach (AlarmDefinition alarm in state.Alarms)
            {
                if (string.IsNullOrEmpty(alarm.Id) || !ids.Add(alarm.Id)) alarm.Id = FreshId(state, "a", ids);
                if (string.IsNullOrWhiteSpace(alarm.Label)) alarm.Label = "Alarm";
                alarm.Hour = Clamp(alarm.Hour, 0, 23);
                alarm.Minute = Clamp(alarm.Minute, 0, 59);
                // Out-of-range enum values and repeats are dropped, then days are sorted Monday
                // first via WeekOrder, which puts Sunday last.
                alarm.RepeatDays = (alarm.RepeatDays ?? new List<DayOfWeek>()).Where(delegate(DayOfWeek d) { return d >= DayOfWeek.Sunday && d <= DayOfWeek.Saturday; })
                    .Distinct().OrderBy(Describe.WeekOrder).ToList();
                alarm.Actions = NormaliseActions(alarm.Actions);
            }

            foreach (TimerDefinition timer in state.Timers)
            {
                if (string.IsNullOrEmpty(timer.Id) || !ids.Add(timer.Id)) timer.Id = FreshId(state, "t", ids);
                if (string.IsNullOrWhiteSpace(timer.Label)) timer.Label = "Timer";
                timer.Hours = Clamp(timer.Hours, 0, 23);
                timer.Minutes = Clamp(timer.Minutes, 0, 59);
                timer.Seconds = Clamp(timer.Seconds, 0, 59);
                timer.Actions = NormaliseActions(timer.Actions);
                // A finish time only means something while running, so any other state loses it.
                if (timer.State != TimerState.Running) timer.EndsUtc = null;
            }

            // Numbered returns exactly EventCount entries, reusing stored ones by number and
            // creating defaults for the gaps.
            state.Events = Numbered(state.Events, ClockEditor.EventCount, delegate(int n) { return new NamedEvent { Number = n, Name = DefaultEventName(n) }; },
                delegate(NamedEvent e) { return e.Number; }, delegate(NamedEvent e) { if (string.IsNullOrWhiteSpace(e.Name)) e.Name = DefaultEventName(e.Number); });
            state.Delays = Numbered(state.Delays, ClockEditor.DelayCount, delegate(int n) { return new DelaySlot { Number = n, Name = DefaultDelayName(n) }; },
                delegate(DelaySlot d) { return d.Number; }, delegate(DelaySlot d) { if (string.IsNullOrWhiteSpace(d.Name)) d.Name = DefaultDelayName(d.Number); if (d.EndsUtc == null) d.StartedUtc = null; });

            // Set last, so the version is only stamped once every step above has run.
            state.SchemaVersion = ClockState.CurrentSchemaVersion;
            return state;
        }

        /// <summary>
        /// Advances NextId until the candidate is unseen: with NextId 3 and "a3" taken, it returns
        /// "a4" and leaves NextId at 5.
        /// </summary>
        private static string FreshId(ClockState state, string prefix, HashSet<string> seen)
        {
            string candidate;
            do { candidate = prefix + state.NextId++.ToString(CultureInfo.InvariantCulture); }
            while (!seen.Add(candidate));
            return candidate;
        }

        private static ActionSet NormaliseActions(ActionSet actions)
        {
            actions = actions ?? new ActionSet();
            actions.EventNumbers = (actions.EventNumbers ?? new List<int>()).Where(delegate(int n) { return n >= 1 && n <= ClockEditor.EventCount; })
                .Distinct().OrderBy(delegate(int n) { return n; }).ToList();
            // A scene id of zero or below counts as no scene, and a name without an id is cleared
            // with it.
            if (actions.SceneId != null && actions.SceneId.Value <= 0) actions.SceneId = null;
            if (actions.SceneId == null) actions.SceneName = null;
            // Chime ids outside 1 to MaxChimeId are dropped, along with their name.
            if (actions.ChimeId != null && (actions.ChimeId.Value < 1 || actions.ChimeId.Value > ClockEditor.MaxChimeId)) actions.ChimeId = null;
            if (actions.ChimeId == null) actions.ChimeName = null;
            return actions;
        }

        private static List<T> Numbered<T>(List<T> existing, int count, Func<int, T> create, Func<T, int> number, Action<T> tidy) where T : class
        {
            var byNumber = new Dictionary<int, T>();
            foreach (T item in existing ?? new List<T>())
            {
                if (item == null) continue;
                int n = number(item);
                // The first item for each number wins; duplicates and numbers outside 1 to count
                // are discarded.
                if (n >= 1 && n <= count && !byNumber.ContainsKey(n)) byNumber[n] = item;
            }
            var result = new List<T>();
            for (int n = 1; n <= count; n++)
            {
                T item;
                if (!byNumber.TryGetValue(n, out item)) item = create(n);
                // Tidy runs on reused and newly created items alike.
                tidy(item);
                result.Add(item);
            }
            return result;
        }

        private static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
    }
}
