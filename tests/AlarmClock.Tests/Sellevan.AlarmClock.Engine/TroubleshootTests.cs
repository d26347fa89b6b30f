/*
 * Checks the evaluator that turns a snapshot of site inputs into an ordered list of checks, each
 * with an id, a verdict and a detail. Each test starts from Healthy(), breaks one or two inputs
 * and reads back one check through VerdictOf or a direct lookup by id. The fixed Now is shared, so
 * history entries and the clock check are measured against the same instant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.AlarmClock.Engine.Model;
using Sellevan.AlarmClock.Engine.Troubleshooting;
using Xunit;

namespace AlarmClock.Tests.Sellevan.AlarmClock.Engine
{
    public class TroubleshootTests
    {
        /// <summary>
        /// History entries are placed relative to this instant: Now.AddDays(-6) lies inside the
        /// seven-day window and Now.AddDays(-8) outside it.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2024, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Baseline in which every check except the clock passes. It has one enabled alarm with
        /// scene 5 and chime 1, one disabled alarm, scene 5 among the known ids and a tick one
        /// second ago, so a test can change a single input and see only its own check move.
        /// </summary>
        private static TroubleshootInputs Healthy()
        {
            var state = new ClockState();
            // This enabled alarm is the one later tests strip of actions or point at an unknown
            // scene or an unused chime.
            state.Alarms.Add(new AlarmDefinition { Label = "Wake", Enabled = true, Actions = new ActionSet { SceneId = 5, ChimeId = 1 } });
            state.Alarms.Add(new AlarmDefinition { Label = "Off", Enabled = false });
            return new TroubleshootInputs
            {
                LicenceState = "Licensed", NowUtc = Now, TimeZoneName = "UTC", SecondsSinceTick = 1,
                ProcessorApiOk = true, SceneCount = 3, KnownSceneIds = new List<int> { 5 },
                SonosChimeOk = true, ChimeCount = 2, State = state
            };
        }

        /// <summary>
        /// Single throws if the id is absent or duplicated, so a renamed or repeated check fails
        /// the test rather than yielding some other verdict.
        /// </summary>
        private static Verdict VerdictOf(TroubleshootInputs inputs, string id)
        {
            return TroubleshootEvaluator.Evaluate(inputs).Single(c => c.Id == id).Verdict;
        }

        [Fact]
        public void AHealthySitePassesEveryCheck()
        {
            var checks = TroubleshootEvaluator.Evaluate(Healthy());
            // Pins the order of all eight checks; checks[4] below relies on "alarms" being fifth.
            Assert.Equal(new[] { "licence", "scheduler", "clock", "saving", "alarms", "scenes", "chimes", "missed" }, checks.Select(c => c.Id));
            Assert.All(checks.Where(c => c.Id != "clock"), c => Assert.Equal(Verdict.Pass, c.Verdict));
            // Both alarms are counted, but only the enabled one is "switched on".
            Assert.Equal("1 of 2 alarm(s) switched on.", checks[4].Detail);
            // A nearly empty snapshot, with null licence, tick, lists and state, still yields all
            // eight checks rather than throwing or dropping some.
            Assert.Equal(8, TroubleshootEvaluator.Evaluate(new TroubleshootInputs { NowUtc = Now }).Count);
        }

        /// <summary>
        /// A missing licence state fails just as a rejected one does, while Unverified only warns.
        /// </summary>
        [Theory]
        [InlineData("Unverified", Verdict.Warn)]
        [InlineData("Rejected", Verdict.Fail)]
        [InlineData(null, Verdict.Fail)]
        public void Licence(string state, Verdict expected)
        {
            var inputs = Healthy();
            inputs.LicenceState = state;
            Assert.Equal(expected, VerdictOf(inputs, "licence"));
        }

        /// <summary>
        /// The boundary is 30 seconds: exactly 30 passes, 31 fails, and no tick recorded at all
        /// also fails.
        /// </summary>
        [Theory]
        [InlineData(null, Verdict.Fail)]
        [InlineData(30.0, Verdict.Pass)]
        [InlineData(31.0, Verdict.Fail)]
        public void Scheduler(double? secondsSinceTick, Verdict expected)
        {
            var inputs = Healthy();
            inputs.SecondsSinceTick = secondsSinceTick;
            Assert.Equal(expected, VerdictOf(inputs, "scheduler"));
        }

        [Fact]
        public void UnsetClockFailedSaveAndSilentAlarm()
        {
            var inputs = Healthy();
            // A year-2000 clock is enough to fail the clock check.
            inputs.NowUtc = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Any non-null save error fails the saving check.
            inputs.LastSaveError = "disk full";
            // An empty ActionSet leaves the enabled alarm with nothing to do, which warns and
            // names the alarm by its label at the start of the detail.
            inputs.State.Alarms[0].Actions = new ActionSet();
            var checks = TroubleshootEvaluator.Evaluate(inputs);
            Assert.Equal(Verdict.Fail, checks.Single(c => c.Id == "clock").Verdict);
            Assert.Equal(Verdict.Fail, checks.Single(c => c.Id == "saving").Verdict);
            var alarms = checks.Single(c => c.Id == "alarms");
            Assert.Equal(Verdict.Warn, alarms.Verdict);
            Assert.StartsWith("Wake is switched on", alarms.Detail);
        }

        /// <summary>
        /// Traced: unknown API status gives Info; API down with no alarm using a scene only warns,
        /// but down while alarm 1 uses scene 5 fails; API up with scene 5 missing from the known
        /// ids fails.
        /// </summary>
        [Theory]
        [InlineData(null, true, Verdict.Info)]
        [InlineData(false, false, Verdict.Warn)]
        [InlineData(false, true, Verdict.Fail)]
        [InlineData(true, false, Verdict.Fail)]
        public void Scenes(bool? apiOk, bool sceneKnown, Verdict expected)
        {
            var inputs = Healthy();
            inputs.ProcessorApiOk = apiOk;
            if (!sceneKnown) inputs.KnownSceneIds = new List<int> { 6 };
            // Clears the scene only in the API-down, unknown-scene case, so no alarm uses a scene
            // there.
            if (apiOk == false && !sceneKnown) inputs.State.Alarms[0].Actions.SceneId = null;
            Assert.Equal(expected, VerdictOf(inputs, "scenes"));
        }

        /// <summary>
        /// Traced: unknown chime status gives Info; chimes down but unused is still Info, down
        /// while used fails; up with zero chimes and none used warns.
        /// </summary>
        [Theory]
        [InlineData(null, 2, true, Verdict.Info)]
        [InlineData(false, 2, false, Verdict.Info)]
        [InlineData(false, 2, true, Verdict.Fail)]
        [InlineData(true, 0, false, Verdict.Warn)]
        public void Chimes(bool? chimeOk, int chimeCount, bool used, Verdict expected)
        {
            var inputs = Healthy();
            inputs.SonosChimeOk = chimeOk;
            inputs.ChimeCount = chimeCount;
            if (!used) inputs.State.Alarms[0].Actions.ChimeId = null;
            Assert.Equal(expected, VerdictOf(inputs, "chimes"));
        }

        /// <summary>
        /// A missed entry or a failed alarm run within seven days warns with a count; a missed
        /// entry eight days old or a successful alarm leaves the check passing, which a null detail
        /// stands for.
        /// </summary>
        [Theory]
        [InlineData(HistoryKind.Missed, true, -1, "1 missed while the processor was down, in the last 7 days. See History for which.")]
        [InlineData(HistoryKind.Alarm, false, -6, "1 went off with an action that failed, in the last 7 days. See History for which.")]
        [InlineData(HistoryKind.Missed, false, -8, null)]
        [InlineData(HistoryKind.Alarm, true, -1, null)]
        public void MissedAndFailedInTheLastWeek(HistoryKind kind, bool ok, int days, string detail)
        {
            var inputs = Healthy();
            inputs.State.History.Add(new HistoryEntry { Kind = kind, Ok = ok, TimeUtc = Now.AddDays(days) });
            var check = TroubleshootEvaluator.Evaluate(inputs).Single(c => c.Id == "missed");
            Assert.Equal(detail == null ? Verdict.Pass : Verdict.Warn, check.Verdict);
            if (detail != null) Assert.Equal(detail, check.Detail);
        }
    }
}
