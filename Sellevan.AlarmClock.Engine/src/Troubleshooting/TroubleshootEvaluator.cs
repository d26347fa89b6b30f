using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.AlarmClock.Engine.Model;

namespace Sellevan.AlarmClock.Engine.Troubleshooting
{
    /// <summary>
    /// The facts the troubleshooting page is built from, gathered by the driver (which alone has
    /// access to the processor) and evaluated here, where they can be tested.
    /// </summary>
    public sealed class TroubleshootInputs
    {
        /// <summary>Licence state (Unverified, Licensed or Rejected), from the licence module.</summary>
        public string LicenceState { get; set; }
        public string LicenceDetail { get; set; }
        public DateTime NowUtc { get; set; }
        public string TimeZoneName { get; set; }
        /// <summary>Seconds since the scheduler last ticked, or null if it never has.</summary>
        public double? SecondsSinceTick { get; set; }
        /// <summary>The reason the last save failed, or null / empty.</summary>
        public string LastSaveError { get; set; }

        /// <summary>Whether the processor's Web API was reachable and authorised, or null if we have
        /// not tried yet. A false here is the thing installers miss.</summary>
        public bool? ProcessorApiOk { get; set; }
        public string ProcessorApiError { get; set; }
        public int SceneCount { get; set; }

        /// <summary>Whether the SELLEVAN Sonos Chime driver answered, or null if we have not tried.</summary>
        public bool? SonosChimeOk { get; set; }
        public int ChimeCount { get; set; }

        public ClockState State { get; set; }

        /// <summary>The scene ids the processor still has, so references to deleted scenes can be flagged.</summary>
        public ICollection<int> KnownSceneIds { get; set; }
    }

    /// <summary>
    /// Turns the driver's state into a list of checks with an answer, so the person on site is not
    /// left to work out why their alarm did nothing.
    /// </summary>
    public static class TroubleshootEvaluator
    {
        /// <summary>A tick is sent once a second, so 30 seconds of silence means the scheduler is not
        /// running at all — and alarms will not go off, whatever else is configured.</summary>
        public const double StalledTickSeconds = 30;

        /// <summary>
        /// Always returns eight checks in this fixed order, whatever the inputs; a null State is
        /// treated as an empty clock.
        /// </summary>
        public static IList<TroubleshootCheck> Evaluate(TroubleshootInputs inputs)
        {
            var list = new List<TroubleshootCheck>();
            var state = inputs.State ?? new ClockState();

            list.Add(Licence(inputs));
            list.Add(Scheduler(inputs));
            list.Add(Clock(inputs));
            list.Add(Saving(inputs));
            list.Add(Alarms(state));
            list.Add(Scenes(inputs, state));
            list.Add(Chimes(inputs, state));
            list.Add(Missed(inputs, state));

            return list;
        }

        private static TroubleshootCheck Licence(TroubleshootInputs inputs)
        {
            var check = new TroubleshootCheck { Id = "licence", Title = "Licence" };

            switch (inputs.LicenceState)
            {
                case "Licensed":
                    check.Verdict = Verdict.Pass;
                    check.Detail = "The driver is licensed.";
                    break;

                case "Unverified":
                    // A site whose processor cannot reach the licence server should keep running.
                    check.Verdict = Verdict.Warn;
                    check.Detail = "The licence server could not be reached and no licence is cached. " +
                                   "Alarms still run. " + (inputs.LicenceDetail ?? string.Empty);
                    check.Fix = "Check the processor can reach licensing.vendor.example over HTTPS, then re-apply the driver configuration.";
                    break;

                case "Rejected":
                    check.Verdict = Verdict.Fail;
                    check.Detail = "The licence was refused, so alarms and timers go off without running their actions. " +
                                   (inputs.LicenceDetail ?? string.Empty);
                    check.Fix = "Enter a valid licence key in the driver configuration.";
                    break;

                // Any state other than the three known strings, including null, is read as no
                // licence key entered.
                default:
                    check.Verdict = Verdict.Fail;
                    check.Detail = "No licence key has been entered, so alarms and timers do not run their actions.";
                    check.Fix = "Enter the licence key in the driver configuration.";
                    break;
            }

            return check;
        }

        private static TroubleshootCheck Scheduler(TroubleshootInputs inputs)
        {
            var check = new TroubleshootCheck { Id = "scheduler", Title = "Scheduler" };

            if (!inputs.SecondsSinceTick.HasValue)
            {
                check.Verdict = Verdict.Fail;
                check.Detail = "The scheduler has not started.";
                check.Fix = "Restart the driver. If it persists, send the driver log to SELLEVAN support.";
            }
            else if (inputs.SecondsSinceTick.Value > StalledTickSeconds)
            {
                // This is the failure no amount of other configuration can explain, so it gets its
                // own check rather than being left to show up as a pile of silent alarms.
                check.Verdict = Verdict.Fail;
                check.Detail = "The scheduler last ran " + ((int)inputs.SecondsSinceTick.Value) +
                               " seconds ago, so alarms are not being checked.";
                check.Fix = "Restart the driver and send the driver log to SELLEVAN support.";
            }
            else
            {
                check.Verdict = Verdict.Pass;
                check.Detail = "Checking alarms every second.";
            }

            return check;
        }

