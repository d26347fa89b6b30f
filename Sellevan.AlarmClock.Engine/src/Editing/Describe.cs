/*
 * Turns clock state into short English text for display. Day sets become phrases like "Weekdays"
 * or a Monday-first list, seconds become "1h 2m 5s", and UTC moments are converted through the
 * zone and named relative to today. The alarm and timer summaries join these smaller pieces, and
 * Actions turns an action set into one sentence, looking event names up by number. All number and
 * date formatting uses the invariant culture.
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
    /// Plain-English descriptions of clock state.
    /// </summary>
    public static class Describe
    {
        private static readonly DayOfWeek[] Week =
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        };

        public static IList<DayOfWeek> WeekMondayFirst { get { return Week; } }

        /// <summary>
        /// Sunday maps to 7 and other days keep their enum value 1 to 6, so sorting by this puts
        /// Monday first.
        /// </summary>
        public static int WeekOrder(DayOfWeek day) { return day == DayOfWeek.Sunday ? 7 : (int)day; }

        public static string ShortDay(DayOfWeek day) { return CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedDayName(day); }

        public static string RepeatDays(IEnumerable<DayOfWeek> days)
        {
            // A set collapses repeats, so the count checks below see distinct days only.
            var set = days == null ? new HashSet<DayOfWeek>() : new HashSet<DayOfWeek>(days);
            if (set.Count == 0) return "Once";
            if (set.Count == 7) return "Every day";
            DayOfWeek[] weekdays = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
            if (set.Count == 5 && weekdays.All(set.Contains)) return "Weekdays";
            if (set.Count == 2 && set.Contains(DayOfWeek.Saturday) && set.Contains(DayOfWeek.Sunday)) return "Weekends";
            // Any other set is listed Monday first, e.g. Wednesday and Monday give "Mon, Wed".
            return string.Join(", ", WeekMondayFirst.Where(set.Contains).Select(ShortDay));
        }

        /// <summary>
        /// Pads both parts to two digits, e.g. 7 and 5 give "07:05".
        /// </summary>
        public static string TimeOfDay(int hour, int minute) { return hour.ToString("00", CultureInfo.InvariantCulture) + ":" + minute.ToString("00", CultureInfo.InvariantCulture); }

        public static string Duration(int totalSeconds)
        {
            // Negative input is treated as zero.
            if (totalSeconds < 0) totalSeconds = 0;
            int hours = totalSeconds / 3600;
            int minutes = (totalSeconds % 3600) / 60;
            int seconds = totalSeconds % 60;
            var parts = new List<string>();
            if (hours > 0) parts.Add(hours.ToString(CultureInfo.InvariantCulture) + "h");
            if (minutes > 0) parts.Add(minutes.ToString(CultureInfo.InvariantCulture) + "m");
            // Zero units are left out, but seconds are always written if nothing else was, so 3600
            // gives "1h", 3725 gives "1h 2m 5s" and 0 gives "0s".
            if (seconds > 0 || parts.Count == 0) parts.Add(seconds.ToString(CultureInfo.InvariantCulture) + "s");
            return string.Join(" ", parts);
        }

        /// <summary>When a UTC moment falls, written for the clock's own sense of today and tomorrow.</summary>
        public static string When(DateTime utc, DateTime nowUtc, TimeZoneInfo zone)
        {
            DateTime local = Occurrence.ToLocal(utc, zone);
            DateTime today = Occurrence.ToLocal(nowUtc, zone).Date;
            string time = local.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Compares calendar dates in the zone, not elapsed hours, so 23:50 tonight is "today"
            // and 00:10 is "tomorrow".
            if (local.Date == today) return "today at " + time;
            if (local.Date == today.AddDays(1)) return "tomorrow at " + time;
            // Any date before today plus seven days gets only its short day name.
            if (local.Date < today.AddDays(7)) return ShortDay(local.DayOfWeek) + " at " + time;
            return local.ToString("ddd d MMM", CultureInfo.InvariantCulture) + " at " + time;
        }

        /// <summary>An alarm's next ring, or "Off" when it will not ring.</summary>
        public static string NextAlarm(AlarmDefinition alarm, DateTime nowUtc, TimeZoneInfo zone)
        {
            // Null, disabled, or with no computed due time all read as "Off".
            if (alarm == null || !alarm.Enabled || alarm.NextDueUtc == null) return "Off";
            return "Next: " + When(alarm.NextDueUtc.Value, nowUtc, zone);
        }

        public static string AlarmSummary(AlarmDefinition alarm, DateTime nowUtc, TimeZoneInfo zone)
        {
            return TimeOfDay(alarm.Hour, alarm.Minute) + "  " + RepeatDays(alarm.RepeatDays) + "  " + NextAlarm(alarm, nowUtc, zone);
        }

        public static string TimerSummary(TimerDefinition timer, DateTime nowUtc)
        {
            string span = Duration(timer.TotalSeconds);
            switch (timer.State)
            {
                case TimerState.Running:
                    // Rounds up, so 0.2 seconds left shows as "1s left"; a past end time or a
                    // missing one shows "0s left".
                    int left = timer.EndsUtc == null ? 0 : (int)Math.Ceiling((Occurrence.AsUtc(timer.EndsUtc.Value) - Occurrence.AsUtc(nowUtc)).TotalSeconds);
                    return span + ", running, " + Duration(Math.Max(0, left)) + " left";
                case TimerState.Cancelled:
                    return span + ", cancelled";
                case TimerState.Expired:
                    return span + ", finished";
                // Any state not named above reads as not started.
                default:
                    return span + ", not started";
            }
        }

        /// <summary>The whole consequence of a ringing, joined into a sentence.</summary>
        public static string Actions(ActionSet actions, IEnumerable<NamedEvent> events)
        {
            if (actions == null || actions.IsEmpty) return "Does nothing yet";
            var parts = new List<string>();
            if (actions.EventNumbers != null && actions.EventNumbers.Count > 0)
            {
                IEnumerable<string> raised = actions.EventNumbers.Select(delegate(int n)
                {
                    // Looks each event number up in the given list; a missing or unnamed event
                    // falls back to "Event n".
                    NamedEvent named = events == null ? null : events.FirstOrDefault(delegate(NamedEvent e) { return e.Number == n; });
                    return named != null && !string.IsNullOrEmpty(named.Name) ? named.Name : "Event " + n.ToString();
                });
                parts.Add("Raises " + string.Join(", ", raised));
            }
            if (actions.SceneId != null)
                parts.Add("recalls " + (string.IsNullOrEmpty(actions.SceneName) ? "scene " + actions.SceneId.Value : actions.SceneName));
            if (actions.ChimeId != null)
                parts.Add("plays " + (string.IsNullOrEmpty(actions.ChimeName) ? "chime " + actions.ChimeId.Value : actions.ChimeName));
            string sentence = string.Join("; ", parts);
            // Parts are joined with semicolons and only the first letter is raised, e.g. "Raises
            // Lights; recalls scene 4".
            return char.ToUpperInvariant(sentence[0]) + sentence.Substring(1);
        }
    }
}
