namespace Sellevan.AlarmClock.Engine.Troubleshooting
{
    /// <summary>One line of the troubleshooting page: what was checked, the verdict, and what to do about it.</summary>
    public sealed class TroubleshootCheck
    {
        /// <summary>
        /// Stable key for the check, distinct from the title shown to the installer; each evaluator
        /// method sets its own literal.
        /// </summary>
        public string Id { get; set; }
        public string Title { get; set; }
        public Verdict Verdict { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Left null when there is nothing to do, as on a pass or an informational result.
        /// </summary>
        public string Fix { get; set; }
    }
}
