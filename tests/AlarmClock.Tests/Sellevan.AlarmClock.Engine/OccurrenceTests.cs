using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.AlarmClock.Engine.Model;
using Sellevan.AlarmClock.Engine.Scheduling;
using Xunit;

namespace AlarmClock.Tests.Sellevan.AlarmClock.Engine
{
    public class OccurrenceTests
    {
        // UTC+1, summer time UTC+2 from the last Sunday of March 02:00 to the last Sunday of
        // October 03:00 (31 March and 27 October in 2024), built here so no tz database is needed.
        internal static readonly TimeZoneInfo Zone = TimeZoneInfo.CreateCustomTimeZone("Engine/Test", TimeSpan.FromHours(1),
            "Engine Test", "Engine Standard", "Engine Summer", new[]
            {
                TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(new DateTime(2000, 1, 1), new DateTime(2099, 12, 31), TimeSpan.FromHours(1),
                    TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
                    TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday))
            });

        internal static List<DayOfWeek> Days(string days)
        {
            return days.Length == 0 ? new List<DayOfWeek>() : days.Split(',').Select(d => (DayOfWeek)int.Parse(d)).ToList();
        }

        internal static DateTime Utc(string s)
        {
            return DateTime.ParseExact(s, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        [Theory]
        // Daily 07:00 the day before, on and after the spring change: UTC moves from 06:00 to 05:00.
        [InlineData(7, 0, "", "2024-03-30 00:00", "2024-03-30 06:00")]
        [InlineData(7, 0, "", "2024-03-30 12:00", "2024-03-31 05:00")]
        // 02:30 does not exist on 31 March: it rings at 03:00 local, 01:00 UTC.
        [InlineData(2, 30, "", "2024-03-30 12:00", "2024-03-31 01:00")]
        // 02:30 happens twice on 27 October: the first pass, 00:30 UTC.
        [InlineData(2, 30, "", "2024-10-26 12:00", "2024-10-27 00:30")]
        [InlineData(7, 0, "", "2024-10-26 12:00", "2024-10-27 06:00")]
        // Only today's weekday, with today's time past: a week on (Saturday 2 March 09:00 local).
        [InlineData(9, 0, "6", "2024-03-02 08:00", "2024-03-09 08:00")]
        [InlineData(9, 0, "1,6", "2024-03-02 08:00", "2024-03-04 08:00")]
        // Strictly after: an alarm due exactly now yields the next one.
        [InlineData(9, 0, "", "2024-03-02 08:00", "2024-03-03 08:00")]
        public void NextUtcFollowsTheLocalClockAcrossDaylightSaving(int hour, int minute, string days, string after, string expected)
        {
            Assert.Equal(Utc(expected), Occurrence.NextUtc(hour, minute, Days(days), Utc(after), Zone));
        }

        [Theory]
        [InlineData(24, 0)]
        [InlineData(0, 60)]
        public void NextUtcRefusesAnImpossibleTime(int hour, int minute)
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => Occurrence.NextUtc(hour, minute, null, Utc("2024-03-02 08:00"), Zone));
        }

        [Theory]
        [InlineData("2024-03-31 04:59", "2024-03-30 06:00")]
        [InlineData("2024-03-31 05:00", "2024-03-31 05:00")]
        public void PreviousUtcIsTheLatestAtOrBefore(string at, string expected)
        {
            Assert.Equal(Utc(expected), Occurrence.PreviousUtc(7, 0, null, Utc(at), Zone));
        }

        [Fact]
        public void RepeatingAlarmAcrossTheSpringChangeKeepsItsLocalTime()
        {
            var state = new ClockState();
            state.Alarms.Add(new AlarmDefinition { Id = "a1", Hour = 7, Enabled = true, RepeatDays = new List<DayOfWeek> { DayOfWeek.Saturday, DayOfWeek.Sunday },
                NextDueUtc = Utc("2024-03-30 06:00") });

            Assert.Single(ClockScheduler.Tick(state, Utc("2024-03-30 06:00"), Zone).Fire);
            Assert.Equal(Utc("2024-03-31 05:00"), state.Alarms[0].NextDueUtc);
            Assert.Equal("Sun 31 Mar 07:00", ClockScheduler.Format(state.Alarms[0].NextDueUtc.Value, Zone));
        }
    }
}
