using System;
using Sellevan.AlarmClock.Engine.Model;

namespace Sellevan.AlarmClock.Engine.Scheduling
{
    /// <summary>
    /// Works out which alarms, timers and delays have fallen due, and when each alarm next falls due.
    /// </summary>
    public static class ClockScheduler
    {
        /// <summary>
        /// Null alarms are ignored; a disabled alarm loses its next due time rather than keeping a
        /// stale one.
        /// </summary>
        public static void Reschedule(AlarmDefinition alarm, DateTime nowUtc, TimeZoneInfo zone)
        {
            if (alarm == null) { return; }
            alarm.NextDueUtc = alarm.Enabled
                ? Occurrence.NextUtc(alarm.Hour, alarm.Minute, alarm.RepeatDays, nowUtc, zone)
                : (DateTime?)null;
        }

        /// <summary>
        /// Brings the state in line with the clock after a restart: anything whose time passed while
        /// the processor was down is resolved now rather than piling up.
        ///
        /// Alarms and delays keep their saved state, so a restart inside the fire window still runs.
        /// Missed ones roll on and are recorded; timers that ran out while the driver was off are
        /// reported as missed rather than firing long after the event passed.
        /// </summary>
        public static TickResult Restore(ClockState state, DateTime nowUtc, TimeZoneInfo zone)
        {
            nowUtc = Occurrence.AsUtc(nowUtc);
            var changed = false;

            foreach (var alarm in state.Alarms)
            {
                if (!alarm.Enabled)
                {
                    if (alarm.NextDueUtc.HasValue)
                    {
                        alarm.NextDueUtc = null;
                        changed = true;
                    }
                    continue;
                }

                // Restore tells us what CHANGED, so it cannot see through its own work: Reschedule
                // sets the next occurrence, and comparing "differs" after the recomputation always
                // differs — which flagged every restored alarm as changed, every day. Compare before.
                //
                // Beyond the fire window counts as overdue as well, so a restart at 06:30 does not
                // resume the stale 06:00 and go off late.
                if (alarm.NextDueUtc.HasValue && Occurrence.AsUtc(alarm.NextDueUtc.Value) <= nowUtc)
                {
                    // Tick will handle it: fires inside the window, records a miss outside it.
                    continue;
                }

                // A one-shot alarm with a future due time keeps it, so its chosen day is not
                // moved; repeating ones are recomputed.
                if (!alarm.NextDueUtc.HasValue || alarm.IsRepeating)
                {
                    var previous = alarm.NextDueUtc;
                    Reschedule(alarm, nowUtc, zone);
                    changed |= previous != alarm.NextDueUtc;
                }
            }

            // Overdue alarms skipped above are resolved here, with the same window rules as a
            // normal tick.
            var tick = Tick(state, nowUtc, zone);
            tick.Changed = tick.Changed || changed;
            return tick;
        }

        public static TickResult Tick(ClockState state, DateTime nowUtc, TimeZoneInfo zone)
        {
            nowUtc = Occurrence.AsUtc(nowUtc);
            var result = new TickResult();

            foreach (var alarm in state.Alarms)
            {
                TickAlarm(state, alarm, nowUtc, zone, result);
            }

            foreach (var timer in state.Timers)
            {
                TickTimer(state, timer, nowUtc, zone, result);
            }

            foreach (var delay in state.Delays)
            {
                TickDelay(state, delay, nowUtc, zone, result);
            }

            return result;
        }

