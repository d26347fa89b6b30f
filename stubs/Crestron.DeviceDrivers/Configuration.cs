// Stand-in for the Crestron Home driver SDK: the data-driven configuration (the steps and items
// of the driver's manifest) that Crestron Home applies to a driver, and the values the driver
// publishes back.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>Errors by item id; null from an apply means it was accepted.</summary>
    public sealed class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string message)
        {
            ItemErrors = itemErrors ?? new Dictionary<string, string>();
        }

        public IDictionary<string, string> ItemErrors { get; private set; }
    }

    /// <summary>What the controller is made for; the stand-in needs none of it.</summary>
    public sealed class DataDrivenConfigurationControllerArgs
    {
        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string entityId)
        {
            return new DataDrivenConfigurationControllerArgs();
        }
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            /// <summary>Check the items of one step while the installer is on it.</summary>
            Validate,
            /// <summary>Keep the whole configuration.</summary>
            Set,
        }

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
        }

        /// <summary>Item values the driver has changed itself.</summary>
        public event Action<IDictionary<string, DriverEntityValue?>> ValuesChanged;

        public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        public void NotifyValuesChanged(IDictionary<string, DriverEntityValue?> values)
        {
            Action<IDictionary<string, DriverEntityValue?>> handler = ValuesChanged;
            if (handler != null) { handler(values); }
        }
    }

    /// <summary>Hands each apply to the driver's delegate and returns the delegate's errors.</summary>
    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemsDelegate(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemsDelegate _apply;

        /// <summary>The two further callbacks are ones this driver leaves null; the stand-in has no use for them.</summary>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args, ApplyConfigurationItemsDelegate apply, Delegate stepCallback, Delegate valuesCallback)
            : base(args)
        {
            _apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }
}
