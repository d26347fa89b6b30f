// Stand-in for the Crestron Home driver SDK: what Crestron Home hands a driver when it loads it,
// and the controller the driver hands back.
using System;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverId, string driverDataDirectoryPath)
        {
            DriverId = driverId;
            DriverDataDirectoryPath = driverDataDirectoryPath;
        }

        public string DriverId { get; private set; }

        /// <summary>The folder Crestron Home keeps for this driver instance's files.</summary>
        public string DriverDataDirectoryPath { get; private set; }
    }

    /// <summary>The class Crestron Home finds in a driver assembly and asks for the controller.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>Writes a driver's messages to the console, under the logger's name.</summary>
    public sealed class DriverLogger
    {
        private readonly string _name;

        public DriverLogger(string name)
        {
            _name = name;
        }

        public void Log(string message)
        {
            Console.WriteLine("[" + _name + "] " + message);
        }
    }

    public sealed class DriverImplementationResources
    {
        private DriverImplementationResources(DriverControllerCreationArgs args)
        {
            InitLogger = new DriverLogger((args.DriverId ?? "driver") + " init");
            Logger = new DriverLogger(args.DriverId ?? "driver");
        }

        public DriverLogger InitLogger { get; private set; }
        public DriverLogger Logger { get; private set; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType)
        {
            return new DriverImplementationResources(args);
        }
    }

    /// <summary>The driver's root entity together with its id and its configuration controller.</summary>
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configurationController)
        {
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public ReflectedAttributeDriverEntity Entity { get; private set; }
        public DataDrivenConfigurationController ConfigurationController { get; private set; }
    }

    /// <summary>What Crestron Home holds for a loaded driver; disposing it unloads the driver.</summary>
    public abstract class DriverController : IDisposable
    {
        public abstract ConfigurableDriverEntity RootEntity { get; }

        public abstract void Dispose();
    }

    /// <summary>Passes the host's calls to the root entity.</summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity _root;

        /// <summary>extraEntities: further entities beside the root; this stand-in takes none.</summary>
        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, object extraEntities)
        {
            _root = root;
        }

        public override ConfigurableDriverEntity RootEntity { get { return _root; } }

        public override void Dispose()
        {
            _root.Entity.Dispose();
        }
    }
}
