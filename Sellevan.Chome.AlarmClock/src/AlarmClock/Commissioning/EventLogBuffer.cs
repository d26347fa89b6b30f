using System.Collections.Generic;
using System.Linq;

namespace Sellevan.Chome.AlarmClock.Commissioning
{
    /// <summary>One line of the driver's activity log, as the setup app's event log shows it.</summary>
    public sealed class EventLogEntry
    {
        /// <summary>UTC, yyyy-MM-ddTHH:mm:ssZ.</summary>
        public string Time { get; set; }
        public string Outcome { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The most recent activity entries, kept in memory for the setup app. The oldest are
    /// dropped once Capacity is reached.
    /// </summary>
    public sealed class EventLogBuffer
    {
        public const int Capacity = 100;

        private readonly LinkedList<EventLogEntry> _entries = new LinkedList<EventLogEntry>();

        public void Add(EventLogEntry entry)
        {
            lock (_entries)
            {
                _entries.AddFirst(entry);
                if (_entries.Count > Capacity) { _entries.RemoveLast(); }
            }
        }

        /// <summary>The latest entry, or null when there is none.</summary>
        public EventLogEntry Newest()
        {
            lock (_entries) { return _entries.First == null ? null : _entries.First.Value; }
        }

        /// <summary>A copy of the entries, newest first.</summary>
        public IReadOnlyList<EventLogEntry> Snapshot()
        {
            lock (_entries) { return _entries.ToList(); }
        }
    }
}