        private static void TickAlarm(ClockState state, AlarmDefinition alarm, DateTime nowUtc, TimeZoneInfo zone, TickResult result)
        {
            if (!alarm.Enabled)
            {
                if (alarm.NextDueUtc.HasValue)
                {
                    alarm.NextDueUtc = null;
                    result.Changed = true;
                }
                return;
            }

            // An enabled alarm with no due time only gets one scheduled on this pass; it cannot
            // fire until a later tick.
            if (!alarm.NextDueUtc.HasValue)
            {
                Reschedule(alarm, nowUtc, zone);
                result.Changed = true;
                return;
            }

            var due = Occurrence.AsUtc(alarm.NextDueUtc.Value);
            if (due > nowUtc)
            {
                return;
            }

            // Inclusive: an alarm exactly two minutes late still fires. Example: due 06:00:00, now
            // 06:02:00 fires; 06:02:01 is missed.
            if (nowUtc - due <= FireWindow)
            {
                result.Fire.Add(new Due
                {
                    Kind = DueKind.Alarm,
                    Id = alarm.Id,
                    Title = alarm.Label,
                    Actions = (alarm.Actions ?? new ActionSet()).Copy(),
                    DueUtc = due
                });
                alarm.LastFiredUtc = nowUtc;
            }
            else
            {
                // Past the window: the processor was not running when it was due, so it is recorded
                // as missed and the clock moves on to the next alarm.
                result.Missed.Add(History.Add(state, HistoryKind.Missed, alarm.Label,
                    "Alarm due " + Format(due, zone) + " was not run, because the processor was not running then." +
                    (alarm.IsRepeating ? " It will go off again as normal." : string.Empty),
                    nowUtc, ok: false));
            }

            // The next occurrence is computed from now, not from the due time, so a long outage
            // skips every missed repeat rather than replaying them.
            if (alarm.IsRepeating)
            {
                alarm.NextDueUtc = Occurrence.NextUtc(alarm.Hour, alarm.Minute, alarm.RepeatDays, nowUtc, zone);
            }
            else
            {
                // A one-shot alarm switches itself off whether it fired or was missed.
                alarm.Enabled = false;
                alarm.NextDueUtc = null;
            }

            result.Changed = true;
        }

        private static void TickTimer(ClockState state, TimerDefinition timer, DateTime nowUtc, TimeZoneInfo zone, TickResult result)
        {
            if (timer.State != TimerState.Running)
            {
                return;
            }

            // The timer is expired without any history entry, as there is no due time to report.
            if (!timer.EndsUtc.HasValue)
            {
                // A running timer with no end time is bad data, not a running timer.
                timer.State = TimerState.Expired;
                result.Changed = true;
                return;
            }

            var ends = Occurrence.AsUtc(timer.EndsUtc.Value);
            if (ends > nowUtc)
            {
                return;
            }

            if (nowUtc - ends <= FireWindow)
            {
                result.Fire.Add(new Due
                {
                    Kind = DueKind.Timer,
                    Id = timer.Id,
                    Title = timer.Label,
                    Actions = (timer.Actions ?? new ActionSet()).Copy(),
                    DueUtc = ends
                });
            }
            else
            {
                result.Missed.Add(History.Add(state, HistoryKind.Missed, timer.Label,
                    "Timer due to finish " + Format(ends, zone) + " was not run, because the processor was not running then.",
                    nowUtc, ok: false));
            }

            // Fired or missed, the timer ends up expired with no end time, so it cannot be handled
            // twice.
            timer.State = TimerState.Expired;
            timer.EndsUtc = null;
            result.Changed = true;
        }

        private static void TickDelay(ClockState state, DelaySlot delay, DateTime nowUtc, TimeZoneInfo zone, TickResult result)
        {
            if (!delay.EndsUtc.HasValue)
            {
                return;
            }

            var ends = Occurrence.AsUtc(delay.EndsUtc.Value);
            if (ends > nowUtc)
            {
                return;
            }

            if (nowUtc - ends <= FireWindow)
            {
                // A delay fires with an empty action set; only its number and name travel with it.
                result.Fire.Add(new Due
                {
                    Kind = DueKind.Delay,
                    DelayNumber = delay.Number,
                    Title = delay.Name,
                    Actions = new ActionSet(),
                    DueUtc = ends
                });
            }
            else
            {
                result.Missed.Add(History.Add(state, HistoryKind.Missed, delay.Name,
                    "Passthru delay due " + Format(ends, zone) + " was not raised, because the processor was not running then.",
                    nowUtc, ok: false));
            }

            // Clearing both times marks the slot free; the null end time check above then keeps it
            // idle.
            delay.EndsUtc = null;
            delay.StartedUtc = null;
            result.Changed = true;
        }

        /// <summary>The scheduler may run a few seconds late on a busy or freshly started system. Beyond
        /// this, the occurrence is treated as missed rather than fired late.</summary>
        public static readonly TimeSpan FireWindow = TimeSpan.FromMinutes(2);

        public static string Format(DateTime utc, TimeZoneInfo zone)
        {
            // Invariant culture keeps day and month names in English whatever the processor's
            // locale is.
            return Occurrence.ToLocal(utc, zone).ToString("ddd d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
