/*
 * Creates the driver through its entry point under a random id with a temp data folder named after
 * it, and queues each programming event it raises. Every Start builds a fresh controller on the
 * same id and folder, so saved state carries across a restart; Entity, Driver and Configuration
 * work only while started. Subscription to every event id is redone whenever the entity's
 * definition changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using Newtonsoft.Json.Linq;
using Sellevan.Chome.AlarmClock;
using Sellevan.Chome.AlarmClock.Cws;

namespace AlarmClock.Tests.Sellevan.Chome.AlarmClock
{
    /// <summary>
    /// Does Crestron Home's part for a test: creates the driver through its entry point with a
    /// driver id of its own, and records the programming events it raises. Dispose unloads the
    /// driver and deletes what it wrote for this instance.
    /// </summary>
    public sealed class DriverTestHost : IDisposable
    {
        /// <summary>
        /// "t" followed by the first ten hex digits of a new GUID.
        /// </summary>
        public readonly string DriverId = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
        public readonly ConcurrentQueue<string> Raised = new ConcurrentQueue<string>();
        private readonly string _dataFolder;
        /// <summary>
        /// Null between Stop and Start.
        /// </summary>
        private DriverController _driver;

        public DriverTestHost()
        {
            _dataFolder = Path.Combine(Path.GetTempPath(), "alarmclock-" + DriverId);
            Start();
        }

        public ReflectedAttributeDriverEntity Entity { get { return _driver.RootEntity.Entity; } }
        public ICommissioningHost Driver { get { return (ICommissioningHost)Entity; } }
        public DataDrivenConfigurationController Configuration { get { return _driver.RootEntity.ConfigurationController; } }
        public string UiFile { get { return Path.Combine(_dataFolder, "uidefinitions.xml"); } }
        /// <summary>
        /// The state folder comes from Metadata.StateFolder for the room and driver id, outside the
        /// data folder, so Dispose removes both.
        /// </summary>
        public string StateFile { get { return Metadata.StateFolder(InitialParametersClass.RoomId + "_CHALARMCLOCK_" + DriverId) + "/state.json"; } }

        public void Start()
        {
            _driver = new AlarmClockEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(DriverId, _dataFolder));
            // The handler is attached to each new entity, so renames after a restart still lead to
            // resubscription.
            Entity.DefinitionChanged += delegate { Subscribe(); };
            Subscribe();
        }

        /// <summary>Unloads the driver, as Crestron Home does before a restart.</summary>
        public void Stop()
        {
            _driver.Dispose();
            _driver = null;
        }

        private void Subscribe()
        {
            foreach (string id in Entity.EventIds)
            {
                string name = Entity.EventName(id);
                // The name is captured when subscribing, so an entry shows the event's name as of
                // the latest subscription.
                Entity.SubscribeEvent(id, e => Raised.Enqueue(e.Id + ":" + name));
            }
        }

        public string Get(string property)
        {
            return Entity.GetPropertyValue(property).ToString();
        }

        public DriverEntityCommandResult Run(string command, params string[] pairs)
        {
            DriverEntityCommandResult? result = null;
            // Each pair is split at its first '=', so values may themselves contain '='; a
            // repeated key makes ToDictionary throw. Value throws unless the callback ran before
            // ExecuteCommand returned.
            Entity.ExecuteCommand(command, pairs.Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => new DriverEntityValue(p[1])), r => result = r);
            return result.Value;
        }

        /// <summary>A panel button, through extension:doCommand.</summary>
        public DriverEntityCommandResult Do(string command)
        {
            return Run("extension:doCommand", "command=command:" + command);
        }

        /// <summary>A panel value, through extension:setPropertyValue.</summary>
        public DriverEntityCommandResult Set(string property, object value)
        {
            // The value is sent as its ToString text, so true becomes "True".
            return Run("extension:setPropertyValue", "propertyId=" + property, "value=" + value);
        }

        /// <summary>Edits the saved state while the driver is stopped.</summary>
        public void EditState(Action<JObject> edit)
        {
            // Reads and rewrites the JSON in place; the driver must be stopped so it doesn't
            // overwrite the edit.
            JObject state = JObject.Parse(File.ReadAllText(StateFile));
            edit(state);
            File.WriteAllText(StateFile, state.ToString());
        }

        /// <summary>
        /// Polls every 100 ms and gives false once the timeout has passed with the condition still
        /// false.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) { return false; }
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // Skips Stop when a test has already stopped the driver.
            if (_driver != null) { Stop(); }
            Directory.Delete(Path.GetDirectoryName(StateFile), true);
            if (Directory.Exists(_dataFolder)) { Directory.Delete(_dataFolder, true); }
        }
    }
}
