using System;
using Sellevan.AlarmClock.Engine.Model;

namespace Sellevan.AlarmClock.Engine.Scheduling
{
    /// <summary>An alarm, timer or delay that has fallen due and should run its actions now.</summary>
    public sealed class Due
    {
        public DueKind Kind { get; set; }
        /// <summary>
        /// Set for alarms and timers; delays are identified by DelayNumber and leave this null.
        /// </summary>
        public string Id { get; set; }
        /// <summary>The delay's number, for delays only.</summary>
        public int DelayNumber { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// A copy of the definition's actions, so later edits to the alarm do not change what this
        /// firing runs.
        /// </summary>
        public ActionSet Actions { get; set; }
        public DateTime DueUtc { get; set; }
    }
}
