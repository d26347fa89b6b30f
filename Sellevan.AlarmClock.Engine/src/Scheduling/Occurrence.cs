using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellevan.AlarmClock.Engine.Scheduling
{
    /// <summary>
    /// Works out when an alarm at a clock time, on some days, next happens.
    /// Written on its own, and independently of Vera, so it can be tested
    /// on any machine.
    /// </summary>
    public static class Occurrence
    {
        /// <summary>
        /// The next moment (UTC) at which an alarm at hour:minute on the given
        /// days is due, strictly after the supplied moment. Seconds are always
        /// zero.
        /// </summary>
        public static DateTime NextUtc(
            int hour, int minute, IEnumerable<DayOfWeek> days,
            DateTime afterUtc, TimeZoneInfo zone)
        {
            if (hour < 0 || hour > 23) throw new ArgumentOutOfRangeException("hour");
            if (minute < 0 || minute > 59) throw new ArgumentOutOfRangeException("minute");

            // A null zone means the machine's own zone, as in every method here.
            zone = zone ?? TimeZoneInfo.Local;
            afterUtc = AsUtc(afterUtc);
            // Null or no days means the alarm is due every day.
            var set = days == null ? new HashSet<DayOfWeek>() : new HashSet<DayOfWeek>(days);
            var isDaily = set.Count == 0;

            var local = TimeZoneInfo.ConvertTimeFromUtc(afterUtc, zone);
            // Days are walked in the zone's calendar, not UTC's, so the weekday test matches the
            // day the user sees.
            var day = local.Date;

            // Nine days cover a full week plus slack. A set holding only today's weekday, with
            // today's time already past, is found at offset 7.
            for (var offset = 0; offset <= 8; offset++)
            {
                var candidate = day.AddDays(offset);
                if (!isDaily && !set.Contains(candidate.DayOfWeek)) continue;

                var utc = ToUtc(candidate.AddHours(hour).AddMinutes(minute), zone);
                // Strictly later, so an alarm due at exactly afterUtc yields its following
                // occurrence.
                if (utc > afterUtc) return utc;
            }
            throw new InvalidOperationException("No occurrence found within a week.");
        }

        /// <summary>
        /// The most recent scheduled occurrence at or before a moment, used to
        /// recognise an alarm that should have rung while the clock was off.
        /// </summary>
        public static DateTime? PreviousUtc(
            int hour, int minute, IEnumerable<DayOfWeek> days,
            DateTime atOrBeforeUtc, TimeZoneInfo zone)
        {
            zone = zone ?? TimeZoneInfo.Local;
            atOrBeforeUtc = AsUtc(atOrBeforeUtc);
            var set = days == null ? new HashSet<DayOfWeek>() : new HashSet<DayOfWeek>(days);
            var isDaily = set.Count == 0;

            var local = TimeZoneInfo.ConvertTimeFromUtc(atOrBeforeUtc, zone);
            var day = local.Date;

            // Runs newest first, from a day ahead back to eight days behind, so the first match at
            // or before the moment is the most recent one.
            for (var offset = 1; offset >= -8; offset--)
            {
                var candidate = day.AddDays(offset);
                if (!isDaily && !set.Contains(candidate.DayOfWeek)) continue;

                var utc = ToUtc(candidate.AddHours(hour).AddMinutes(minute), zone);
                if (utc <= atOrBeforeUtc) return utc;
            }
            return null;
        }

        /// <summary>
        /// Converts a local wall-clock time to UTC. A time that does not exist
        /// (spring forward) is moved on to the first time that does; an
        /// ambiguous one (fall back) is taken as the first of the two.
        /// </summary>
        public static DateTime ToUtc(DateTime local, TimeZoneInfo zone)
        {
            zone = zone ?? TimeZoneInfo.Local;
            // Kind is cleared so the time is read as wall-clock time in zone; ConvertTimeToUtc
            // rejects a Local or Utc kind paired with a different zone.
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);

            var guard = 0;
            // Moves on one minute at a time, capped at a day of steps. A one-hour gap from 02:00
            // to 03:00 moves 02:30 on to 03:00.
            while (zone.IsInvalidTime(local) && guard++ < 1440)
                local = local.AddMinutes(1);

            if (zone.IsAmbiguousTime(local))
            {
                // The later of the repeated offsets is the first occurrence of
                // the repeated hour, because clocks go back, not forward.
                var longest = zone.GetAmbiguousTimeOffsets(local).Max();
                // Example: a fall-back from +01:00 to +00:00 makes 01:30 ambiguous; 01:30 minus
                // one hour gives 00:30 UTC, the first pass.
                return DateTime.SpecifyKind(local - longest, DateTimeKind.Utc);
            }
            return TimeZoneInfo.ConvertTimeToUtc(local, zone);
        }

        public static DateTime ToLocal(DateTime utc, TimeZoneInfo zone)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(AsUtc(utc), zone ?? TimeZoneInfo.Local);
        }

        public static DateTime AsUtc(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc: return value;
                case DateTimeKind.Local: return value.ToUniversalTime();
                // A value with no kind is taken as already UTC and relabelled without shifting.
                default: return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }
        }
    }
}