        private static TroubleshootCheck Clock(TroubleshootInputs inputs)
        {
            // The one thing the driver can state but not fix: whether the processor's clock is right.
            // Shown plainly so the person on site can compare it with their phone.
            var check = new TroubleshootCheck { Id = "clock", Title = "Processor clock" };

            // A year before 2024 can only mean the clock was never set, so every due time computed
            // from it would be wrong.
            if (inputs.NowUtc.Year < 2024)
            {
                check.Verdict = Verdict.Fail;
                check.Detail = "The processor thinks it is " + inputs.NowUtc.ToString("yyyy-MM-dd") + ".";
                check.Fix = "Set the processor's time and time zone, and check it can reach a time server.";
                return check;
            }

            check.Verdict = Verdict.Info;
            check.Detail = "Time zone: " + (string.IsNullOrEmpty(inputs.TimeZoneName) ? "unknown" : inputs.TimeZoneName) +
                           ". Compare the times on this page with a clock you trust.";
            return check;
        }

        private static TroubleshootCheck Saving(TroubleshootInputs inputs)
        {
            var check = new TroubleshootCheck { Id = "saving", Title = "Saving alarms" };

            if (string.IsNullOrEmpty(inputs.LastSaveError))
            {
                check.Verdict = Verdict.Pass;
                check.Detail = "Alarms and timers are saved on the processor.";
            }
            else
            {
                check.Verdict = Verdict.Fail;
                check.Detail = "The last save failed: " + inputs.LastSaveError + ". Changes will be lost at the next restart.";
                check.Fix = "Check the processor's storage is not full, then make any change to save again.";
            }

            return check;
        }

        private static TroubleshootCheck Alarms(ClockState state)
        {
            var check = new TroubleshootCheck { Id = "alarms", Title = "Alarms" };

            // Computed before the empty test below, so an empty alarm list yields empty lists here
            // rather than an error.
            var active = state.Alarms.Where(a => a.Enabled).ToList();
            var noAction = active.Where(a => a.Actions == null || a.Actions.IsEmpty).ToList();

            // Checked on all alarms, not just enabled ones, so a site with only disabled alarms
            // still reaches the pass line as "0 of N".
            if (state.Alarms.Count == 0)
            {
                check.Verdict = Verdict.Info;
                check.Detail = "No alarms set up yet.";
                return check;
            }

            // Only enabled alarms are flagged; a disabled alarm with no actions is not a problem.
            if (noAction.Count > 0)
            {
                check.Verdict = Verdict.Warn;
                check.Detail = string.Join(", ", noAction.Select(a => a.Label)) +
                               (noAction.Count == 1 ? " is" : " are") + " switched on but will do nothing when it goes off.";
                check.Fix = "Give each alarm an event, a lighting scene or a chime.";
                return check;
            }

            check.Verdict = Verdict.Pass;
            // Example: 2 enabled out of 5 gives "2 of 5 alarm(s) switched on."
            check.Detail = active.Count + " of " + state.Alarms.Count + " alarm(s) switched on.";
            return check;
        }

        private static TroubleshootCheck Scenes(TroubleshootInputs inputs, ClockState state)
        {
            var check = new TroubleshootCheck { Id = "scenes", Title = "Lighting scenes" };
            var used = Users(state, a => a.SceneId.HasValue);

            // Null means the API has not been tried yet, which is reported as information rather
            // than a failure.
            if (!inputs.ProcessorApiOk.HasValue)
            {
                check.Verdict = Verdict.Info;
                check.Detail = used.Count == 0 ? "Nothing recalls a lighting scene." : "Not checked.";
                return check;
            }

            if (inputs.ProcessorApiOk == false)
            {
                // Without an alarm or timer recalling a scene the unreachable API only matters
                // later, so it warns instead of failing.
                check.Verdict = used.Count == 0 ? Verdict.Warn : Verdict.Fail;
                check.Detail = "Cannot read scenes from the processor: " + (inputs.ProcessorApiError ?? "no reason given") +
                               (used.Count == 0 ? "" : " " + string.Join(", ", used) + " will not recall " + (used.Count == 1 ? "its" : "their") + " scene.");
                check.Fix = "In Crestron Home, check the Web API is enabled, then reboot the processor. Enabling it does not take effect until a reboot.";
                return check;
            }

            // With no scene list, references cannot be checked and the check passes on the scene
            // count alone.
            if (inputs.KnownSceneIds != null)
            {
                // A scene chosen from a full list cannot be deleted out from under us, so a stale
                // reference means it was typed in by hand or taken from an older list.
                var stale = state.Alarms.Where(a => a.Actions != null && a.Actions.SceneId.HasValue &&
                                !inputs.KnownSceneIds.Contains(a.Actions.SceneId.Value))
                    .Select(a => a.Label)
                    .Concat(state.Timers.Where(t => t.Actions != null && t.Actions.SceneId.HasValue &&
                                !inputs.KnownSceneIds.Contains(t.Actions.SceneId.Value))
                            .Select(t => t.Label))
                    .ToList();

                if (stale.Count > 0)
                {
                    check.Verdict = Verdict.Fail;
                    check.Detail = string.Join(", ", stale) + " recall a scene the processor no longer has.";
                    check.Fix = "Pick the scene again for each of them.";
                    return check;
                }
            }

            check.Verdict = Verdict.Pass;
            check.Detail = inputs.SceneCount + " lighting scene(s) available.";
            return check;
        }

