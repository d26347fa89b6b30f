/*
 * Data shapes the setup app reads and sends through the commissioning API. Read-only views cover
 * status, alarms, timers, names, history, scene and chime catalogues and troubleshooting. Request
 * bodies cover saves and delay starts. Several views carry a raw value beside a ready-made text,
 * such as NextDueUtc and NextDueText, so the app can show text without working it out.
 * CommissioningActionResult is what each action returns, and its Ok flag alone decides whether
 * CommissioningApi answers 200 "success" or 400 "fail".
 */
using System.Collections.Generic;

namespace Sellevan.Chome.AlarmClock.Commissioning
{
    /// <summary>
    /// What the setup app reads and sends through the commissioning API. Times are ISO-8601
    /// UTC strings (or null); the JSON uses these property names as they stand.
    /// </summary>
    public class CommissioningStatus
    {
        public bool Licensed { get; set; }
        public string LicenceState { get; set; }
        public string LicenceBlock { get; set; }
        public string TimeZone { get; set; }
        public string ProcessorTime { get; set; }
        public string ProcessorTimeUtc { get; set; }
        public bool ClockRunning { get; set; }
        public string LastTickUtc { get; set; }
        /// <summary>
        /// Nullable, so a status can report a reachability that is neither true nor false; the
        /// Error string beside it carries any text.
        /// </summary>
        public bool? ProcessorApiReachable { get; set; }
        public string ProcessorApiError { get; set; }
        public bool? SonosChimeReachable { get; set; }
        public string SonosChimeError { get; set; }
        public string StatePath { get; set; }
        public string LastSaveError { get; set; }
        public string LastEvent { get; set; }
        public string LastEventTime { get; set; }
        /// <summary>
        /// Plain counts, so the JSON gives 0 rather than null when there is nothing to count.
        /// </summary>
        public int AlarmCount { get; set; }
        public int AlarmsOn { get; set; }
        public int TimersRunning { get; set; }
        public int DelaysRunning { get; set; }
        /// <summary>
        /// NextAlarm is display text, and NextAlarmUtc is the ISO-8601 UTC string for the same
        /// alarm.
        /// </summary>
        public string NextAlarm { get; set; }
        public string NextAlarmUtc { get; set; }
    }

    public class ActionSetView
    {
        public List<int> EventNumbers { get; set; }
        /// <summary>
        /// The nullable ids let an action set name no scene or no chime; SceneName and ChimeName
        /// are text for showing, beside the ids.
        /// </summary>
        public int? SceneId { get; set; }
        public string SceneName { get; set; }
        public int? ChimeId { get; set; }
        public string ChimeName { get; set; }
    }

    public class AlarmView
    {
        public string Id { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Hour and Minute are taken as they are, because nothing in this class limits their range.
        /// </summary>
        public int Hour { get; set; }
        public int Minute { get; set; }
        /// <summary>DayOfWeek numbers: 0 is Sunday, 6 is Saturday.</summary>
        public List<int> RepeatDays { get; set; }
        public bool Enabled { get; set; }
        public ActionSetView Actions { get; set; }
        /// <summary>
        /// Text forms of RepeatDays and Actions for display, sent beside the raw values.
        /// </summary>
        public string RepeatText { get; set; }
        public string ActionsText { get; set; }
        public string NextDueUtc { get; set; }
        public string NextDueText { get; set; }
        public string LastFiredUtc { get; set; }
    }

    public class TimerView
    {
        public string Id { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// The duration is split into three parts, and none of them is normalised here: Seconds of
        /// 90 stays 90.
        /// </summary>
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
        public ActionSetView Actions { get; set; }
        public string ActionsText { get; set; }
        public string State { get; set; }
        public string EndsUtc { get; set; }
        /// <summary>
        /// A countdown in whole seconds, beside EndsUtc.
        /// </summary>
        public int SecondsLeft { get; set; }
        public string StatusText { get; set; }
    }

    public class NamesView
    {
        /// <summary>
        /// The body of GET names, which returns event names and delays together in one reply.
        /// </summary>
        public List<NamedEventView> Events { get; set; }
        public List<DelayView> Delays { get; set; }
    }

    /// <summary>Also the body of POST events/{number} and delays/{number}: {"Name": "..."}.</summary>
    public class NamedEventView
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public string EventId { get; set; }
    }

    public class DelayView
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public string EventId { get; set; }
        public bool Running { get; set; }
        public string EndsUtc { get; set; }
        public int SecondsLeft { get; set; }
    }

    public class HistoryView
    {
        public string TimeUtc { get; set; }
        public string Time { get; set; }
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public bool Ok { get; set; }
    }

    /// <summary>A list read from another system; Reachable is null until it has been asked.</summary>
    public class CatalogueView<T>
    {
        public bool? Reachable { get; set; }
        public string Error { get; set; }
        public List<T> Items { get; set; }
    }

    public class SceneView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Room { get; set; }
        /// <summary>
        /// DisplayName is a separate field from Name and Room, so the app can show it without
        /// joining them.
        /// </summary>
        public string DisplayName { get; set; }
    }

    public class ChimeView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public string DisplayName { get; set; }
    }

    public class TroubleshootReport
    {
        public string GeneratedUtc { get; set; }
        public List<TroubleshootCheckView> Checks { get; set; }
        /// <summary>
        /// One free-text block, apart from the per-check list.
        /// </summary>
        public string SupportReport { get; set; }
    }

    public class TroubleshootCheckView
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Verdict { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Each check carries its own Fix text beside its Verdict and Detail.
        /// </summary>
        public string Fix { get; set; }
    }

    /// <summary>The outcome of one save, delete, run, start, cancel or rename.</summary>
    public class CommissioningActionResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        /// <summary>The id of the item the action made or touched; null on a failure.</summary>
        public string Id { get; set; }

        /// <summary>
        /// The id is optional and defaults to null, for actions that touch no single item.
        /// </summary>
        public static CommissioningActionResult Success(string message, string id = null)
        {
            return new CommissioningActionResult { Ok = true, Message = message, Id = id };
        }

        /// <summary>
        /// A result built here makes CommissioningApi reply with HTTP 400 and status "fail".
        /// </summary>
        public static CommissioningActionResult Failure(string message)
        {
            return new CommissioningActionResult { Ok = false, Message = message };
        }
    }

    /// <summary>No Id adds an alarm; a null part leaves that part as it is.</summary>
    public class AlarmSaveRequest
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public int? Hour { get; set; }
        public int? Minute { get; set; }
        /// <summary>
        /// RepeatDays and Actions are reference types, so null is their "leave as is" value; an
        /// empty list is a real value and differs from null.
        /// </summary>
        public List<int> RepeatDays { get; set; }
        public bool? Enabled { get; set; }
        public ActionSetView Actions { get; set; }
    }

    public class TimerSaveRequest
    {
        /// <summary>
        /// Shaped like AlarmSaveRequest, with a nullable part for each piece of the duration.
        /// </summary>
        public string Id { get; set; }
        public string Label { get; set; }
        public int? Hours { get; set; }
        public int? Minutes { get; set; }
        public int? Seconds { get; set; }
        public ActionSetView Actions { get; set; }
    }

    /// <summary>The body of POST delays/{number}/start; the number comes from the route.</summary>
    public class DelayStartRequest
    {
        /// <summary>
        /// Any Number sent in the JSON is overwritten by CommissioningApi.StartDelay with the
        /// number parsed from the route.
        /// </summary>
        public int Number { get; set; }
        /// <summary>
        /// These are not nullable, so a field left out of the JSON deserializes as 0.
        /// </summary>
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
    }
}
