using System;
using System.Collections.Generic;

namespace Sellevan.AlarmClock.Engine.Model
{
    /// <summary>
    /// Everything the tile remembers between runs. Kept serialisable on its
    /// own so the whole clock can be backed up, reset, or restored.
    /// </summary>
    public class ClockState
    {
        /// <summary>
        /// A new state is stamped with this version through SchemaVersion's default.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// The editor draws ids for alarms and timers from the one NextId counter, so a number is
        /// never used by both.
        /// </summary>
        public List<AlarmDefinition> Alarms { get; set; } = new List<AlarmDefinition>();
        public List<TimerDefinition> Timers { get; set; } = new List<TimerDefinition>();
        public List<NamedEvent> Events { get; set; } = new List<NamedEvent>();
        public List<DelaySlot> Delays { get; set; } = new List<DelaySlot>();
        public List<HistoryEntry> History { get; set; } = new List<HistoryEntry>();

        /// <summary>Next number to hand out to an alarm or timer.</summary>
        public int NextId { get; set; } = 1;

        /// <summary>Where the tile appears in the cPanel interface.</summary>
        public TileSettings Tile { get; set; } = new TileSettings();
    }

    /// <summary>
    /// Which cPanel pages the clock's tile appears on.
    /// </summary>
    public class TileSettings
    {
        /// <summary>The Home page.</summary>
        public bool ShowOnHomePage { get; set; } = true;

        /// <summary>The room page.</summary>
        public bool ShowOnRoomPage { get; set; } = true;
    }

    /// <summary>
    /// The three things any alarm, timer or delay can make happen. An empty
    /// set is valid - a timer with no actions simply tells you it has ended.
    /// </summary>
    public class ActionSet
    {
        /// <summary>
        /// Named events (1-10) to run.
        /// </summary>
        public List<int> EventNumbers { get; set; } = new List<int>();

        /// <summary>Vera scene to run, if any.</summary>
        public int? SceneId { get; set; }

        /// <summary>Name last seen for the scene, kept so a deleted scene is explained rather than silent.</summary>
        public string SceneName { get; set; }

        /// <summary>Sonos chime number to sound, if any.</summary>
        public int? ChimeId { get; set; }

        /// <summary>
        /// Cleared whenever ChimeId is absent once actions pass through the editor.
        /// </summary>
        public string ChimeName { get; set; }

        /// <summary>
        /// A null event list counts as empty, and a set holding only names without ids is empty
        /// too.
        /// </summary>
        public bool IsEmpty
        {
            get { return (EventNumbers == null || EventNumbers.Count == 0) && !SceneId.HasValue && !ChimeId.HasValue; }
        }

        public ActionSet Copy()
        {
            // A fresh event list, so editing the copy's events never changes the original's; a
            // null list comes back empty.
            return new ActionSet
            {
                EventNumbers = EventNumbers == null ? new List<int>() : new List<int>(EventNumbers),
                SceneId = SceneId,
                SceneName = SceneName,
                ChimeId = ChimeId,
                ChimeName = ChimeName,
            };
        }
    }

    public class AlarmDefinition
    {
        /// <summary>
        /// Given as 'a' plus a number from NextId when the editor creates the alarm.
        /// </summary>
        public string Id { get; set; }
        public string Label { get; set; }

        /// <summary>0-23 the way cPanel's time picker gives them.</summary>
        public int Hour { get; set; }

        /// <summary>0-59.</summary>
        public int Minute { get; set; }

        /// <summary>
        /// Days it repeats on. Empty for a one-shot alarm.
        /// </summary>
        public List<DayOfWeek> RepeatDays { get; set; } = new List<DayOfWeek>();

        /// <summary>
        /// False by default; the editor adds alarms switched off.
        /// </summary>
        public bool Enabled { get; set; }

        public ActionSet Actions { get; set; } = new ActionSet();

        /// <summary>When it is next due, in UTC. Cleared when a one-shot alarm has gone.</summary>
        public DateTime? NextDueUtc { get; set; }

        /// <summary>When it last fired, in UTC. Independent of NextDueUtc so a missed alarm can still be spotted.</summary>
        public DateTime? LastFiredUtc { get; set; }

        /// <summary>
        /// A null or empty RepeatDays means one-shot.
        /// </summary>
        public bool IsRepeating
        {
            get { return RepeatDays != null && RepeatDays.Count > 0; }
        }
    }

    public class TimerDefinition
    {
        public string Id { get; set; }
        public string Label { get; set; }

        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }

        public TimerState State { get; set; }

        /// <summary>When it began, in UTC, while it is running.</summary>
        public DateTime? StartedUtc { get; set; }

        /// <summary>
        /// When it finishes, in UTC, while it is running. End times are stored
        /// rather than counts down the duration so a restart of the plugin does
        /// not stretch or lose a timer.
        /// </summary>
        public DateTime? EndsUtc { get; set; }

        /// <summary>
        /// Example: 1 h 30 min 5 s gives 5405. Within the editor's limits the largest is 23:59:59,
        /// which is 86399.
        /// </summary>
        public int TotalSeconds
        {
            get { return Hours * 3600 + Minutes * 60 + Seconds; }
        }

        public ActionSet Actions { get; set; } = new ActionSet();
    }

    /// <summary>One of the ten named events the clock publishes for Vera to use.</summary>
    public class NamedEvent
    {
        public int Number { get; set; }
        public string Name { get; set; }
    }

    /// <summary>One of the ten delay slots that run a named event later.</summary>
    public class DelaySlot
    {
        public int Number { get; set; }

        public string Name { get; set; }

        public int DurationSeconds { get; set; }

        public DateTime? StartedUtc { get; set; }
        public DateTime? EndsUtc { get; set; }

        /// <summary>
        /// Running is decided by EndsUtc alone. Cancelling clears it, while DurationSeconds keeps
        /// the last length.
        /// </summary>
        public bool IsRunning
        {
            get { return EndsUtc.HasValue; }
        }
    }

    public class HistoryEntry
    {
        public DateTime TimeUtc { get; set; }
        public HistoryKind Kind { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// An entry counts as successful unless set otherwise.
        /// </summary>
        public bool Ok { get; set; } = true;
    }

    /// <summary>
    /// Only Running keeps an end time when the state is tidied.
    /// </summary>
    public enum TimerState
    {
        Idle,
        Running,
        Cancelled,
        Expired
    }

    /// <summary>
    /// Kinds of history entry the clock records.
    /// </summary>
    public enum HistoryKind
    {
        Alarm,
        Timer,
        Delay,
        Missed,
        Skipped,
        Test
    }
}