        private static TroubleshootCheck Chimes(TroubleshootInputs inputs, ClockState state)
        {
            var check = new TroubleshootCheck { Id = "chimes", Title = "Sonos Chime" };
            var used = Users(state, a => a.ChimeId.HasValue);

            // An unanswered chime driver is only informational when nothing uses a chime, since
            // that driver is optional.
            if (!inputs.SonosChimeOk.HasValue || (inputs.SonosChimeOk == false && used.Count == 0))
            {
                check.Verdict = Verdict.Info;
                check.Detail = used.Count == 0 ? "Nothing plays a chime. The SELLEVAN Sonos Chime driver is optional." : "Not checked.";
                return check;
            }

            if (inputs.SonosChimeOk == false)
            {
                check.Verdict = Verdict.Fail;
                check.Detail = "The SELLEVAN Sonos Chime driver did not answer, so " + string.Join(", ", used) +
                               " will not play " + (used.Count == 1 ? "its" : "their") + " chime.";
                check.Fix = "Install or restart the SELLEVAN Sonos Chime driver on this processor.";
                return check;
            }

            // A responding driver with no enabled chimes warns even if nothing uses chimes yet.
            check.Verdict = inputs.ChimeCount == 0 ? Verdict.Warn : Verdict.Pass;
            check.Detail = inputs.ChimeCount == 0
                ? "The Sonos Chime driver answered but has no enabled chimes."
                : inputs.ChimeCount + " chime(s) available.";
            check.Fix = inputs.ChimeCount == 0 ? "Enable a preset in the Sonos Chime driver." : null;
            return check;
        }

        private static TroubleshootCheck Missed(TroubleshootInputs inputs, ClockState state)
        {
            var check = new TroubleshootCheck { Id = "missed", Title = "Missed alarms" };

            // The seven-day window is measured from the inputs' clock, so a wrong processor clock
            // also skews this count.
            var weekAgo = inputs.NowUtc.AddDays(-7);
            var recent = state.History.Where(h => h.Kind == HistoryKind.Missed && h.TimeUtc >= weekAgo).ToList();
            // Missed entries are counted in their own list, so an entry is never counted in both.
            var failed = state.History.Where(h => !h.Ok && h.Kind != HistoryKind.Missed && h.TimeUtc >= weekAgo).ToList();

            if (recent.Count == 0 && failed.Count == 0)
            {
                check.Verdict = Verdict.Pass;
                check.Detail = "Nothing missed or failed in the last 7 days.";
                return check;
            }

            check.Verdict = Verdict.Warn;
            // Example: 2 missed and 1 failed gives "2 missed while the processor was down, 1 went
            // off with an action that failed, in the last 7 days."
            check.Detail = (recent.Count > 0 ? recent.Count + " missed while the processor was down" : "") +
                           (recent.Count > 0 && failed.Count > 0 ? ", " : "") +
                           (failed.Count > 0 ? failed.Count + " went off with an action that failed" : "") +
                           ", in the last 7 days. See History for which.";
            check.Fix = "A missed alarm means the processor was restarting or off at the time. A failed action names its cause in History.";
            return check;
        }

        /// <summary>
        /// Labels of every alarm and timer whose actions match, alarms first; entries with null
        /// actions are skipped.
        /// </summary>
        private static List<string> Users(ClockState state, System.Func<ActionSet, bool> uses)
        {
            return state.Alarms.Where(a => a.Actions != null && uses(a.Actions)).Select(a => a.Label)
                .Concat(state.Timers.Where(t => t.Actions != null && uses(t.Actions)).Select(t => t.Label))
                .ToList();
        }
    }
}
