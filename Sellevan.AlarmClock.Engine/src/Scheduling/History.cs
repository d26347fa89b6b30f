using System;
using Sellevan.AlarmClock.Engine.Model;

namespace Sellevan.AlarmClock.Engine.Scheduling
{
    /// <summary>
    /// The recent-history list for alarms, timers and delays.
    ///
    /// This is what answers "did my alarm go off?" when the person at the keypad was asleep. Entries
    /// are added when an alarm runs, when it is missed because the processor was down, and when a
    /// timer or delay finishes — so the two outcomes are kept apart rather than both looking like
    /// success.
    /// </summary>
    public static class History
    {
        /// <summary>How many entries are kept. Oldest are dropped first.</summary>
        public const int Capacity = 50;

        /// <summary>
        /// Adds an entry at the front of the history, drops any that have fallen off the end, and
        /// returns it so the caller can log or publish it.
        /// </summary>
        public static HistoryEntry Add(ClockState state, HistoryKind kind, string title, string detail, DateTime nowUtc, bool ok)
        {
            var entry = new HistoryEntry
            {
                TimeUtc = Occurrence.AsUtc(nowUtc),
                Kind = kind,
                Title = title,
                Detail = detail,
                Ok = ok
            };

            // The entry is returned even when the add below drops it because state is null.
            Add(state, entry);
            return entry;
        }

        public static void Add(ClockState state, HistoryEntry entry)
        {
            // Null state or entry is silently ignored rather than thrown.
            if (state == null || entry == null)
            {
                return;
            }

            if (state.History == null)
            {
                state.History = new System.Collections.Generic.List<HistoryEntry>();
            }

            // Newest first, so index 0 is always the latest entry.
            state.History.Insert(0, entry);

            // Trims from the end, dropping the oldest; a list loaded over capacity is cut down to
            // 50 here.
            while (state.History.Count > Capacity)
            {
                state.History.RemoveAt(state.History.Count - 1);
            }
        }
    }
}
