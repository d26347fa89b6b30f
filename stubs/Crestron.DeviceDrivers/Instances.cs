// Stand-in for the Crestron Home driver SDK: the property, command and event instances a driver
// entity registers, and the host reads, executes and subscribes to.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>Resolves the entity types a value refers to; this driver's values are all plain.</summary>
    public sealed class EntityTypeLookup
    {
    }

    public abstract class PropertyInstance
    {
        protected PropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
        {
        }

        public abstract DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup);
    }

    public abstract class CommandInstance
    {
        protected CommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata, string[] parameterNames)
        {
        }

        public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback);
    }

    public abstract class EventInstance
    {
        protected EventInstance(DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
        {
            Definition = definition;
        }

        public DriverEntityEventDefinition Definition { get; private set; }

        /// <summary>Returns the action that ends the subscription.</summary>
        public abstract Action Subscribe(object instance, Action<DriverEntityEvent> eventHandler, EntityTypeLookup typeLookup);
    }
}
