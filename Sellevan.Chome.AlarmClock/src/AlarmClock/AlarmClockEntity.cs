/*
 * Connects the alarm-clock engine's scheduling and editing rules to a Crestron Home processor. The
 * constructor builds its parts in a fixed order: logger, configuration controller, licence
 * manager, saved state, scene and chime clients, programming events, panel, commissioning web API,
 * product wrapper, and finally a one-second timer. Each tick asks ClockScheduler what is due,
 * saves any change, runs each due item's events, scene and chime on a worker task, and republishes
 * the panel. Panel commands, programmable commands and the commissioning API all change the state
 * through Edit, which saves and refreshes after every accepted change. _state, _editor, _zone and
 * the panel's selected target are shared under _clockLock; the panel file and published values are
 * under _uiLock, and the event table under its own lock. Dispose stops the timer before anything
 * else and then tears down each part within a time budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp;
using Sellevan.AlarmClock.Engine.Editing;
using Sellevan.AlarmClock.Engine.Model;
using Sellevan.AlarmClock.Engine.Scheduling;
using Sellevan.AlarmClock.Engine.Troubleshooting;
using Sellevan.Chome.AlarmClock.Cws;
using Sellevan.Chome.AlarmClock.Commissioning;
using Sellevan.Chome.AlarmClock.Dynamic;
using Sellevan.Chome.AlarmClock.Integrations;
using Sellevan.Chome.AlarmClock.Licensing;
using Sellevan.Chome.AlarmClock.Scheduling;
using Sellevan.Chome.AlarmClock.Ui;
using Sellevan.Crestron.Cws;
using Sellevan.Chome.Health;
using Sellevan.Logging.Abstractions;
using EventLogEntry = Sellevan.Chome.AlarmClock.Commissioning.EventLogEntry;

namespace Sellevan.Chome.AlarmClock
{
    /// <summary>
    /// Alarm Clock V2: alarms, timers and passthrough delays for Crestron Home.
    ///
    /// The driver reads the processor time, works out when each alarm and timer is
    /// due, and when one goes off raises its programming events, recalls its lighting
    /// scene and plays its Sonos chime.
    ///
    /// The scheduling and editing rules live in the Engine project. This class wires
    /// them to the processor: it reads the clock, saves the state, runs the scenes and
    /// the chimes, raises the events, and publishes the panel, the setup app API and health.
    /// </summary>
    public class AlarmClockEntity : ReflectedAttributeDriverEntity, ICommissioningHost, IHealthSource
    {
        /// <summary>
        /// Logger named after this copy's instance id; every other logger is derived from it with
        /// ForContext, so it must exist before any other part is built.
        /// </summary>
        private readonly ILog _log;
        private readonly LicenceManager _licence;
        /// <summary>
        /// Null until the "create product wrapper" step near the end of construction.
        /// PublishAppUrls and InitialiseLicence skip the wrapper while it is null, so a
        /// configuration applied earlier in the load publishes no app URLs.
        /// </summary>
        private ProductWrapperManager _productWrapper;
        /// <summary>
        /// Set to true the first time InitialiseLicence runs, whether or not the key is accepted.
        /// Until then, ActionsAllowed and LicenceStateName ignore _licence.State completely.
        /// </summary>
        private bool _licenceInitialized;
        /// <summary>
        /// The key that the last Initialize confirmed, or null after a failed one.
        /// ApplyConfigurationItemsCore compares it ordinally to avoid validating the same key
        /// twice.
        /// </summary>
        private string _validatedLicenceKey;
        /// <summary>
        /// Becomes true once a configuration apply has carried a LicenceKey entry.
        /// _licenceKeyMissing then records whether that entry was null or empty, and together they
        /// block actions with the "no key" reason.
        /// </summary>
        private bool _licenceKeyKnown;
        private bool _licenceKeyMissing;

        private readonly StateStore _store;
        private readonly SceneCatalogue _scenes;
        private readonly SonosChimeClient _chimes;

        /// <summary>
        /// Used only by the trace at the end of the constructor; going over it changes the message
        /// but stops nothing.
        /// </summary>
        private const int ConstructionBudgetMs = 20000;
        /// <summary>
        /// Total time allowed for the timed steps in Dispose; TimedStep subtracts the time already
        /// spent from it.
        /// </summary>
        private const int DisposeBudgetMs = 3000;
        /// <summary>
        /// The longest TimedStep waits for any one teardown step, even when more of the total
        /// budget is left.
        /// </summary>
        private const int MaxStepMs = 800;

        /// <summary>
        /// A disposable timer for a using block: Step prints the start, and Dispose prints the same
        /// label with the milliseconds elapsed since the struct was created.
        /// </summary>
        private struct LoadStep : IDisposable
        {
            private readonly string _what;
            private readonly Stopwatch _watch;
            public LoadStep(string what) { _what = what; _watch = Stopwatch.StartNew(); }
            public void Dispose() { AlarmClockEntity.Trace("load step done : " + _what + " (" + _watch.ElapsedMilliseconds + "ms)"); }
        }

        /// <summary>
        /// Prints the start line before the stopwatch starts, so the reported time covers only the
        /// body of the using block.
        /// </summary>
        private static LoadStep Step(string what)
        {
            Trace("load step start: " + what);
            return new LoadStep(what);
        }

        private static void Trace(string message)
        {
            // Direct console output so the load sequence shows in the processor console.
            CrestronConsole.PrintLine("[AlarmClock] " + message);
        }

        /// <summary>
        /// Use one of these to add configuration steps and react to value changes.
        /// </summary>
        internal DataDrivenConfigurationController ConfigurationController { get; private set; }

        /// <summary>
        /// Always true: the entity declares itself online and ready, with nothing checked behind
        /// these values.
        /// </summary>
        [EntityProperty(Id = "onlineIndicator:isOnline")]
        public bool OnlineIndicatorIsOnline { get { return true; } }

        [EntityProperty(Id = "readyIndicator:isReady")]
        public bool ReadyIndicatorIsReady { get { return true; } }

        /// <summary>
        /// The tile text comes from TileStatus. Any exception it throws becomes an empty string, so
        /// the property read itself never throws.
        /// </summary>
        [EntityProperty(Id = "tileStatus")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string PanelTileStatus
        {
            get
            {
                try
                {
                    return TileStatus() ?? string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Each step runs inside a Step block, so a slow load can be traced to one step in the
        /// console. The order matters: later steps read fields that earlier steps set.
        /// </summary>
        public AlarmClockEntity(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base("$root")
        {
            CrestronConsole.PrintLine("[AlarmClock] Entity constructing. SKU=CHALARMCLOCK");
            Stopwatch loadWatch = Stopwatch.StartNew();

            // Allocate this copy's identity BEFORE the first log write, because the
            // logger is named after the instance.
            string diagnostics;
            // ClaimInstanceId never throws; on failure it returns a random fallback id. The
            // diagnostics text it produces is logged once the logger exists.
            _instanceId = ClaimInstanceId(args, out diagnostics);

            using (Step("build logger"))
            {
                // ManifestVersion reads the embedded manifest again on every call and returns
                // "unknown" if the resource or the key is missing.
                _log = Startup.DriverLog.ForInstance("CHALARMCLOCK", ManifestVersion(), _instanceId);
            }
            Log("Entity constructing. " + diagnostics);

            using (Step("build configuration controller"))
            {
                // The controller calls ApplyConfigurationItems for every validate or set. The two
                // null arguments leave its other handlers unset.
                DataDrivenConfigurationControllerArgs controllerArgs =
                    DataDrivenConfigurationControllerArgs.FromResources(args, resources, "$root");
                ConfigurationController = new DelegateDataDrivenConfigurationController(
                    controllerArgs,
                    ApplyConfigurationItems,
                    null,
                    null);
            }

            using (Step("create licence manager"))
            {
                // The manager is created here but not initialised. Initialize runs only in
                // InitialiseLicence, once a licence key arrives through the configuration.
                _licence = new LicenceManager("CHALARMCLOCK", _log);
                _licence.LicensingChanged += OnLicensingChanged;
            }

            using (Step("load alarms"))
            {
                // The store is keyed by the instance id. LoadState must run before the event,
                // panel and clock steps, because they all read _state, _editor and _zone.
                _store = new StateStore(_instanceId, _log.ForContext("State"));
                LoadState();
            }

            using (Step("create integrations"))
            {
                // Created before RegisterPanel and BuildPanelModel, which read _scenes.Cached and
                // _chimes.Cached and would fail on a null client.
                _scenes = new SceneCatalogue(_log.ForContext("ProcessorApi"));
                _chimes = new SonosChimeClient(_log.ForContext("SonosChime"));
            }

            using (Step("register programming events"))
            {
                // Registers clockEventN and delayEventN from the loaded names. No
                // definition-changed event is raised while the entity is still loading.
                SyncProgrammingEvents(raiseDefinitionChanged: false);
            }

            using (Step("register panel capabilities"))
            {
                // Resolved first, because both the direct write just below and RefreshUi write to
                // this path.
                _uiFilePath = ResolveUiFilePath(args);
                // Fills _panelValues and registers every fixed panel property and command before
                // the UI file that names them is written.
                RegisterPanel();

                // Put a real UI definition on disk before registering it.
                try
                {
                    // Written directly without updating _lastUiXml, so the forced RefreshUi below
                    // writes the file again and also syncs the row commands.
                    File.WriteAllText(_uiFilePath, AlarmClockUi.Build(BuildPanelModel()));
                }
                catch (Exception ex)
                {
                    _log.Exception(ex, "Could not write the panel UI before registering it");
                }

                AddProperty(this, "extension:uiDefinition", new UiDefinitionProperty(_uiFilePath, resources.InitLogger));
                AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
                AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));
            }

            using (Step("write panel UI definition"))
            {
                // Forced, so SyncItemCommands adds the row commands and the uiDefinition change is
                // announced even though the XML matches the file just written.
                RefreshUi(force: true);
            }

            using (Step("start commissioning API (CWS)"))
            {
                // Must come before the product wrapper, which is given _cws. If startup failed,
                // the error was logged and _cws may be null or not started.
                StartCommissioning();
            }

            // The setup app is deployed in the background, so the product wrapper and the
            // clock below are not held up by it.
            Task.Run(delegate { Safely("deploy the setup app", AppDeployer.Deploy); });

            using (Step("create product wrapper"))
            {
                // Only from this point can InitialiseLicence deploy the wrapper and PublishAppUrls
                // publish anything.
                _productWrapper = new ProductWrapperManager(_log.ForContext("ProductWrapper"), _instanceId, _cws);
            }

            using (Step("start the clock"))
            {
                // Started last, so the timer never ticks before the state, integrations, events
                // and panel it uses exist.
                StartClock();
            }

            // Compares the total load time against ConstructionBudgetMs only to choose the wording
            // of the final trace.
            Trace("construction finished in " + loadWatch.ElapsedMilliseconds + "ms" + (
                loadWatch.ElapsedMilliseconds >= ConstructionBudgetMs
                    ? " - SLOW. Crestron Home cancels a load it decides has stalled, so treat the slowest step above as a load-failure risk."
                    : "."));
        }

        #region Licensing and configuration

        /// <summary>
        /// The checks run in order: a confirmed licence allows actions; a known-empty key blocks
        /// them; a completed check that ended Rejected blocks them. Every other case allows them.
        /// For example, a key whose check could not reach the server, leaving a state other than
        /// Rejected, still lets alarms run.
        /// </summary>
        private bool ActionsAllowed
        {
            get
            {
                if (LicenceConfirmed)
                {
                    return true;
                }
                if (_licenceKeyKnown && _licenceKeyMissing)
                {
                    return false;
                }
                // Until the licence is known to be refused, actions stay allowed, so an alarm
                // that goes off while the check is still running still does its work.
                if (_licenceInitialized && _licence.State == LicenceState.Rejected)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// IsLicensed counts only after Initialize has run at least once.
        /// </summary>
        private bool LicenceConfirmed
        {
            get { return _licenceInitialized && _licence.IsLicensed; }
        }

        /// <summary>
        /// Read only when ActionsAllowed is false: it gives the no-key reason if the key is known
        /// to be empty, and otherwise the refusal text. A null FailureReason adds nothing.
        /// </summary>
        private string LicenceBlockReason
        {
            get
            {
                return (_licenceKeyKnown && _licenceKeyMissing)
                    ? "No licence key has been entered."
                    : "The licence was refused. " + (_licence.FailureReason ?? string.Empty);
            }
        }

        /// <summary>
        /// Null means "not known": no key was entered, or the licence was never initialised.
        /// Callers substitute their own wording: "Unknown", "not checked", or "Unverified" in the
        /// troubleshooter.
        /// </summary>
        private string LicenceStateName
        {
            get
            {
                if (LicenceConfirmed)
                {
                    return _licence.State.ToString();
                }
                if (_licenceKeyKnown && _licenceKeyMissing)
                {
                    return null;
                }
                if (!_licenceInitialized)
                {
                    return null;
                }
                return _licence.State.ToString();
            }
        }

        /// <summary>
        /// Wraps the core apply with logging. A null result means the values were accepted. Any
        /// exception is turned into an error on the LicenceKey item, so setup shows it there.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            string step = string.IsNullOrEmpty(stepId) ? "(none)" : stepId;
            try
            {
                Log("Applying configuration. action=" + action + " step=" + step + ".");
                ConfigurationItemErrors result = ApplyConfigurationItemsCore(action, stepId, values);
                Log("Configuration applied. action=" + action + " step=" + step + " result=" + (result == null ? "ok" : "rejected") + ".");
                return result;
            }
            catch (Exception ex)
            {
                _log.Exception(ex, "Applying the configuration FAILED. action=" + action + " step=" + step);
                return Error("LicenceKey", "Setup could not be completed: " + ex.GetBaseException().Message + " Check the driver log (console, /user/Data/ThirdParty/SELLEVAN/CHALARMCLOCK/Logs, or Seq).");
            }
        }

        /// <summary>
        /// Updates the key flags, republishes the app URLs, and then decides whether this apply
        /// must validate the licence, may restore it in the background, or needs nothing.
        /// </summary>
        private ConfigurationItemErrors ApplyConfigurationItemsCore(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // Null when the batch has no LicenceKey entry or the entry carries no value.
            string licenceKey = ReadString(values, "LicenceKey");
            // The known/missing flags change only when this batch contains the key item; a batch
            // without it leaves them as they were.
            if (values != null && values.ContainsKey("LicenceKey"))
            {
                _licenceKeyKnown = true;
                _licenceKeyMissing = string.IsNullOrEmpty(licenceKey);
            }

            // Runs on every apply, so setup keeps showing the current app URLs; it does nothing
            // until the product wrapper exists.
            PublishAppUrls();

            // Validation is enforced only for the "Licence" step's Validate action and for every
            // Set action. Other steps' validations fall through to the background restore below.
            bool licenceStep = action == DataDrivenConfigurationController.ApplyConfigurationAction.Validate && stepId == "Licence";
            bool setup = action == DataDrivenConfigurationController.ApplyConfigurationAction.Set;

            if (licenceStep || setup)
            {
                // Validating a key that has already been confirmed must not reach the
                // licensing server a second time.
                bool alreadyHaveThisKey = _licence.IsLicensed &&
                    string.Equals(licenceKey, _validatedLicenceKey, StringComparison.Ordinal);
                if (!alreadyHaveThisKey)
                {
                    // Blocks while the licence is initialised, which may reach the licensing
                    // server; a refusal is returned as the LicenceKey item's error.
                    ConfigurationItemErrors errors = ValidateLicence(licenceKey);
                    if (errors != null)
                    {
                        return errors;
                    }
                }
                return null;
            }

            // Any other apply that carries a non-empty key while the licence has never been
            // initialised starts the check on a worker, so the apply returns without waiting for
            // the network.
            if (!_licenceInitialized && !string.IsNullOrEmpty(licenceKey))
            {
                Task.Run(delegate { Safely("restore the licence", delegate { InitialiseLicence(licenceKey); }); });
            }

            return null;
        }

        /// <summary>
        /// A Rejected state gets a "valid licence required" message; any other state that is not
        /// licensed is reported as a verification failure that points at internet access.
        /// </summary>
        private ConfigurationItemErrors ValidateLicence(string licenceKey)
        {
            InitialiseLicence(licenceKey);

            if (!_licence.IsLicensed)
            {
                string message = _licence.State == LicenceState.Rejected
                    ? "Licensing failed - a valid licence is required. " + _licence.FailureReason
                    : "The licence could not be verified. Check the processor's internet access. " + _licence.FailureReason;
                Log("Licence step REJECTED: " + message);
                return Error("LicenceKey", message);
            }
            return null;
        }

        /// <summary>
        /// Sets _licenceInitialized first, so that while Initialize runs, ActionsAllowed and
        /// LicenceStateName already take _licence.State into account.
        /// </summary>
        private void InitialiseLicence(string licenceKey)
        {
            _licenceInitialized = true;
            _licence.Initialize(licenceKey);
            // Remembers the key only when it was accepted, so a refused key is validated again
            // next time.
            _validatedLicenceKey = _licence.IsLicensed ? licenceKey : null;

            // Only a confirmed key may reach the product licensing server through the wrapper.
            if (_licence.IsLicensed && _productWrapper != null)
            {
                try
                {
                    // The deploy is given a callback that republishes the app URLs, so setup picks
                    // up addresses that become known later; a deploy failure is logged and the
                    // licence result still stands.
                    _productWrapper.Deploy(_licence.Client, delegate { PublishAppUrls(); });
                }
                catch (Exception ex)
                {
                    Log("Product wrapper deploy failed: " + ex.GetBaseException().Message);
                }
            }
            // Forced, because the Licensed flag in the panel model and the licence text may have
            // changed even when the rest of the panel did not.
            RefreshUi(force: true);
        }

        /// <summary>
        /// Publishes the setup and product app URLs so Crestron Home offers to open them.
        /// </summary>
        private void PublishAppUrls()
        {
            // The URLs come from the product wrapper, so nothing is published before it exists. A
            // null URL is sent as an empty string, which clears the item rather than leaving an
            // old value.
            if (_productWrapper == null)
            {
                return;
            }
            try
            {
                ConfigurationController.NotifyValuesChanged(new Dictionary<string, DriverEntityValue?>
                {
                    { "ProductAppUrl", new DriverEntityValue(_productWrapper.BuildAppUrl() ?? string.Empty) },
                    { "SetupAppUrl", new DriverEntityValue(_productWrapper.BuildSetupAppUrl() ?? string.Empty) },
                });
            }
            catch (Exception ex)
            {
                Log("Could not publish the app URLs: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Refreshes the panel on every licensing change. If there is an active key, it is pushed
        /// back into the configuration so setup shows the key in use; an empty key skips that.
        /// </summary>
        private void OnLicensingChanged(object sender, EventArgs args)
        {
            RefreshUi(force: true);
            if (string.IsNullOrEmpty(_licence.ActiveLicenceKey))
            {
                return;
            }
            try
            {
                ConfigurationController.NotifyValuesChanged(new Dictionary<string, DriverEntityValue?>
                {
                    { "LicenceKey", new DriverEntityValue(_licence.ActiveLicenceKey) },
                });
            }
            catch (Exception ex)
            {
                Log("Could not publish the licence key: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Returns null when the dictionary is null, the id is missing, or the entry holds no
        /// value; otherwise it returns the string held in the value.
        /// </summary>
        private static string ReadString(IDictionary<string, DriverEntityValue?> values, string id)
        {
            DriverEntityValue? value;
            return values != null && values.TryGetValue(id, out value) && value.HasValue
                ? value.Value.GetValue<string>()
                : null;
        }

        /// <summary>
        /// Builds an error result holding one message for one configuration item; the second
        /// argument is left null.
        /// </summary>
        private static ConfigurationItemErrors Error(string itemId, string message)
        {
            return new ConfigurationItemErrors(
                new Dictionary<string, string> { { itemId, message } },
                null);
        }

        /// <summary>
        /// Runs the action and logs any exception as "Could not " plus the description. The caller
        /// carries on either way, so callers must not rely on the action having run.
        /// </summary>
        private void Safely(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { _log.Exception(ex, "Could not " + what); }
        }

        private void Log(string message)
        {
            _log.Event(LogEventLevel.Information, message);
        }

        /// <summary>
        /// Writes to the log and to _activity, the buffer that GetStatus reads the newest entry
        /// from and GetEventLog returns in full.
        /// </summary>
        private void Note(string message)
        {
            Log(message);
            _activity.Add(new EventLogEntry { Time = Stamp(DateTime.UtcNow), Outcome = "Driver", Message = message });
        }

        /// <summary>
        /// StopClock runs first and untimed, so no tick can save or fire while teardown runs. Each
        /// later step goes through TimedStep, so together they stay roughly within DisposeBudgetMs.
        /// Only base.Dispose runs outside that budget.
        /// </summary>
        public override void Dispose()
        {
            Stopwatch disposeWatch = Stopwatch.StartNew();
            Log("Entity Dispose (unload / hot-swap teardown).");
            StopClock();
            // Saved after the clock has stopped, so this is the last write of the state from this
            // copy.
            TimedStep("save alarms", SaveState, disposeWatch);
            if (_productWrapper != null)
            {
                // Bounded like every step, so a wrapper that will not stop does not hold up the unload.
                TimedStep("product wrapper", _productWrapper.Dispose, disposeWatch);
            }
            TimedStep("stop CWS", StopCommissioning, disposeWatch);
            if (_scenes != null) { TimedStep("processor API client", _scenes.Dispose, disposeWatch); }
            if (_chimes != null) { TimedStep("Sonos client", _chimes.Dispose, disposeWatch); }
            // Frees the id in the process-wide set, so a copy loaded next in the same process can
            // claim the same id again.
            TimedStep("release instance id", ReleaseInstanceId, disposeWatch);
            if (_licence != null)
            {
                // Unsubscribed before the licence client is disposed, so a licensing change raised
                // during disposal does not rebuild the panel.
                _licence.LicensingChanged -= OnLicensingChanged;
                TimedStep("licence client", _licence.Dispose, disposeWatch);
            }
            Trace("dispose step start: base");
            base.Dispose();
            Trace("dispose step done : base");

            // Guarded because the logger may already be unusable at this point; any failure is
            // ignored.
            try
            {
                long total = disposeWatch.ElapsedMilliseconds;
                Log(total >= DisposeBudgetMs
                    ? "Entity Dispose finished in " + total + "ms - OVER budget. The step logged as STALLED above is what Crestron Home would time out on."
                    : "Entity Dispose finished in " + total + "ms.");
            }
            catch { /* the logging may already be gone */ }
        }

        /// <summary>
        /// Runs one teardown step on a worker and waits for it at most MaxStepMs, within
        /// what is left of DisposeBudgetMs, so one stalled step cannot hold up the rest.
        /// </summary>
        private void TimedStep(string what, Action step, Stopwatch total)
        {
            // The step runs on a worker, and the caller waits for it only a bounded time. A
            // stalled step keeps running on its worker; it is just no longer waited for.
            Trace("dispose step start: " + what);
            Stopwatch watch = Stopwatch.StartNew();
            // Set inside the worker and read only after Wait has returned true, so it is read only
            // once the step has finished.
            Exception failure = null;
            Task work = Task.Run(delegate
            {
                try { step(); }
                catch (Exception ex) { failure = ex; }
            });

            // For example, with 2900 ms already spent, remaining is 100 and wait is 100. With 3200
            // ms spent, remaining is -200, so wait is 0 and the step counts as done only if it has
            // already finished. At the start, wait is capped at 800.
            int remaining = DisposeBudgetMs - (int)total.ElapsedMilliseconds;
            int wait = Math.Min(MaxStepMs, Math.Max(0, remaining));
            if (!work.Wait(wait))
            {
                Trace("dispose step STALLED: " + what + " (still running after " + wait + "ms) - continuing teardown without it.");
                return;
            }
            if (failure != null)
            {
                Trace("dispose step FAILED: " + what + " after " + watch.ElapsedMilliseconds + "ms: " + failure.GetBaseException().Message);
                return;
            }
            Trace("dispose step done : " + what + " (" + watch.ElapsedMilliseconds + "ms)");
        }

        /// <summary>
        /// The single source of the current time for this class. It is passed to ClockEditor as a
        /// delegate, so the editor reads the time afresh on every call.
        /// </summary>
        private DateTime UtcNow { get { return DateTime.UtcNow; } }

        /// <summary>
        /// Guards _state, swaps of _editor and _zone, and the panel's selected target. Integration
        /// calls are never made while it is held.
        /// </summary>
        private readonly object _clockLock = new object();
        private ClockState _state;
        /// <summary>
        /// Wraps _state using the zone it was built with, so it is rebuilt whenever _zone changes.
        /// </summary>
        private ClockEditor _editor;
        /// <summary>
        /// Starts as the system local zone; LoadState replaces it with the result of ResolveZone.
        /// </summary>
        private TimeZoneInfo _zone = TimeZoneInfo.Local;
        private Timer _tickTimer;
        /// <summary>
        /// 0 when idle and 1 while a tick runs; swapped with Interlocked so at most one tick body
        /// runs at a time.
        /// </summary>
        private int _ticking;
        /// <summary>
        /// Volatile, so a timer callback on another thread sees StopClock's write without taking a
        /// lock.
        /// </summary>
        private volatile bool _clockStopped;
        /// <summary>
        /// Set after each scheduler pass that did not throw. Health, status and the troubleshooter
        /// treat a stale or missing value as a stalled clock.
        /// </summary>
        private DateTime? _lastTickUtc;
        /// <summary>
        /// UTC minute of the day that was last published; -1 guarantees that the first tick
        /// rebuilds the panel.
        /// </summary>
        private int _lastPublishedMinute = -1;
        /// <summary>
        /// DateTime.MinValue makes the first tick's CheckZone run at once, since now minus MinValue
        /// always exceeds the interval.
        /// </summary>
        private DateTime _lastZoneCheckUtc = DateTime.MinValue;
        private static readonly TimeSpan ZoneCheckInterval = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The zone is resolved before the editor is built, because the editor keeps the zone it
        /// was given. The state is loaded outside the lock and swapped in under it.
        /// </summary>
        private void LoadState()
        {
            _zone = ResolveZone(log: true);
            ClockState loaded = _store.Load();
            lock (_clockLock)
            {
                _state = loaded;
                _editor = new ClockEditor(_state, () => UtcNow, _zone);
            }
        }

        /// <summary>
        /// Both the clock and the worker tasks call this, so each call serialises through
        /// _clockLock.
        /// </summary>
        private void SaveState()
        {
            // Saved under the lock, so the save never walks state that another thread is changing.
            lock (_clockLock) { _store.Save(_state); }
        }

        /// <summary>
        /// Start the clock: deal with anything the processor missed while it was down, work
        /// out when every alarm and timer is due next, and start ticking.
        /// </summary>
        private void StartClock()
        {
            // Restore runs under the lock. Logging the missed items, saving and running the due
            // items all happen after it is released, so slow I/O never holds up the lock.
            TickResult restored;
            lock (_clockLock)
            {
                restored = ClockScheduler.Restore(_state, UtcNow, _zone);
            }

            foreach (HistoryEntry entry in restored.Missed)
            {
                _log.Event(LogEventLevel.Warning, "Missed while the processor was down: {Title}. {Detail}", entry.Title, entry.Detail);
            }
            if (restored.Changed)
            {
                SaveState();
            }

            // Anything Restore reports as due now runs through the same worker path as a normal
            // tick.
            RunDue(restored.Fire);

            int onCount;
            // Counts enabled alarms under the lock for the start-up note written to the log and
            // the activity buffer.
            lock (_clockLock) { onCount = _state.Alarms.Count(a => a.Enabled); }
            Note("Clock started: " + onCount + " alarm(s) on, time zone " + ZoneName + ".");

            // First callback after 1000 ms, then every 1000 ms. The timer is created last, so a
            // tick never sees a partly started clock.
            _tickTimer = new Timer(delegate { Tick(); }, null, 1000, 1000);
        }

        private void StopClock()
        {
            // The timer handler can still run after the disposal, and it writes to the
            // same file as the teardown.
            _clockStopped = true;
            // The flag is set before the timer is disposed. A callback already past the flag check
            // may still finish its pass.
            Timer timer = _tickTimer;
            _tickTimer = null;
            if (timer != null) { timer.Dispose(); }
        }

        private void Tick()
        {
            // A callback that arrives after StopClock returns at once, before it touches the state
            // or the file.
            if (_clockStopped) { return; }
            // The timer fires every second; if one pass is slow, do not stack another up.
            if (Interlocked.Exchange(ref _ticking, 1) == 1) { return; }
            try
            {
                DateTime now = UtcNow;
                // Runs before the scheduler, so a zone change found now already applies to this
                // pass.
                CheckZone(now);

                TickResult result;
                lock (_clockLock)
                {
                    result = ClockScheduler.Tick(_state, now, _zone);
                }
                // Written only when the scheduler pass did not throw, which is what lets health
                // detect a failing clock as not ticking.
                _lastTickUtc = now;

                foreach (HistoryEntry entry in result.Missed)
                {
                    _log.Event(LogEventLevel.Warning, "Missed: {Title}. {Detail}", entry.Title, entry.Detail);
                }
                if (result.Changed)
                {
                    SaveState();
                }

                RunDue(result.Fire);

                // Values every tick; the whole panel once a minute or when something changed.
                PublishPanelValues();
                // Minute of the day in UTC. For example, 07:30:15 UTC gives 450. It changes once a
                // minute, which is all the comparison below needs.
                int minute = (int)((now.Ticks / TimeSpan.TicksPerMinute) % 1440);
                if (minute != _lastPublishedMinute || result.Changed)
                {
                    _lastPublishedMinute = minute;
                    // Not forced: RefreshUi writes the file and announces it only if the rebuilt
                    // XML differs from the last one written.
                    RefreshUi(force: false);
                }
            }
            catch (Exception ex)
            {
                _log.Exception(ex, "Clock tick failed");
            }
            finally
            {
                Interlocked.Exchange(ref _ticking, 0);
            }
        }

        private void RunDue(IList<Due> fired)
        {
            // Null or empty lists are normal on most ticks.
            if (fired == null || fired.Count == 0) { return; }

            // Run on a worker so a slow scene call or a slow speaker never holds up the
            // next tick.
            foreach (Due item in fired)
            {
                // Each due item gets its own task, so items that fire on the same tick run
                // concurrently, in no set order; a failure is logged by Safely.
                Task.Run(delegate { Safely("run " + item.Title, delegate { RunActions(item, KindOf(item)); }); });
            }
        }

        /// <summary>
        /// Anything other than a timer or a delay is recorded in the history as an alarm.
        /// </summary>
        private static HistoryKind KindOf(Due due)
        {
            switch (due.Kind)
            {
                case DueKind.Timer: return HistoryKind.Timer;
                case DueKind.Delay: return HistoryKind.Delay;
                default: return HistoryKind.Alarm;
            }
        }

        /// <summary>
        /// Raise the events and run the scene for one alarm or timer that has gone off,
        /// and write it to the history. Holds no lock during the network work; only the
        /// history write takes the clock lock.
        /// </summary>
        private HistoryEntry RunActions(Due due, HistoryKind kind)
        {
            // When the licence blocks actions, a Skipped entry is written instead. Otherwise the
            // events, scene and chime run in turn, and each outcome is collected into one history
            // line.
            DateTime when = UtcNow;

            // Test runs, from the run-now buttons and API, ignore the licence block; everything
            // that fires on schedule respects it.
            if (!ActionsAllowed && kind != HistoryKind.Test)
            {
                HistoryEntry refused = new HistoryEntry
                {
                    TimeUtc = when,
                    Kind = HistoryKind.Skipped,
                    Title = due.Title,
                    Detail = "Went off but did nothing: " + LicenceBlockReason,
                    Ok = false,
                };
                _log.Event(LogEventLevel.Warning, "{Title} went off but its actions did not run: {Reason}", due.Title, LicenceBlockReason);
                // The history is changed under the lock, and saving and the panel refresh happen
                // after it is released, as on the normal path.
                lock (_clockLock) { History.Add(_state, refused); }
                SaveState();
                RefreshUi(force: false);
                return refused;
            }

            List<string> done = new List<string>();
            List<string> failed = new List<string>();

            // A delay uses only its own event, so any Actions on its Due are ignored.
            if (due.Kind == DueKind.Delay)
            {
                // A delay raises its own event, delayEvent1 .. delayEvent10, rather than a clockEvent.
                RaiseDelayEvent(due.DelayNumber, done, failed);
            }
            else
            {
                // Null actions and a null event list are both treated as empty, so an item with
                // nothing set still gets a history line.
                ActionSet actions = due.Actions ?? new ActionSet();

                // Events first, so the programming that reacts to them sees the same
                // moment the driver's own actions are running.
                foreach (int number in actions.EventNumbers ?? new List<int>())
                {
                    // Each raise adds to done or failed; one failing event does not stop the rest,
                    // or the scene and chime after them.
                    RaiseClockEvent(number, done, failed);
                }

                if (actions.SceneId.HasValue)
                {
                    // Recall returns null on success, or the error text to show.
                    string error = _scenes.Recall(actions.SceneId.Value);
                    string name = string.IsNullOrEmpty(actions.SceneName) ? "scene " + actions.SceneId.Value : actions.SceneName;
                    if (error == null) { done.Add("recalled " + name); }
                    else { failed.Add("could not recall " + name + " (" + error + ")"); }
                }

                if (actions.ChimeId.HasValue)
                {
                    // The chime is played by the SELLEVAN Sonos Chime driver, which has to be on
                    // this processor; this driver never talks to a Sonos speaker itself.
                    string error = _chimes.Play(actions.ChimeId.Value);
                    // Falls back to "chime N" when no name is stored, mirroring the scene wording
                    // above.
                    string name = string.IsNullOrEmpty(actions.ChimeName) ? "chime " + actions.ChimeId.Value : actions.ChimeName;
                    if (error == null) { done.Add("played " + name); }
                    else { failed.Add("could not play " + name + " (" + error + ")"); }
                }
            }

            // For example, done "raised Wake" and failed "could not recall Bedroom (timeout)"
            // become "Raised Wake; could not recall Bedroom (timeout)."
            string detail = done.Count == 0 && failed.Count == 0
                ? "Went off. It has nothing to do yet."
                : Sentence(done.Concat(failed));

            // The entry is Ok only when nothing failed. RunNow passes this on as the API's success
            // or failure.
            HistoryEntry entry = new HistoryEntry { TimeUtc = when, Kind = kind, Title = due.Title, Detail = detail, Ok = failed.Count == 0 };

            if (failed.Count == 0)
            {
                _log.Event(LogEventLevel.Information, "{Kind} {Title} went off: {Detail}", kind, due.Title, detail);
            }
            else
            {
                _log.Event(LogEventLevel.Error, "{Kind} {Title} went off with a failure: {Detail}", kind, due.Title, detail);
            }

            lock (_clockLock)
            {
                History.Add(_state, entry);
            }
            // SaveState takes the clock lock itself, so it is called after this block rather than
            // inside it.
            SaveState();
            RefreshUi(force: false);
            return entry;
        }

        /// <summary>
        /// Joins the parts with "; ", capitalises the first character and adds a full stop; no
        /// parts give an empty string with no stop.
        /// </summary>
        private static string Sentence(IEnumerable<string> parts)
        {
            string text = string.Join("; ", parts);
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1) + ".";
        }

        /// <summary>
        /// Apply an edit to the clock, save, and republish. Returns what happened so a
        /// panel command can log a refusal; nothing else treats one as an error.
        /// </summary>
        private EditResult Edit(Func<ClockEditor, EditResult> change, bool renamesEvents = false)
        {
            // The editor change runs under the clock lock; saving, event renaming and the panel
            // refresh run after it is released.
            EditResult result;
            lock (_clockLock)
            {
                result = change(_editor);
            }

            // A refused edit neither saves nor refreshes; it is only logged, and its result is
            // returned to the caller.
            if (result.Ok)
            {
                SaveState();
                if (renamesEvents)
                {
                    // Naming is the user's own, so the programming should show what they
                    // called it rather than only the number of a renamed event.
                    SyncProgrammingEvents(raiseDefinitionChanged: true);
                }
                // Forced, so the row commands are resynced even when an edit, such as a renamed
                // event, does not change the XML.
                RefreshUi(force: true);
            }
            Log((result.Ok ? "Edit: " : "Edit refused: ") + result.Message);
            return result;
        }

        /// <summary>
        /// Copies _zone to a local first, so one read gives a consistent id even if the zone is
        /// swapped meanwhile.
        /// </summary>
        private string ZoneName
        {
            get
            {
                TimeZoneInfo zone = _zone;
                return zone == null ? "unknown" : zone.Id;
            }
        }

        /// <summary>
        /// Compares the zone's conversion of UTC with the system's local clock. If they agree
        /// within a minute, the system zone is used; otherwise a fixed-offset zone is built from
        /// the clock difference. Any exception gives UTC.
        /// </summary>
        private TimeZoneInfo ResolveZone(bool log)
        {
            try
            {
                DateTime utcNow = DateTime.UtcNow;
                DateTime localNow = DateTime.Now;
                TimeZoneInfo zone = TimeZoneInfo.Local;
                DateTime converted = TimeZoneInfo.ConvertTimeFromUtc(utcNow, zone);

                // On a healthy processor the two agree to the minute. When they do not, the
                // difference between the processor's local and UTC clocks is the offset it is
                // actually set to, so that is used instead.
                TimeSpan configured = localNow - utcNow;
                // Agreement within one minute leaves room for the moment between the two clock
                // reads.
                if (Math.Abs((converted - localNow).TotalMinutes) <= 1)
                {
                    if (log) { Log("Time zone " + zone.Id + " (UTC" + FormatOffset(zone.GetUtcOffset(utcNow)) + " now); local time " + localNow.ToString("yyyy-MM-dd HH:mm") + "."); }
                    return zone;
                }

                // Round to the quarter hour zones are defined in.
                TimeSpan rounded = TimeSpan.FromMinutes(Math.Round(configured.TotalMinutes / 15) * 15);
                // For example, local minus UTC of 329.9 minutes gives 21.99 quarter hours, rounded
                // to 22, which is 330 minutes and the id "Processor UTC+05:30". The custom zone
                // has a fixed offset and no daylight-saving rules.
                TimeZoneInfo repaired = TimeZoneInfo.CreateCustomTimeZone(
                    "Processor UTC" + FormatOffset(rounded), rounded, "Processor time", "Processor time");
                _log.Event(LogEventLevel.Warning, "TimeZoneInfo.Local ({Zone}) says {ZoneLocal:HH:mm} but the processor clock says {SystemLocal:HH:mm}; using a fixed UTC{Offset} and re-checking every 10 minutes.",
                    zone.Id, converted, localNow, FormatOffset(rounded));
                return repaired;
            }
            catch (Exception ex)
            {
                // Even this fallback must not throw.
                _log.Exception(ex, "Could not read the time zone; using UTC");
                // The caller always gets a usable zone from this method.
                return TimeZoneInfo.Utc;
            }
        }

        /// <summary>
        /// The time zone can change while the driver is running. Re-reading it every few
        /// minutes repairs alarms scheduled for the wrong local time instead of needing a restart.
        /// </summary>
        private void CheckZone(DateTime now)
        {
            // Runs at most once per ZoneCheckInterval (10 minutes); the other ticks return here.
            if (now - _lastZoneCheckUtc < ZoneCheckInterval)
            {
                return;
            }
            _lastZoneCheckUtc = now;

            TimeZoneInfo resolved = ResolveZone(log: false);
            TimeZoneInfo current = _zone;
            // A zone with the same id and the same offset now counts as unchanged. Repaired zones
            // put their offset in their id, so a new offset also changes the id.
            if (current != null && resolved.Id == current.Id && resolved.GetUtcOffset(now) == current.GetUtcOffset(now))
            {
                return;
            }

            Log("Time zone changed from " + (current == null ? "unknown" : current.Id) + " to " + resolved.Id + "; recomputing alarms.");
            lock (_clockLock)
            {
                _zone = resolved;
                // The editor is rebuilt with the new zone, because it keeps the zone it was
                // constructed with.
                _editor = new ClockEditor(_state, () => UtcNow, _zone);
                foreach (AlarmDefinition alarm in _state.Alarms.Where(a => a.Enabled))
                {
                    // An alarm that is already due is left for the next tick to fire.
                    if (alarm.NextDueUtc.HasValue && Occurrence.AsUtc(alarm.NextDueUtc.Value) <= now)
                    {
                        continue;
                    }
                    // Only alarms that are enabled and not yet due are recomputed in the new zone.
                    ClockScheduler.Reschedule(alarm, now, _zone);
                }
            }
            // Saved after the lock is released, as SaveState takes it again itself.
            SaveState();
        }

        /// <summary>
        /// Duration drops the sign so the sign can be written separately: -5:30 becomes "-05:30",
        /// and zero becomes "+00:00".
        /// </summary>
        private static string FormatOffset(TimeSpan offset)
        {
            return (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString(@"hh\:mm");
        }

        #endregion

        #region Panel

        // The panel UI is built by Ui.AlarmClockUi; every property and command it names is
        // registered here.
        private enum TargetKind { None, Alarm, Timer }
        /// <summary>
        /// The row the panel has open. It is read and written under _clockLock, and None means
        /// nothing is open.
        /// </summary>
        private TargetKind _targetKind = TargetKind.None;
        private string _targetId;

        private string _uiFilePath;
        /// <summary>
        /// The XML last written to the file. RefreshUi compares against it to skip rewriting
        /// unchanged XML.
        /// </summary>
        private string _lastUiXml;
        /// <summary>
        /// Serialises writing the UI file, syncing row commands and publishing property values, so
        /// two threads never interleave them.
        /// </summary>
        private readonly object _uiLock = new object();

        /// <summary>
        /// One read per panel property, used to publish the values that have changed.
        /// </summary>
        private readonly Dictionary<string, Func<object>> _panelValues = new Dictionary<string, Func<object>>();
        /// <summary>
        /// The value last sent for each property; PublishPanelValues sends only values that differ
        /// from it.
        /// </summary>
        private readonly Dictionary<string, object> _published = new Dictionary<string, object>();

        /// <summary>
        /// The commands the file currently carries behind rows. The file only offers the rows it
        /// has, so commands for rows that went away are removed rather than left around.
        /// </summary>
        private readonly HashSet<string> _itemCommands = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The duplicate-id text that was last warned about, or null when the last file had none.
        /// </summary>
        private string _lastDuplicateIdWarning;
        /// <summary>
        /// Event ids are a prefix plus the event's number, for example clockEvent3 or delayEvent10.
        /// </summary>
        private const string ClockEventPrefix = "clockEvent";
        private const string DelayEventPrefix = "delayEvent";
        /// <summary>
        /// One registered programming event per id. The dictionary is locked on itself, separately
        /// from _clockLock.
        /// </summary>
        private readonly Dictionary<string, DynamicEvent> _events = new Dictionary<string, DynamicEvent>();

        /// <summary>
        /// Registers the programming events that match the current names, rebuilding any
        /// that have been renamed, so the programming shows what the user called them.
        /// </summary>
        private void SyncProgrammingEvents(bool raiseDefinitionChanged)
        {
            // The wanted names are collected under the clock lock, which is released before
            // _events is locked, so the two locks are never held together here.
            Dictionary<string, string> wanted = new Dictionary<string, string>();
            lock (_clockLock)
            {
                foreach (NamedEvent named in _state.Events) { wanted[ClockEventPrefix + named.Number] = named.Name; }
                foreach (DelaySlot slot in _state.Delays) { wanted[DelayEventPrefix + slot.Number] = slot.Name; }
            }

            bool changed = false;
            lock (_events)
            {
                foreach (KeyValuePair<string, string> entry in wanted)
                {
                    DynamicEvent existing;
                    // An id that is registered with the same name is left as it is.
                    if (_events.TryGetValue(entry.Key, out existing) && existing.FriendlyName == entry.Value)
                    {
                        continue;
                    }
                    string id = entry.Key;
                    string name = entry.Value;
                    Safely("register event " + id, delegate
                    {
                        // The old event is removed first, because a new one can only be added
                        // under the same id once the old one is gone.
                        if (_events.ContainsKey(id)) { RemoveEvent(id); }
                        DynamicEvent dynamicEvent = new DynamicEvent(id, name);
                        AddEvent(this, id, dynamicEvent);
                        _events[id] = dynamicEvent;
                    });
                    changed = true;
                }
            }
            if (changed && raiseDefinitionChanged)
            {
                // Tell Crestron Home the list of events has changed, so the programming
                // shows the new names rather than the old ones.
                Log("Programming events renamed; telling Crestron Home.");
                // Raised only when something was re-registered and the caller asked for it;
                // construction passes false.
                Safely("publish the renamed events", RaiseDefinitionChangedEvent);
            }
        }

        /// <summary>Raise one of the ten generic alarm events by number (1-10), logging the outcome.</summary>
        private void RaiseClockEvent(int number, IList<string> done, IList<string> failed)
        {
            // For example, number 4 raises "clockEvent4". An unregistered number is reported as a
            // failure rather than thrown.
            RaiseEvent(ClockEventPrefix + number, done, failed);
        }

        /// <summary>Raise the delay event for one of the ten passthrough delays (1-10).</summary>
        private void RaiseDelayEvent(int number, IList<string> done, IList<string> failed)
        {
            // For example, number 2 raises "delayEvent2".
            RaiseEvent(DelayEventPrefix + number, done, failed);
        }

        private void RaiseEvent(string id, IList<string> done, IList<string> failed)
        {
            DynamicEvent dynamicEvent;
            // Looked up under the event lock, but raised outside it.
            lock (_events) { _events.TryGetValue(id, out dynamicEvent); }
            if (dynamicEvent == null)
            {
                failed.Add("event " + id + " is not registered");
                return;
            }
            try
            {
                // False means nothing is programmed on the event; it is still listed as done, with
                // a note.
                bool anything = dynamicEvent.Raise();
                done.Add("raised " + dynamicEvent.FriendlyName + (anything ? string.Empty : " (nothing is programmed on it)"));
            }
            catch (Exception ex)
            {
                failed.Add("could not raise " + dynamicEvent.FriendlyName + " (" + ex.GetBaseException().Message + ")");
            }
        }

        /// <summary>
        /// Start a passthrough delay, or restart one that is already running. It does
        /// nothing else, so the driver never waits out the delay itself.
        /// </summary>
        [EntityCommand(Id = "startDelay")]
        [EntityCommandMetadata(Programmable = true)]
        public void StartDelay(
            [EntityParameter(RangeMinimum = 1, RangeMaximum = 10)] long delayNumber,
            [EntityParameter(RangeMinimum = 0, RangeMaximum = 23)] long hours,
            [EntityParameter(RangeMinimum = 0, RangeMaximum = 59)] long minutes,
            [EntityParameter(RangeMinimum = 0, RangeMaximum = 59)] long seconds)
        {
            // Blocked while actions are not allowed. The engine sets the delay's end time, and the
            // scheduler raises the delay event when that time is reached.
            if (!ProgrammingAllowed("Start passthru delay " + delayNumber))
            {
                return;
            }
            Edit(e => e.StartDelay((int)delayNumber, (int)hours, (int)minutes, (int)seconds), renamesEvents: false);
        }

        /// <summary>Cancel a running passthrough delay, silently, as the name says.</summary>
        [EntityCommand(Id = "cancelDelay")]
        [EntityCommandMetadata(Programmable = true)]
        public void CancelDelay(
            [EntityParameter(RangeMinimum = 1, RangeMaximum = 10)] long delayNumber)
        {
            // Refused the same way as StartDelay while the licence blocks actions.
            if (!ProgrammingAllowed("Cancel passthru delay " + delayNumber))
            {
                return;
            }
            Edit(e => e.CancelDelay((int)delayNumber), renamesEvents: false);
        }

        /// <summary>Name a passthrough delay.</summary>
        [EntityCommand(Id = "renameDelay")]
        [EntityCommandMetadata(Programmable = true)]
        public void RenameDelay(
            [EntityParameter(RangeMinimum = 1, RangeMaximum = 10)] long delayNumber,
            string name)
        {
            // renamesEvents is true, so after a successful rename the delay's programming event is
            // registered again under its new name.
            if (!ProgrammingAllowed("Rename passthru delay " + delayNumber))
            {
                return;
            }
            Edit(e => e.RenameDelay((int)delayNumber, name), renamesEvents: true);
        }

        /// <summary>
        /// Logs the refused command together with the licence reason, and returns false so the
        /// caller does nothing.
        /// </summary>
        private bool ProgrammingAllowed(string what)
        {
            if (ActionsAllowed)
            {
                return true;
            }
            _log.Event(LogEventLevel.Warning, "{What} ignored: {Reason}", what, LicenceBlockReason);
            return false;
        }

        /// <summary>
        /// A sorted snapshot of the registered ids; ordinal order puts "clockEvent10" between
        /// "clockEvent1" and "clockEvent2".
        /// </summary>
        private IList<string> RegisteredEventIds()
        {
            lock (_events)
            {
                return _events.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
            }
        }

        // Every read through Text and Flag below has to be taken under the clock lock.
        // The tick rebuilds _editor from the same _state, so a read on another thread can
        // otherwise catch the editor mid-rebuild and answer about an alarm the panel is
        // not showing.
        private void Text(string id, string name, Func<string> read, Action<IDictionary<string, DriverEntityValue>> set = null)
        {
            // The same read, with null mapped to empty, feeds both the publish table and the
            // property itself.
            _panelValues[id] = delegate { return read() ?? string.Empty; };
            AddProperty(this, id, new DelegateStringProperty(name, delegate { return read() ?? string.Empty; }));
            if (set != null)
            {
                Setter(id, name, set, DriverEntityValueType.String);
            }
        }

        /// <summary>
        /// The boolean counterpart of Text; the read is registered unchanged, since a bool cannot
        /// be null.
        /// </summary>
        private void Flag(string id, string name, Func<bool> read, Action<IDictionary<string, DriverEntityValue>> set = null)
        {
            _panelValues[id] = delegate { return read(); };
            AddProperty(this, id, new DelegateBoolProperty(name, read));
            if (set != null)
            {
                Setter(id, name, set, DriverEntityValueType.Bool);
            }
        }

        private void Setter(string id, string name, Action<IDictionary<string, DriverEntityValue>> set, DriverEntityValueType valueType)
        {
            // For example, "alarmLabel" becomes the command "setAlarmLabel". The id must not be
            // empty.
            string commandId = "set" + char.ToUpperInvariant(id[0]) + id.Substring(1);
            AddCommand(this, commandId, new DynamicCommand(
                commandId,
                "Set " + name,
                delegate(IDictionary<string, DriverEntityValue> args)
                {
                    Panel("set " + id, delegate { set(args); });
                },
                valueType));
        }

        private void Button(string command, Action action)
        {
            // The command id is also used as its display name. The action runs through Panel, so
            // any exception is logged and the values are republished afterwards.
            AddCommand(this, command, new DynamicCommand(
                command,
                command,
                delegate
                {
                    Panel(command, action);
                },
                null));
        }

        #region The alarm or timer being edited

        // Which alarm or timer the panel is showing. The panel picks one, and everything
        // it edits afterwards applies to that one.
        private void SetTarget(TargetKind kind, string id)
        {
            // The target is written under the lock and published afterwards, so the panel shows
            // the newly opened item's values.
            lock (_clockLock)
            {
                _targetKind = kind;
                _targetId = id;
            }
            PublishPanelValues();
        }

        private void WithTargetId(TargetKind kind, Action<string> action)
        {
            // The id is read under the lock, and the action runs outside it. For example,
            // "deleteAlarm" while a timer is open does nothing.
            string id;
            lock (_clockLock)
            {
                id = _targetKind == kind ? _targetId : null;
            }
            if (id != null)
            {
                action(id);
            }
        }

        private AlarmDefinition TargetAlarm()
        {
            // Reads _targetKind, _targetId and _editor without locking; every caller shown runs it
            // inside _clockLock.
            return _targetKind == TargetKind.Alarm ? _editor.FindAlarm(_targetId) : null;
        }

        private TimerDefinition TargetTimer()
        {
            return _targetKind == TargetKind.Timer ? _editor.FindTimer(_targetId) : null;
        }

        private ActionSet TargetActions()
        {
            // An alarm target takes precedence; with neither an alarm nor a timer open, the result
            // is null.
            AlarmDefinition alarm = TargetAlarm();
            if (alarm != null) { return alarm.Actions; }
            TimerDefinition timer = TargetTimer();
            return timer != null ? timer.Actions : null;
        }

        private string WithAlarm(Func<AlarmDefinition, string> read)
        {
            // With no alarm open, the property reads as an empty string; the flag helpers below
            // read as false in the same case.
            return Locked(delegate
            {
                AlarmDefinition alarm = TargetAlarm();
                return alarm == null ? string.Empty : read(alarm);
            });
        }

        private bool WithAlarmFlag(Func<AlarmDefinition, bool> read)
        {
            return Locked(delegate
            {
                AlarmDefinition alarm = TargetAlarm();
                return alarm != null && read(alarm);
            });
        }

        private string WithTimer(Func<TimerDefinition, string> read)
        {
            return Locked(delegate
            {
                TimerDefinition timer = TargetTimer();
                return timer == null ? string.Empty : read(timer);
            });
        }

        private bool WithTimerFlag(Func<TimerDefinition, bool> read)
        {
            return Locked(delegate
            {
                TimerDefinition timer = TargetTimer();
                return timer != null && read(timer);
            });
        }

        private string WithTarget(Func<ActionSet, string> read)
        {
            return Locked(delegate
            {
                ActionSet actions = TargetActions();
                return actions == null ? string.Empty : read(actions);
            });
        }

        private bool WithTargetFlag(Func<ActionSet, bool> read)
        {
            return Locked(delegate
            {
                ActionSet actions = TargetActions();
                return actions != null && read(actions);
            });
        }

        private T Locked<T>(Func<T> read)
        {
            // Lets a property read run under the clock lock, as the comment above Text requires.
            lock (_clockLock)
            {
                return read();
            }
        }

        private void EditAlarm(AlarmChange change)
        {
            // Applies the change only to the open alarm; with a timer or nothing open, it is
            // dropped.
            WithTargetId(TargetKind.Alarm, delegate(string id) { Edit(e => e.UpdateAlarm(id, change), false); });
        }

        private void EditTimer(TimerChange change)
        {
            WithTargetId(TargetKind.Timer, delegate(string id) { Edit(e => e.UpdateTimer(id, change), false); });
        }

        private void EditTargetActions(Action<ActionSet> change)
        {
            string id;
            ActionSet copy;
            TargetKind kind;
            lock (_clockLock)
            {
                // The kind and id are captured with the copy, so the edit goes to the item that
                // was open when the change started.
                kind = _targetKind;
                id = _targetId;
                ActionSet current = TargetActions();
                // Returning inside a lock block releases the lock, so nothing is open and nothing
                // changes.
                if (current == null) { return; }
                copy = current.Copy();
            }

            // The copy is changed outside the lock, then written back as one whole Actions change
            // through Edit.
            change(copy);

            if (kind == TargetKind.Alarm) { Edit(e => e.UpdateAlarm(id, new AlarmChange { Actions = copy }), false); }
            else if (kind == TargetKind.Timer) { Edit(e => e.UpdateTimer(id, new TimerChange { Actions = copy }), false); }
        }

        private void NudgeAlarm(int minutes)
        {
            WithTargetId(TargetKind.Alarm, delegate(string id)
            {
                Edit(e =>
                {
                    AlarmDefinition alarm = e.FindAlarm(id);
                    if (alarm == null) { return EditResult.Failure("That alarm no longer exists."); }
                    // Wraps around midnight both ways: 23:58 plus 5 gives 1443 % 1440 = 3, which
                    // is 00:03; 00:02 minus 5 gives -3, plus 1440 is 1437, which is 23:57.
                    int total = ((alarm.Hour * 60 + alarm.Minute + minutes) % 1440 + 1440) % 1440;
                    return e.UpdateAlarm(id, new AlarmChange { Hour = total / 60, Minute = total % 60 });
                }, false);
            });
        }

        private void NudgeTimer(int seconds)
        {
            WithTargetId(TargetKind.Timer, delegate(string id)
            {
                Edit(e =>
                {
                    TimerDefinition timer = e.FindTimer(id);
                    if (timer == null) { return EditResult.Failure("That timer no longer exists."); }
                    // Clamped to 0 through MaxDurationSeconds, then split into parts: 3595 plus 5
                    // gives 3600, which is 1 h 0 m 0 s; 3 minus 5 gives 0.
                    int total = Math.Max(0, Math.Min(ClockEditor.MaxDurationSeconds, timer.TotalSeconds + seconds));
                    return e.UpdateTimer(id, new TimerChange { Hours = total / 3600, Minutes = (total % 3600) / 60, Seconds = total % 60 });
                }, false);
            });
        }

        /// <summary>
        /// Run the selected alarm or timer's actions now, without waiting for it to go
        /// off. It does not change the schedule - a timer that was running keeps
        /// counting down and can still fire later.
        /// </summary>
        private void RunTargetNow()
        {
            // The actions are copied under the lock, so a later edit cannot change a run already
            // queued. HistoryKind.Test bypasses the licence block.
            Due due = null;
            lock (_clockLock)
            {
                AlarmDefinition alarm = TargetAlarm();
                TimerDefinition timer = TargetTimer();
                if (alarm != null)
                {
                    due = new Due { Kind = DueKind.Alarm, Id = alarm.Id, Title = alarm.Label, Actions = alarm.Actions.Copy(), DueUtc = UtcNow };
                }
                else if (timer != null)
                {
                    due = new Due { Kind = DueKind.Timer, Id = timer.Id, Title = timer.Label, Actions = timer.Actions.Copy(), DueUtc = UtcNow };
                }
            }
            if (due != null)
            {
                Task.Run(delegate { Safely("run " + due.Title + " now", delegate { RunActions(due, HistoryKind.Test); }); });
            }
        }

        #endregion

        #region Panel properties

        private string TileStatus()
        {
            // Reads the alarms under the clock lock, so the time and the alarm it belongs
            // to come from the same moment.
            DateTime utcNow = UtcNow;
            // DefaultIfEmpty makes "no enabled alarm with a due time" come out as MaxValue,
            // instead of Min throwing on an empty sequence.
            DateTime next = Locked(() => _state.Alarms
                .Where(a => a.Enabled && a.NextDueUtc.HasValue)
                .Select(a => Occurrence.AsUtc(a.NextDueUtc.Value))
                .DefaultIfEmpty(DateTime.MaxValue)
                .Min());
            // An alarm due within 24 hours shows as "Next 06:30"; otherwise the tile shows the
            // processor's local time as "HH:mm".
            if (next != DateTime.MaxValue && next - utcNow <= TimeSpan.FromHours(24))
            {
                return "Next " + Occurrence.ToLocal(next, _zone).ToString("HH:mm", CultureInfo.InvariantCulture);
            }
            // The processor's own time.
            return Occurrence.ToLocal(utcNow, _zone).ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        private string EventNames(ActionSet actions)
        {
            // Reads _editor, so it must be called under the clock lock, as WithTarget does. An
            // unnamed number shows as "Event N".
            if (actions.EventNumbers == null || actions.EventNumbers.Count == 0) { return "none"; }
            return string.Join(", ", actions.EventNumbers.Select(n =>
            {
                NamedEvent named = _editor.FindEvent(n);
                return named == null ? "Event " + n : named.Name;
            }));
        }

        private string ScenesStatus()
        {
            // Available has three states: null means not read yet, false means the read failed,
            // and true means the cached list is valid.
            if (_scenes.Available == null)
            {
                return "Reading the lighting scenes...";
            }
            if (_scenes.Available == false)
            {
                return "Cannot read the lighting scenes: " + _scenes.LastError +
                    ". Check the Web API is enabled in Crestron Home, then reboot the processor.";
            }
            return _scenes.Cached.Count == 0
                ? "This processor has no lighting scenes."
                : _scenes.Cached.Count + " lighting scene(s).";
        }

        private string ChimesStatus()
        {
            if (_chimes.Available == null)
            {
                return "Looking for the SELLEVAN Sonos Chime driver...";
            }
            if (_chimes.Available == false)
            {
                return "To play a chime, install the SELLEVAN Sonos Chime driver on this processor.";
            }
            // Only enabled presets count, matching what BuildPanelModel offers as chime rows.
            int enabled = _chimes.Cached.Count(c => c.Enabled);
            return enabled == 0
                ? "The Sonos Chime driver has no enabled presets. Enable one there first."
                : enabled + " chime(s).";
        }

        /// <summary>
        /// Push any panel property whose value has changed. Runs on the tick, so a
        /// running timer counts down on a page that is already open, and on every edit.
        /// </summary>
        private void PublishPanelValues()
        {
            // Every registered read runs each time; only values that differ from _published are
            // sent.
            lock (_uiLock)
            {
                foreach (KeyValuePair<string, Func<object>> entry in _panelValues)
                {
                    object value;
                    // A read that throws is skipped without updating _published, so it is tried
                    // again on the next pass.
                    try { value = entry.Value(); }
                    catch { continue; }

                    object before;
                    // Equals compares boxed bools and strings by value, so an unchanged value is
                    // not sent again.
                    if (_published.TryGetValue(entry.Key, out before) && Equals(before, value))
                    {
                        continue;
                    }
                    // Recorded before notifying, so a failed notify is not retried until the value
                    // changes.
                    _published[entry.Key] = value;
                    string id = entry.Key;
                    Safely("publish " + id, delegate
                    {
                        // Only bool and string values are registered, so any value that is not a
                        // bool is cast to string.
                        NotifyPropertyChanged(id, value is bool
                            ? new DriverEntityValue((bool)value)
                            : new DriverEntityValue((string)value));
                    });
                }
            }
        }

        private string ResolveUiFilePath(DriverControllerCreationArgs args)
        {
            // Uses the driver's data directory, falling back to the state folder for this instance
            // id, and creates the directory if it is missing.
            string directory = args.DriverDataDirectoryPath;
            if (string.IsNullOrEmpty(directory))
            {
                directory = Metadata.StateFolder(_instanceId);
            }
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            return Path.Combine(directory, "uidefinitions.xml");
        }

        private void RefreshUi(bool force)
        {
            try
            {
                // The model and XML are built outside _uiLock; BuildPanelModel takes the clock
                // lock itself.
                PanelModel model = BuildPanelModel();
                string xml = AlarmClockUi.Build(model);
                lock (_uiLock)
                {
                    if (force || xml != _lastUiXml)
                    {
                        // The row commands are synced before the file is written and announced, so
                        // every row in the new file has its command registered.
                        SyncItemCommands(model);
                        File.WriteAllText(_uiFilePath, xml);
                        _lastUiXml = xml;
                        // A duplicated id hides this driver's whole tile and logs nothing, so say
                        // it here on every rewrite of the panel.
                        WarnOnDuplicateIds(xml);
                        // The new XML itself is sent as the uiDefinition value.
                        NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(xml));
                    }
                }
                // Runs even when the XML is unchanged, so values such as a timer countdown still
                // update.
                PublishPanelValues();
            }
            catch (Exception ex)
            {
                _log.Exception(ex, "Could not refresh the panel UI");
            }
        }

        private void WarnOnDuplicateIds(string xml)
        {
            // Collects each id="..." value in the XML and keeps those that occur more than once;
            // two rows both writing id="row_1" give "row_1".
            List<string> duplicated = Regex.Matches(xml, " id=\"([^\"]+)\"")
                .Cast<Match>()
                .GroupBy(m => m.Groups[1].Value)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
            string found = duplicated.Count == 0 ? null : string.Join(", ", duplicated);

            // Once per change, not once per rebuild.
            if (found != null && found != _lastDuplicateIdWarning)
            {
                // Warns only when the set of duplicates differs from the one last warned about, so
                // a steady fault is not logged on every tick.
                _log.Event(LogEventLevel.Warning, "The panel UI repeats control ids ({Ids}). Crestron Home will show no tile.", found);
            }
            // Reset to null when the file is clean, so the same duplicates warn again if they come
            // back later.
            _lastDuplicateIdWarning = found;
        }

        private PanelModel BuildPanelModel()
        {
            DateTime now = UtcNow;
            // Licensed is read before the clock lock, because ActionsAllowed reads only the
            // licence fields.
            PanelModel model = new PanelModel { Licensed = ActionsAllowed };
            lock (_clockLock)
            {
                // Sorted by minute of the day, then by label: 06:30 (390) comes before 07:05
                // (425).
                foreach (AlarmDefinition alarm in _state.Alarms.OrderBy(a => a.Hour * 60 + a.Minute).ThenBy(a => a.Label))
                {
                    model.Alarms.Add(new PanelItem
                    {
                        Key = alarm.Id,
                        Label = alarm.Label,
                        Detail = Describe.TimeOfDay(alarm.Hour, alarm.Minute) + "  " +
                            Describe.RepeatDays(alarm.RepeatDays) + "  " +
                            (alarm.Enabled ? Describe.NextAlarm(alarm, now, _zone) : "Off"),
                    });
                }
                foreach (TimerDefinition timer in _state.Timers)
                {
                    model.Timers.Add(new PanelItem
                    {
                        Key = timer.Id,
                        Label = timer.Label,
                        Detail = timer.State == TimerState.Running && timer.EndsUtc.HasValue
                            ? Describe.Duration(timer.TotalSeconds) + ", running, ends " + Occurrence.ToLocal(timer.EndsUtc.Value, _zone).ToString("HH:mm", CultureInfo.InvariantCulture)
                            : Describe.TimerSummary(timer, now),
                    });
                }
                model.EventNames = _state.Events.OrderBy(e => e.Number).Select(e => e.Name).ToList();
                model.ShowOnHomePage = _state.Tile.ShowOnHomePage;
                model.ShowOnRoomPage = _state.Tile.ShowOnRoomPage;
                // Takes the first 30 entries, in the order stored in the state.
                foreach (HistoryEntry entry in _state.History.Take(30))
                {
                    model.History.Add(new PanelItem
                    {
                        Group = Occurrence.ToLocal(entry.TimeUtc, _zone).ToString("ddd d MMM HH:mm", CultureInfo.InvariantCulture),
                        Label = KindLabel(entry.Kind) + ": " + entry.Title,
                        Detail = entry.Detail,
                    });
                }
            }
            // Scenes and chimes come from the clients' caches, outside the clock lock; a scene
            // with no room is grouped under "Other scenes".
            foreach (LightingScene scene in _scenes.Cached)
            {
                model.Scenes.Add(new PanelItem
                {
                    Key = scene.Id.ToString(CultureInfo.InvariantCulture),
                    Label = scene.Name,
                    Group = scene.RoomName ?? "Other scenes",
                });
            }
            foreach (ChimePreset chime in _chimes.Cached.Where(c => c.Enabled))
            {
                model.Chimes.Add(new PanelItem { Key = chime.Id.ToString(CultureInfo.InvariantCulture), Label = chime.DisplayName });
            }
            return model;
        }

        private static string KindLabel(HistoryKind kind)
        {
            // Test and Delay get their own labels; any other kind shows as "Alarm".
            switch (kind)
            {
                case HistoryKind.Missed: return "Missed";
                case HistoryKind.Skipped: return "Not run";
                case HistoryKind.Test: return "Test";
                case HistoryKind.Timer: return "Timer";
                case HistoryKind.Delay: return "Delay";
                default: return "Alarm";
            }
        }

        /// <summary>
        /// Keeps one open or pick command for each row the file has, and removes the
        /// commands of rows that went away.
        /// </summary>
        private void SyncItemCommands(PanelModel model)
        {
            // Called by RefreshUi under _uiLock. Row commands are named by prefix and key, for
            // example "openAlarm_" followed by the alarm id.
            Dictionary<string, Action> wanted = new Dictionary<string, Action>(StringComparer.Ordinal);
            foreach (PanelItem alarm in model.Alarms)
            {
                string id = alarm.Key;
                wanted["openAlarm_" + id] = delegate { SetTarget(TargetKind.Alarm, id); };
            }
            foreach (PanelItem timer in model.Timers)
            {
                string id = timer.Key;
                wanted["openTimer_" + id] = delegate { SetTarget(TargetKind.Timer, id); };
            }
            foreach (PanelItem scene in model.Scenes)
            {
                int id;
                // A scene whose key is not an integer gets no pick command.
                if (!int.TryParse(scene.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) { continue; }
                // For example, "Dim" in group "Lounge" is stored as "Dim in Lounge".
                string name = scene.Group == null ? scene.Label : scene.Label + " in " + scene.Group;
                wanted["pickScene_" + scene.Key] = delegate
                {
                    EditTargetActions(a => { a.SceneId = id; a.SceneName = name; });
                };
            }

            // Commands of rows that are gone are removed first; commands that are already
            // registered are kept as they are, and only new ones are added.
            List<string> stale = _itemCommands.Where(c => !wanted.ContainsKey(c)).ToList();
            foreach (string id in stale)
            {
                Safely("remove panel command " + id, delegate { RemoveCommand(id); });
                _itemCommands.Remove(id);
            }
            foreach (KeyValuePair<string, Action> entry in wanted)
            {
                if (_itemCommands.Contains(entry.Key)) { continue; }
                string id = entry.Key;
                Action action = entry.Value;
                Safely("add panel command " + id, delegate
                {
                    AddCommand(this, id, new DynamicCommand(id, id, delegate
                    {
                        Panel(id, action);
                    }, null));
                });
                _itemCommands.Add(id);
            }
        }

        /// <summary>Runs a panel command and publishes the changed values.</summary>
        private void Panel(string what, Action action)
        {
            // The action runs guarded, and the values are published afterwards even if it threw.
            Safely("handle the panel's " + what, action);
            PublishPanelValues();
        }

        /// <summary>
        /// Registers every property and command the panel reads or drives.
        /// </summary>
        private void RegisterPanel()
        {
            // The Home Page tile.
            _panelValues["tileStatus"] = delegate { return TileStatus() ?? string.Empty; };

            // The licence warning; empty while actions are allowed.
            Text("licenceText", "Licence", delegate
            {
                // Empty while actions are allowed; otherwise it gives the reason and says that
                // alarms still go off.
                return ActionsAllowed ? string.Empty : LicenceBlockReason + " Alarms go off but do not run their actions.";
            });

            // The alarm or timer being edited.
            Text("alarmTime", "Alarm time", delegate { return WithAlarm(a => Describe.TimeOfDay(a.Hour, a.Minute)); });
            // Each read goes through a With helper, so it runs under the clock lock and reads as
            // empty when no alarm or timer is open.
            Text("alarmRepeatText", "Alarm repeat", delegate { return WithAlarm(a => "Repeat: " + Describe.RepeatDays(a.RepeatDays)); });
            Text("alarmStatusText", "Alarm status", delegate { return WithAlarm(a => Describe.NextAlarm(a, UtcNow, _zone)); });
            Text("timerDuration", "Timer length", delegate { return WithTimer(t => "Length " + Describe.Duration(t.TotalSeconds)); });
            Text("timerStatusText", "Timer status", delegate { return WithTimer(t => Describe.TimerSummary(t, UtcNow)); });
            // Shows "Restart" while the timer is running, and "Start" otherwise.
            Text("timerStartLabel", "Timer start label", delegate { return WithTimer(t => t.State == TimerState.Running ? "Restart" : "Start"); });
            Flag("timerRunning", "Timer running", delegate { return WithTimerFlag(t => t.State == TimerState.Running); });
            Text("targetEventsText", "Events", delegate { return WithTarget(a => "Events: " + EventNames(a)); });
            Text("targetSceneText", "Lighting", delegate { return WithTarget(a => "Lighting: " + (a.SceneId.HasValue ? a.SceneName ?? "scene " + a.SceneId : "none")); });
            Text("targetChimeText", "Chime", delegate { return WithTarget(a => "Chime: " + (a.ChimeId.HasValue ? a.ChimeName ?? "chime " + a.ChimeId : "none")); });
            Text("scenesStatusText", "Scenes", ScenesStatus);
            Text("chimesStatusText", "Chimes", ChimesStatus);
            Text("alarmLabel", "Alarm name", delegate { return WithAlarm(a => a.Label); },
                delegate(IDictionary<string, DriverEntityValue> args) { EditAlarm(new AlarmChange { Label = PanelValues.ReadString(args) }); });
            // Writes from the panel are applied to the open alarm through EditAlarm.
            Flag("alarmEnabled", "Alarm on", delegate { return WithAlarmFlag(a => a.Enabled); },
                delegate(IDictionary<string, DriverEntityValue> args) { EditAlarm(new AlarmChange { Enabled = PanelValues.ReadBool(args) }); });

            // DayKeys and WeekMondayFirst are matched by index. day is declared inside the loop,
            // so each delegate keeps its own day.
            for (int index = 0; index < AlarmClockUi.DayKeys.Length; index++)
            {
                DayOfWeek day = Describe.WeekMondayFirst[index];
                Flag("repeat" + AlarmClockUi.DayKeys[index], "Repeat " + day, delegate { return WithAlarmFlag(a => a.RepeatDays.Contains(day)); },
                    delegate(IDictionary<string, DriverEntityValue> args)
                    {
                        WithTargetId(TargetKind.Alarm, delegate(string id) { Edit(e => e.SetRepeatDay(id, day, PanelValues.ReadBool(args)), false); });
                    });
            }

            Text("timerLabel", "Timer name", delegate { return WithTimer(t => t.Label); },
                delegate(IDictionary<string, DriverEntityValue> args) { EditTimer(new TimerChange { Label = PanelValues.ReadString(args) }); });

            // Alarm event toggles and naming.
            for (int number = 1; number <= ClockEditor.EventCount; number++)
            {
                // n is copied per pass, so each delegate keeps its own number rather than the loop
                // variable's last value.
                int n = number;
                Flag("pickEvent" + n, "Raise event " + n, delegate { return WithTargetFlag(a => a.EventNumbers.Contains(n)); },
                    delegate(IDictionary<string, DriverEntityValue> args)
                    {
                        EditTargetActions(a =>
                        {
                            // Removes every copy of n, then adds it back only when switched on, so
                            // the list holds n at most once.
                            a.EventNumbers.RemoveAll(x => x == n);
                            if (PanelValues.ReadBool(args)) { a.EventNumbers.Add(n); }
                        });
                    });
                // Each rename passes true to Edit, which registers the programming event again
                // under the new name.
                Text("eventName" + n, "Event " + n + " name", delegate { return Locked(() => _editor.FindEvent(n).Name); },
                    delegate(IDictionary<string, DriverEntityValue> args)
                    {
                        Edit(e => e.RenameEvent(n, PanelValues.ReadString(args)), true);
                    });
                Text("delayName" + n, "Delay " + n + " name", delegate { return Locked(() => _editor.FindDelay(n).Name); },
                    delegate(IDictionary<string, DriverEntityValue> args)
                    {
                        Edit(e => e.RenameDelay(n, PanelValues.ReadString(args)), true);
                    });
            }

            Button("addAlarm", delegate
            {
                // A successful add opens the new alarm straight away, using the id that the edit
                // returned.
                EditResult added = Edit(e => e.AddAlarm(null), false);
                if (added.Ok) { SetTarget(TargetKind.Alarm, added.Id); }
            });
            Button("addTimer", delegate
            {
                EditResult added = Edit(e => e.AddTimer(null), false);
                if (added.Ok) { SetTarget(TargetKind.Timer, added.Id); }
            });
            Button("refreshUi", delegate { RefreshUi(force: true); });
            Button("alarmHourUp", delegate { NudgeAlarm(60); });
            Button("alarmHourDown", delegate { NudgeAlarm(-60); });
            Button("alarmMinuteUp5", delegate { NudgeAlarm(5); });
            Button("alarmMinuteDown5", delegate { NudgeAlarm(-5); });
            Button("alarmMinuteUp", delegate { NudgeAlarm(1); });
            Button("alarmMinuteDown", delegate { NudgeAlarm(-1); });
            Button("clearRepeat", delegate { EditAlarm(new AlarmChange { RepeatDays = new List<DayOfWeek>() }); });
            Button("deleteAlarm", delegate
            {
                WithTargetId(TargetKind.Alarm, delegate(string id)
                {
                    // The target is cleared only when the delete succeeded.
                    if (Edit(e => e.DeleteAlarm(id), false).Ok) { SetTarget(TargetKind.None, null); }
                });
            });
            Button("timerHoursUp", delegate { NudgeTimer(3600); });
            Button("timerHoursDown", delegate { NudgeTimer(-3600); });
            Button("timerMinutesUp", delegate { NudgeTimer(60); });
            Button("timerMinutesDown", delegate { NudgeTimer(-60); });
            Button("timerSecondsUp", delegate { NudgeTimer(5); });
            Button("timerSecondsDown", delegate { NudgeTimer(-5); });
            Button("startTimer", delegate
            {
                WithTargetId(TargetKind.Timer, delegate(string id) { Edit(e => e.StartTimer(id), false); });
            });
            Button("cancelTimer", delegate
            {
                WithTargetId(TargetKind.Timer, delegate(string id) { Edit(e => e.CancelTimer(id), false); });
            });
            Button("deleteTimer", delegate
            {
                WithTargetId(TargetKind.Timer, delegate(string id)
                {
                    if (Edit(e => e.DeleteTimer(id), false).Ok) { SetTarget(TargetKind.None, null); }
                });
            });
            Button("runTarget", RunTargetNow);
            Button("loadScenes", delegate
            {
                // The read runs on a worker; the forced refresh afterwards rebuilds the scene rows
                // and their pick commands.
                Task.Run(delegate { Safely("read the lighting scenes", delegate { _scenes.Refresh(); RefreshUi(force: true); }); });
            });
            Button("clearScene", delegate
            {
                EditTargetActions(a => { a.SceneId = null; a.SceneName = null; });
            });
            Button("loadChimes", delegate
            {
                Task.Run(delegate { Safely("read the Sonos chimes", delegate { _chimes.Refresh(); RefreshUi(force: true); }); });
            });
            Button("clearChime", delegate
            {
                EditTargetActions(a => { a.ChimeId = null; a.ChimeName = null; });
            });
            // pickChime_1 through pickChime_MaxChimeId are registered once, whatever is in the
            // cache; the name is looked up when the command is pressed, falling back to "Chime N".
            for (int index = 1; index <= ClockEditor.MaxChimeId; index++)
            {
                int chimeId = index;
                Button("pickChime_" + chimeId, delegate
                {
                    ChimePreset preset = _chimes.Cached.FirstOrDefault(c => c.Id == chimeId);
                    EditTargetActions(a =>
                    {
                        a.ChimeId = chimeId;
                        a.ChimeName = preset == null ? "Chime " + chimeId : preset.DisplayName;
                    });
                });
            }
        }

        #endregion

        #endregion

        #region Commissioning API and health

        /// <summary>
        /// The newest driver notes for the commissioning status and event log, filled by Note.
        /// </summary>
        private readonly EventLogBuffer _activity = new EventLogBuffer();
        /// <summary>
        /// Set when the entity is created and used for uptime in the health report.
        /// </summary>
        private readonly DateTime _startedUtc = DateTime.UtcNow;
        private CwsController _cws;
        private CommissioningApi _commissioningApi;
        private HealthEndpoint _health;

        /// <summary>
        /// Static, so it is shared by every copy of this driver in the process; each access locks
        /// the set itself.
        /// </summary>
        private static readonly HashSet<string> ClaimedInstanceIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Claims an id for this copy of the driver, unique within the process, from the
        /// room and the driver id. Falls back to a random id rather than failing the load.
        /// </summary>
        private static string ClaimInstanceId(DriverControllerCreationArgs args, out string diagnostics)
        {
            // Any exception falls back to "CHALARMCLOCK_" plus eight hex digits from a new GUID;
            // the fallback is added to the set so that a later claim does not reuse it.
            try
            {
                return ClaimInstanceIdCore(args, out diagnostics);
            }
            catch (Exception ex)
            {
                string fallback = "CHALARMCLOCK_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                diagnostics = "instance id claim FAILED (" + ex.GetBaseException().Message + "), using fallback '" + fallback + "'";
                lock (ClaimedInstanceIds)
                {
                    ClaimedInstanceIds.Add(fallback);
                }
                return fallback;
            }
        }

        private static string ClaimInstanceIdCore(DriverControllerCreationArgs args, out string diagnostics)
        {
            // The prefix is the room id plus "_CHALARMCLOCK", followed by the cleaned-up driver id
            // when anything of it is left.
            string prefix = InitialParametersClass.RoomId + "_CHALARMCLOCK";
            string driverId = args == null ? null : args.DriverId;
            string sanitised = SanitiseForRoute(driverId);
            string baseId = string.IsNullOrEmpty(sanitised) ? prefix : prefix + "_" + sanitised;
            lock (ClaimedInstanceIds)
            {
                string candidate = baseId;
                int suffix = 2;
                // Add returns false for an id that is taken, so a clash tries "_2", then "_3", and
                // so on, until one is free.
                while (!ClaimedInstanceIds.Add(candidate))
                {
                    candidate = baseId + "_" + suffix;
                    suffix++;
                }
                diagnostics = "driverId='" + (driverId ?? "(null)") + "' claimed='" + candidate + "' (" + ClaimedInstanceIds.Count + " instance(s) of this driver in this process)";
                return candidate;
            }
        }

        private void ReleaseInstanceId()
        {
            lock (ClaimedInstanceIds)
            {
                // Frees the id so the same id can be claimed again; removing an id not in the set
                // does nothing.
                ClaimedInstanceIds.Remove(_instanceId);
            }
        }

        /// <summary>Keeps letters, digits and dashes, at most 16 of them, or null if none are left.</summary>
        private static string SanitiseForRoute(string value)
        {
            // For example, "drv.01/Kitchen" becomes "drv01Kitchen". The loop stops as soon as 16
            // characters are kept.
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            System.Text.StringBuilder text = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-')
                {
                    text.Append(c);
                }
                if (text.Length == 16)
                {
                    break;
                }
            }
            return text.Length == 0 ? null : text.ToString();
        }

        private void StartCommissioning()
        {
            try
            {
                // The commissioning API and health endpoint are both attached to the same
                // controller before Start, so both routes are live together.
                _cws = new CwsController(_instanceId, _log.ForContext("Cws"));
                _commissioningApi = new CommissioningApi(_cws, this, RoutePrefix);
                _health = new HealthEndpoint(_cws, this);
                _cws.Start();
                Log("Setup app API on cws/" + _instanceId + "/SELLEVAN.AlarmClock/2/, health on cws/" + _instanceId + "/health.");
            }
            catch (Exception ex)
            {
                // Construction carries on after a failure here, and the product wrapper is then
                // given whatever _cws holds.
                _log.Exception(ex, "The setup app API failed to start");
            }
        }

        private void StopCommissioning()
        {
            try { if (_cws != null) { _cws.Stop(); } }
            catch (Exception ex) { _log.Exception(ex, "Stopping CWS failed"); }
        }

        private static string ManifestVersion()
        {
            return ManifestValue("DriverVersion");
        }

        /// <summary>
        /// The route prefix of the commissioning API, also used in the address logged at startup.
        /// </summary>
        internal const string RoutePrefix = "SELLEVAN.AlarmClock/2/";

        /// <summary>
        /// Reads a value from the driver manifest embedded in the assembly, or "unknown".
        /// </summary>
        private static string ManifestValue(string key)
        {
            // Reads the embedded manifest on every call and takes the first "key": "value" match.
            // A missing resource, no match, or any exception gives "unknown".
            try
            {
                using (Stream stream = typeof(AlarmClockEntity).Assembly.GetManifestResourceStream(
                    "Sellevan.Chome.AlarmClock.Sellevan.Chome.AlarmClock.json"))
                {
                    if (stream == null) { return "unknown"; }
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        Match match = Regex.Match(reader.ReadToEnd(), "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
                        return match.Success ? match.Groups[1].Value : "unknown";
                    }
                }
            }
            catch { return "unknown"; }
        }

        #region Health

        /// <summary>
        /// Set once in the constructor; the logger, the state store, the CWS controller and the
        /// product wrapper are all named after it.
        /// </summary>
        private readonly string _instanceId;

        /// <summary>
        /// Any warning makes the state "Degraded". The tick is "stalled" past the evaluator's
        /// StalledTickSeconds, or when no tick has completed yet.
        /// </summary>
        public HealthReport GetHealth()
        {
            DateTime utcNow = UtcNow;
            DateTime? tick = _lastTickUtc;
            HealthReport report = new HealthReport
            {
                Sku = "CHALARMCLOCK",
                Model = ManifestValue("BaseModel"),
                Version = ManifestVersion(),
                InstanceId = _instanceId,
                StartedUtc = HealthTime.Iso(_startedUtc),
                UptimeSeconds = (long)(utcNow - _startedUtc).TotalSeconds,
                Licence = new LicenceHealth { State = LicenceStateName ?? "Unknown", Detail = ActionsAllowed ? _licence.FailureReason : LicenceBlockReason },
                Dependency = new DependencyHealth
                {
                    Name = "Processor scene API",
                    Reachable = _scenes.Available ?? false,
                    LastError = _scenes.Available == null ? "Not checked yet: scenes are read when something needs them." : _scenes.LastError,
                },
            };

            if (!ActionsAllowed)
            {
                report.Warnings.Add("Alarms go off but do not run their actions: " + LicenceBlockReason);
            }
            if (tick == null || (utcNow - tick.Value).TotalSeconds > TroubleshootEvaluator.StalledTickSeconds)
            {
                report.Warnings.Add("The scheduler is not ticking.");
            }
            if (_store.LastSaveError != null)
            {
                report.Warnings.Add("Saving alarms failed: " + _store.LastSaveError);
            }
            report.State = report.Warnings.Count == 0 ? "Running" : "Degraded";

            // Counts and the zone are read under the clock lock, so they all come from the same
            // moment.
            lock (_clockLock)
            {
                report.Extra["alarms"] = _state.Alarms.Count;
                report.Extra["alarmsOn"] = _state.Alarms.Count(a => a.Enabled);
                report.Extra["timersRunning"] = _state.Timers.Count(t => t.State == TimerState.Running);
                report.Extra["lastTickUtc"] = Stamp(tick);
                report.Extra["timeZone"] = ZoneName;
                report.Extra["sonosChime"] = _chimes.Available;
            }
            return report;
        }

        #endregion

        public string DriverVersion { get { return ManifestVersion(); } }

        public CommissioningStatus GetStatus()
        {
            DateTime utcNow = UtcNow;
            DateTime? tick = _lastTickUtc;
            EventLogEntry newest = _activity.Newest();
            // ClockRunning uses the same stall threshold as GetHealth, so the two reports agree on
            // whether the clock is running.
            CommissioningStatus status = new CommissioningStatus
            {
                Licensed = _licence.IsLicensed && _licenceInitialized,
                LicenceState = LicenceStateName,
                LicenceBlock = ActionsAllowed ? null : LicenceBlockReason,
                TimeZone = ZoneName,
                ProcessorTime = LocalText(utcNow),
                ProcessorTimeUtc = Stamp(utcNow),
                ClockRunning = tick != null && (utcNow - tick.Value).TotalSeconds <= TroubleshootEvaluator.StalledTickSeconds,
                LastTickUtc = Stamp(tick),
                ProcessorApiReachable = _scenes.Available,
                ProcessorApiError = _scenes.LastError,
                SonosChimeReachable = _chimes.Available,
                SonosChimeError = _chimes.LastError,
                StatePath = _store.Path,
                LastSaveError = _store.LastSaveError,
                LastEvent = newest == null ? null : newest.Message,
                LastEventTime = newest == null ? null : newest.Time,
            };

            lock (_clockLock)
            {
                status.AlarmCount = _state.Alarms.Count;
                status.AlarmsOn = _state.Alarms.Count(a => a.Enabled);
                status.TimersRunning = _state.Timers.Count(t => t.State == TimerState.Running);
                status.DelaysRunning = _state.Delays.Count(d => d.IsRunning);
                // The enabled alarm with the earliest due time, or none when no enabled alarm has
                // one.
                AlarmDefinition next = _state.Alarms.Where(a => a.Enabled && a.NextDueUtc.HasValue)
                    .OrderBy(a => Occurrence.AsUtc(a.NextDueUtc.Value)).FirstOrDefault();
                if (next != null)
                {
                    status.NextAlarm = next.Label + ", " + Describe.When(next.NextDueUtc.Value, utcNow, _zone);
                    status.NextAlarmUtc = Stamp(next.NextDueUtc);
                }
            }
            return status;
        }

        public IReadOnlyList<AlarmView> GetAlarms()
        {
            DateTime now = UtcNow;
            lock (_clockLock)
            {
                // Ordered the same way as the panel rows. Repeat days are sent as DayOfWeek
                // numbers, from 0 for Sunday to 6 for Saturday.
                return _state.Alarms.OrderBy(a => a.Hour * 60 + a.Minute).ThenBy(a => a.Label).Select(a => new AlarmView
                {
                    Id = a.Id,
                    Label = a.Label,
                    Hour = a.Hour,
                    Minute = a.Minute,
                    RepeatDays = a.RepeatDays.Select(d => (int)d).ToList(),
                    Enabled = a.Enabled,
                    Actions = View(a.Actions),
                    RepeatText = Describe.RepeatDays(a.RepeatDays),
                    ActionsText = Describe.Actions(a.Actions, _state.Events),
                    NextDueUtc = Stamp(a.NextDueUtc),
                    NextDueText = a.Enabled && a.NextDueUtc.HasValue ? Describe.When(a.NextDueUtc.Value, now, _zone) : "Off",
                    LastFiredUtc = Stamp(a.LastFiredUtc),
                }).ToList();
            }
        }

        public IReadOnlyList<TimerView> GetTimers()
        {
            DateTime now = UtcNow;
            lock (_clockLock)
            {
                // SecondsLeft is rounded up and never negative: 2.1 s left shows as 3, and a past
                // end time shows as 0.
                return _state.Timers.Select(t => new TimerView
                {
                    Id = t.Id,
                    Label = t.Label,
                    Hours = t.Hours,
                    Minutes = t.Minutes,
                    Seconds = t.Seconds,
                    Actions = View(t.Actions),
                    ActionsText = Describe.Actions(t.Actions, _state.Events),
                    State = t.State.ToString(),
                    EndsUtc = Stamp(t.EndsUtc),
                    SecondsLeft = t.State == TimerState.Running && t.EndsUtc.HasValue
                        ? Math.Max(0, (int)Math.Ceiling((Occurrence.AsUtc(t.EndsUtc.Value) - now).TotalSeconds))
                        : 0,
                    StatusText = Describe.TimerSummary(t, now),
                }).ToList();
            }
        }

        public NamesView GetNames()
        {
            DateTime now = UtcNow;
            NamesView view = new NamesView();
            lock (_clockLock)
            {
                view.Events = _state.Events.Select(e => new NamedEventView
                {
                    Number = e.Number,
                    Name = e.Name,
                    EventId = ClockEventPrefix + e.Number,
                }).ToList();
                // SecondsLeft is 0 when the delay has no end time, and never negative otherwise.
                view.Delays = _state.Delays.Select(d => new DelayView
                {
                    Number = d.Number,
                    Name = d.Name,
                    EventId = DelayEventPrefix + d.Number,
                    Running = d.IsRunning,
                    EndsUtc = Stamp(d.EndsUtc),
                    SecondsLeft = d.EndsUtc == null
                        ? 0
                        : Math.Max(0, (int)Math.Ceiling((Occurrence.AsUtc(d.EndsUtc.Value) - now).TotalSeconds)),
                }).ToList();
            }
            return view;
        }

        public IReadOnlyList<HistoryView> GetHistory()
        {
            lock (_clockLock)
            {
                return _state.History.Select(h => new HistoryView
                {
                    TimeUtc = Stamp(h.TimeUtc),
                    Time = LocalText(h.TimeUtc),
                    Kind = h.Kind.ToString(),
                    Title = h.Title,
                    Detail = h.Detail,
                    Ok = h.Ok,
                }).ToList();
            }
        }

        public IReadOnlyList<EventLogEntry> GetEventLog()
        {
            return _activity.Snapshot();
        }

        /// <summary>
        /// Refresh reads the scenes on the caller's thread; the refresh afterwards is not forced,
        /// so the file changes only if the scene rows did.
        /// </summary>
        public CatalogueView<SceneView> GetScenes()
        {
            IList<LightingScene> scenes = _scenes.Refresh();
            RefreshUi(false);
            return new CatalogueView<SceneView>
            {
                Reachable = _scenes.Available,
                Error = _scenes.LastError,
                Items = scenes.Select(s => new SceneView { Id = s.Id, Name = s.Name, Room = s.RoomName, DisplayName = s.DisplayName }).ToList(),
            };
        }

        public CatalogueView<ChimeView> GetChimes()
        {
            IList<ChimePreset> chimes = _chimes.Refresh();
            RefreshUi(false);
            return new CatalogueView<ChimeView>
            {
                Reachable = _chimes.Available,
                Error = _chimes.LastError,
                Items = chimes.Select(c => new ChimeView { Id = c.Id, Name = c.Name, Enabled = c.Enabled, DisplayName = c.DisplayName }).ToList(),
            };
        }

        public TroubleshootReport RunTroubleshooter()
        {
            DateTime now = UtcNow;
            // Both catalogues are refreshed before the clock lock is taken, so no network call
            // runs while it is held.
            IList<LightingScene> scenes = _scenes.Refresh();
            _chimes.Refresh();

            lock (_clockLock)
            {
                TroubleshootInputs inputs = new TroubleshootInputs
                {
                    LicenceState = LicenceStateName,
                    LicenceDetail = _licence.FailureReason,
                    NowUtc = now,
                    TimeZoneName = ZoneName,
                    SecondsSinceTick = _lastTickUtc == null ? (double?)null : (now - _lastTickUtc.Value).TotalSeconds,
                    LastSaveError = _store.LastSaveError,
                    ProcessorApiOk = _scenes.Available,
                    ProcessorApiError = _scenes.LastError,
                    SceneCount = scenes.Count,
                    KnownSceneIds = _scenes.Available == true ? scenes.Select(s => s.Id).ToList() : null,
                    SonosChimeOk = _chimes.Available,
                    ChimeCount = _chimes.Cached.Count(c => c.Enabled),
                    State = _state,
                };
                // A key that was entered but has never been checked is reported as "Unverified"
                // instead of having no state.
                if (inputs.LicenceState == null && _licenceKeyKnown && !_licenceKeyMissing)
                {
                    inputs.LicenceState = "Unverified";
                }

                IList<TroubleshootCheck> checks = TroubleshootEvaluator.Evaluate(inputs);
                TroubleshootReport report = new TroubleshootReport
                {
                    GeneratedUtc = Stamp(now),
                    Checks = checks.Select(c => new TroubleshootCheckView
                    {
                        Id = c.Id, Title = c.Title, Verdict = c.Verdict.ToString(), Detail = c.Detail, Fix = c.Fix,
                    }).ToList(),
                };
                // Built while still under the lock, because SupportReport walks _state.
                report.SupportReport = SupportReport(report, now);
                return report;
            }
        }

        /// <summary>
        /// Reads _state without locking itself, so the caller must hold the clock lock.
        /// </summary>
        private string SupportReport(TroubleshootReport report, DateTime now)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine("Alarm Clock V2 support report");
            text.AppendLine("Driver " + ManifestVersion() + ", instance " + _instanceId);
            text.AppendLine("Processor " + InitialParametersClass.ControllerPromptName + ", firmware " + InitialParametersClass.FirmwareVersion);
            text.AppendLine("Processor time " + LocalText(now) + " (" + ZoneName + "), UTC " + Stamp(now));
            text.AppendLine("Licence: " + (LicenceStateName ?? "not checked"));
            text.AppendLine();
            foreach (TroubleshootCheckView check in report.Checks)
            {
                text.AppendLine("[" + check.Verdict + "] " + check.Title + ": " + check.Detail);
                if (!string.IsNullOrEmpty(check.Fix)) { text.AppendLine("    Fix: " + check.Fix); }
            }
            text.AppendLine();
            text.AppendLine("Alarms:");
            foreach (AlarmDefinition alarm in _state.Alarms)
            {
                text.AppendLine("  " + alarm.Label + " - " + Describe.AlarmSummary(alarm, now, _zone) + " - " +
                    Describe.Actions(alarm.Actions, _state.Events));
            }
            text.AppendLine("Recent history:");
            foreach (HistoryEntry entry in _state.History.Take(10))
            {
                text.AppendLine("  " + LocalText(entry.TimeUtc) + " " + entry.Kind + " " + entry.Title + ": " + entry.Detail);
            }
            return text.ToString();
        }

        public CommissioningActionResult SaveAlarm(AlarmSaveRequest request)
        {
            AlarmChange change = new AlarmChange
            {
                Label = request.Label,
                Hour = request.Hour,
                Minute = request.Minute,
                RepeatDays = request.RepeatDays == null ? null : request.RepeatDays.Where(d => d >= 0 && d <= 6).Select(d => (DayOfWeek)d).ToList(),
                Enabled = request.Enabled,
                Actions = Model(request.Actions),
            };
            // One out-of-range day rejects the whole request before anything is edited.
            if (request.RepeatDays != null && request.RepeatDays.Any(d => d < 0 || d > 6))
            {
                return CommissioningActionResult.Failure("Repeat days are 0 (Sunday) to 6 (Saturday).");
            }
            // An empty id adds a new alarm; otherwise the existing alarm with that id is updated.
            return Result(string.IsNullOrEmpty(request.Id)
                ? Edit(e => e.AddAlarm(change), false)
                : Edit(e => e.UpdateAlarm(request.Id, change), false));
        }

        public CommissioningActionResult DeleteAlarm(string id)
        {
            return Result(Edit(e => e.DeleteAlarm(id), false));
        }

        public CommissioningActionResult RunAlarm(string id)
        {
            Due due = null;
            lock (_clockLock)
            {
                AlarmDefinition alarm = _editor.FindAlarm(id);
                if (alarm != null)
                {
                    // The actions are copied under the lock; RunNow then runs them on the caller's
                    // thread, as a Test.
                    due = new Due { Kind = DueKind.Alarm, Id = alarm.Id, Title = alarm.Label, Actions = alarm.Actions.Copy(), DueUtc = UtcNow };
                }
            }
            return RunNow(due, "That alarm no longer exists.");
        }

        public CommissioningActionResult SaveTimer(TimerSaveRequest request)
        {
            TimerChange change = new TimerChange
            {
                Label = request.Label,
                Hours = request.Hours,
                Minutes = request.Minutes,
                Seconds = request.Seconds,
                Actions = Model(request.Actions),
            };
            // As for alarms, an empty id adds a new timer and any other id updates that timer.
            return Result(string.IsNullOrEmpty(request.Id)
                ? Edit(e => e.AddTimer(change), false)
                : Edit(e => e.UpdateTimer(request.Id, change), false));
        }

        public CommissioningActionResult DeleteTimer(string id)
        {
            return Result(Edit(e => e.DeleteTimer(id), false));
        }

        public CommissioningActionResult StartTimer(string id)
        {
            return Result(Edit(e => e.StartTimer(id), false));
        }

        public CommissioningActionResult CancelTimer(string id)
        {
            return Result(Edit(e => e.CancelTimer(id), false));
        }

        public CommissioningActionResult RunTimer(string id)
        {
            Due due = null;
            lock (_clockLock)
            {
                TimerDefinition timer = _editor.FindTimer(id);
                if (timer != null)
                {
                    due = new Due { Kind = DueKind.Timer, Id = timer.Id, Title = timer.Label, Actions = timer.Actions.Copy(), DueUtc = UtcNow };
                }
            }
            return RunNow(due, "That timer no longer exists.");
        }

        public TileSettings GetTile()
        {
            lock (_clockLock)
            {
                return new TileSettings { ShowOnHomePage = _state.Tile.ShowOnHomePage, ShowOnRoomPage = _state.Tile.ShowOnRoomPage };
            }
        }

        public CommissioningActionResult SetTile(TileSettings tile)
        {
            // Goes through Edit, so the tile placement is saved and the panel is refreshed like
            // any other edit.
            return Result(Edit(e => e.SetTilePlacement(tile.ShowOnHomePage, tile.ShowOnRoomPage), false));
        }

        public CommissioningActionResult RenameEvent(int number, string name)
        {
            return Result(Edit(e => e.RenameEvent(number, name), true));
        }

        public CommissioningActionResult RenameDelay(int number, string name)
        {
            return Result(Edit(e => e.RenameDelay(number, name), true));
        }

        public CommissioningActionResult StartDelay(DelayStartRequest request)
        {
            return Result(Edit(e => e.StartDelay(request.Number, request.Hours, request.Minutes, request.Seconds), false));
        }

        public CommissioningActionResult CancelDelay(int number)
        {
            return Result(Edit(e => e.CancelDelay(number), false));
        }

        private CommissioningActionResult RunNow(Due due, string missing)
        {
            if (due == null)
            {
                return CommissioningActionResult.Failure(missing);
            }
            // Runs synchronously, so the API reply carries the actual outcome of every action.
            HistoryEntry entry = RunActions(due, HistoryKind.Test);
            return entry.Ok
                ? CommissioningActionResult.Success(entry.Detail, due.Id)
                : CommissioningActionResult.Failure(entry.Detail);
        }

        private static string Stamp(DateTime? utc)
        {
            // Formatted as "yyyy-MM-ddTHH:mm:ssZ" with the invariant culture; null gives null.
            return utc.HasValue
                ? Occurrence.AsUtc(utc.Value).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                : null;
        }

        private string LocalText(DateTime utc)
        {
            // Local time in the current zone, for example "Mon 3 Feb 07:30".
            return Occurrence.ToLocal(utc, _zone).ToString("ddd d MMM HH:mm", CultureInfo.InvariantCulture);
        }

        private static CommissioningActionResult Result(EditResult result)
        {
            // The edit's message is passed through in both cases; only success carries the id.
            return result.Ok ? CommissioningActionResult.Success(result.Message, result.Id) : CommissioningActionResult.Failure(result.Message);
        }

        private static ActionSetView View(ActionSet actions)
        {
            actions = actions ?? new ActionSet();
            return new ActionSetView
            {
                EventNumbers = (actions.EventNumbers ?? new List<int>()).ToList(),
                SceneId = actions.SceneId,
                SceneName = actions.SceneName,
                ChimeId = actions.ChimeId,
                ChimeName = actions.ChimeName,
            };
        }

        private static ActionSet Model(ActionSetView view)
        {
            // Null in gives null out; otherwise a new ActionSet with its own event list, which is
            // empty when the view has none.
            if (view == null) { return null; }
            return new ActionSet
            {
                EventNumbers = view.EventNumbers == null ? new List<int>() : view.EventNumbers.ToList(),
                SceneId = view.SceneId,
                SceneName = view.SceneName,
                ChimeId = view.ChimeId,
                ChimeName = view.ChimeName,
            };
        }

        #endregion
    }
}
