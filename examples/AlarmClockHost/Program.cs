// Host example: does Crestron Home's part for the Alarm Clock V2 driver and no more. It creates the
// driver through its entry point, starts the stand-ins for the processor's services, and reads
// typed commands on stdin (type help).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using LicenceServer;
using Sellevan.Chome.AlarmClock;
using Stubs.ProcessorApi;
using Stubs.SonosChime;

namespace AlarmClockHost
{
    public static class Program
    {
        /// <summary>
        /// Printed for help and for any first word the switch below does not know.
        /// </summary>
        private const string Usage =
@"Commands (values are text; item=value pairs have no spaces around '='):
  config <Validate|Set> <step> [item=value ...]  apply configuration, e.g. config Validate Licence LicenceKey=ABC-123
  get <propertyId>                               read a property, e.g. get tileStatus, get extension:uiDefinition
  do <panel command>                             extension:doCommand, e.g. do addAlarm, do command:openAlarm_a1
  set <propertyId> <value>                       extension:setPropertyValue, e.g. set alarmLabel Wake up
  run <command> [name=value ...]                 a programmable command, e.g. run startDelay delayNumber=1 seconds=10
  help                                           this text
  quit                                           dispose the driver and stop
Programming events are printed as the driver raises them.";

        /// <summary>
        /// Set once in Main; the command methods and the event handlers all reach the driver's root
        /// entity through it.
        /// </summary>
        private static ReflectedAttributeDriverEntity _entity;

        /// <summary>Arguments: [driverId] [dataFolder]. The stand-ins' data files are copied beside the program.</summary>
        public static void Main(string[] args)
        {
            // Example: with no arguments the id is host1 and data goes to AlarmClockHost/host1
            // under the temp folder; CreateDirectory leaves an existing folder as it is.
            string driverId = args.Length > 0 ? args[0] : "host1";
            string dataFolder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "AlarmClockHost", driverId);
            Directory.CreateDirectory(dataFolder);

            using (LicenceServerStandIn licenceServer = LicenceServerStandIn.Start(0))
            using (ProcessorApiServer processorApi = new ProcessorApiServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "processor-data.json")))
            using (SonosChimeDriver sonosChime = new SonosChimeDriver(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sonos-presets.json")))
            {
                // Set ahead of the driver's creation, so the value is already in place whenever
                // the driver reads it.
                Environment.SetEnvironmentVariable("SELLEVAN_LICENCE_SERVER_URL", licenceServer.Url);
                processorApi.Start();
                sonosChime.Start();

                // Created as Crestron Home would create it, through the entry point with an id and
                // a data folder.
                DriverController driver = new AlarmClockEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(driverId, dataFolder));
                _entity = driver.RootEntity.Entity;
                DataDrivenConfigurationController configuration = driver.RootEntity.ConfigurationController;
                configuration.ValuesChanged += values => Console.WriteLine("configuration values: " +
                    string.Join(", ", values.Select(v => v.Key + "=" + v.Value)));
                // Subscribes again whenever the entity reports a changed definition, so events in
                // the new definition are printed too.
                _entity.DefinitionChanged += delegate { SubscribeEvents(); };
                SubscribeEvents();
                Console.WriteLine("Alarm Clock driver '" + driverId + "' loaded (data " + dataFolder + "). Type help.");

                string line;
                // Ends at end of input, where ReadLine gives null, or at quit, with surrounding
                // spaces ignored.
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    // A bad line only prints the innermost exception's message and the loop goes
                    // on; e.g. do with no panel command throws IndexOutOfRangeException at
                    // words[1].
                    try { Run(line.Trim(), configuration); }
                    catch (Exception ex) { Console.WriteLine("error: " + ex.GetBaseException().Message); }
                }
                driver.Dispose();
            }
        }

        private static void SubscribeEvents()
        {
            // Each event id gets a handler that prints its id, name and the local time it was
            // raised; name is captured anew on each pass.
            foreach (string id in _entity.EventIds)
            {
                string name = _entity.EventName(id);
                _entity.SubscribeEvent(id, e => Console.WriteLine("event " + e.Id + " (" + name + ") raised at " + DateTime.Now.ToString("HH:mm:ss")));
            }
        }

        private static void Run(string line, DataDrivenConfigurationController configuration)
        {
            // Splitting on spaces with empty entries removed treats a run of spaces as one, so a
            // value given to set loses any doubled spaces when it is joined again.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.Length == 0 ? string.Empty : words[0])
            {
                case "":
                    break;
                case "config":
                    // The action name matches case-insensitively, e.g. validate or SET; words[2]
                    // is the step id and the rest are item=value pairs.
                    var action = (DataDrivenConfigurationController.ApplyConfigurationAction)Enum.Parse(typeof(DataDrivenConfigurationController.ApplyConfigurationAction), words[1], true);
                    ConfigurationItemErrors errors = configuration.ApplyConfiguration(action, words[2],
                        Pairs(words.Skip(3)).ToDictionary(p => p.Key, p => (DriverEntityValue?)p.Value));
                    // A null result means accepted; otherwise each item error prints as id:
                    // message.
                    Console.WriteLine(errors == null ? "accepted" : "refused: " + string.Join("; ", errors.ItemErrors.Select(e => e.Key + ": " + e.Value)));
                    break;
                case "get":
                    Console.WriteLine(_entity.GetPropertyValue(words[1]));
                    break;
                case "do":
                    Execute("extension:doCommand", new Dictionary<string, DriverEntityValue> { { "command", new DriverEntityValue(words[1]) } });
                    break;
                case "set":
                    Execute("extension:setPropertyValue", new Dictionary<string, DriverEntityValue>
                    {
                        { "propertyId", new DriverEntityValue(words[1]) },
                        { "value", new DriverEntityValue(string.Join(" ", words.Skip(2))) },
                    });
                    break;
                case "run":
                    // Unlike do and set, run calls the named command directly, with its name=value
                    // words as the arguments.
                    Execute(words[1], Pairs(words.Skip(2)));
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        private static IDictionary<string, DriverEntityValue> Pairs(IEnumerable<string> words)
        {
            // Each word splits at its first '=' only, so a=b=c gives name a and value b=c; a word
            // without '=' gets an empty value, and a repeated name makes ToDictionary throw.
            return words.Select(w => w.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0], p => new DriverEntityValue(p.Length > 1 ? p[1] : string.Empty));
        }

        private static void Execute(string command, IDictionary<string, DriverEntityValue> args)
        {
            _entity.ExecuteCommand(command, args, result => Console.WriteLine(command + ": " + result));
        }
    }
}
