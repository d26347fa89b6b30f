using System.Collections.Generic;
using Sellevan.AlarmClock.Engine.Model;

namespace Sellevan.AlarmClock.Engine.Scheduling
{
    /// <summary>What a scheduler pass found: what to run now, what was missed, and whether the state needs saving.</summary>
    public sealed class TickResult
    {
        /// <summary>
        /// Set whenever the pass modified the state, so the caller knows to save it.
        /// </summary>
        public bool Changed { get; set; }
        public List<Due> Fire { get; } = new List<Due>();
        /// <summary>
        /// Each entry has already been added to the state's history when it appears here.
        /// </summary>
        public List<HistoryEntry> Missed { get; } = new List<HistoryEntry>();
    }
}
