// Stand-in for the Crestron Home driver SDK: the entity base a driver derives from. It registers
// the [EntityProperty] and [EntityCommand] members of the derived class and whatever the driver
// adds at run time, and gives the host the calls to read, execute and subscribe to them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, KeyValuePair<object, PropertyInstance>> _properties = new Dictionary<string, KeyValuePair<object, PropertyInstance>>();
        private readonly Dictionary<string, KeyValuePair<object, CommandInstance>> _commands = new Dictionary<string, KeyValuePair<object, CommandInstance>>();
        private readonly Dictionary<string, KeyValuePair<object, EventInstance>> _events = new Dictionary<string, KeyValuePair<object, EventInstance>>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                EntityPropertyAttribute attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (attribute != null) { AddProperty(this, attribute.Id ?? property.Name, new ReflectedProperty(property)); }
            }
            foreach (MethodInfo method in GetType().GetMethods())
            {
                EntityCommandAttribute attribute = method.GetCustomAttribute<EntityCommandAttribute>();
                if (attribute != null) { AddCommand(this, attribute.Id ?? method.Name, new ReflectedCommand(attribute.Id ?? method.Name, method)); }
            }
        }

        public string ControllerId { get; private set; }

        /// <summary>A property's new value, as the driver announces it.</summary>
        public event Action<string, DriverEntityValue> PropertyChanged;

        /// <summary>The driver's properties, commands or events changed; the host reads them again.</summary>
        public event EventHandler DefinitionChanged;

        public IList<string> EventIds
        {
            get { lock (_gate) { return _events.Keys.ToList(); } }
        }

        protected void AddProperty(object instance, string id, PropertyInstance property)
        {
            lock (_gate) { _properties[id] = new KeyValuePair<object, PropertyInstance>(instance, property); }
        }

        protected void AddCommand(object instance, string id, CommandInstance command)
        {
            lock (_gate) { _commands[id] = new KeyValuePair<object, CommandInstance>(instance, command); }
        }

        protected void AddEvent(object instance, string id, EventInstance instanceEvent)
        {
            lock (_gate) { _events[id] = new KeyValuePair<object, EventInstance>(instance, instanceEvent); }
        }

        protected void RemoveCommand(string id)
        {
            lock (_gate) { _commands.Remove(id); }
        }

        protected void RemoveEvent(string id)
        {
            lock (_gate) { _events.Remove(id); }
        }

        /// <summary>The registered command, or null.</summary>
        public CommandInstance GetCommand(string id)
        {
            lock (_gate) { return _commands.TryGetValue(id, out KeyValuePair<object, CommandInstance> entry) ? entry.Value : null; }
        }

        /// <summary>Throws KeyNotFoundException for an id the driver has not registered.</summary>
        public DriverEntityValue? GetPropertyValue(string id)
        {
            KeyValuePair<object, PropertyInstance> entry;
            lock (_gate) { entry = _properties[id]; }
            return entry.Value.GetValue(entry.Key, null);
        }

        public void ExecuteCommand(string id, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> callback)
        {
            KeyValuePair<object, CommandInstance> entry;
            lock (_gate) { entry = _commands[id]; }
            entry.Value.Execute(entry.Key, args ?? new Dictionary<string, DriverEntityValue>(), null, callback);
        }

        /// <summary>Returns the action that ends the subscription.</summary>
        public Action SubscribeEvent(string id, Action<DriverEntityEvent> handler)
        {
            KeyValuePair<object, EventInstance> entry;
            lock (_gate) { entry = _events[id]; }
            return entry.Value.Subscribe(entry.Key, handler, null);
        }

        /// <summary>The friendly name the event was registered with.</summary>
        public string EventName(string id)
        {
            lock (_gate) { return _events[id].Value.Definition.Name.Text; }
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            Action<string, DriverEntityValue> handler = PropertyChanged;
            if (handler != null) { handler(id, value); }
        }

        protected void RaiseDefinitionChangedEvent()
        {
            EventHandler handler = DefinitionChanged;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        public virtual void Dispose()
        {
        }

        private static DriverEntityValue? ToValue(object value)
        {
            if (value == null) { return null; }
            if (value is bool) { return new DriverEntityValue((bool)value); }
            return new DriverEntityValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private sealed class ReflectedProperty : PropertyInstance
        {
            private readonly PropertyInfo _property;

            public ReflectedProperty(PropertyInfo property)
                : base(null, null)
            {
                _property = property;
            }

            public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
            {
                return ToValue(_property.GetValue(instance));
            }
        }

        /// <summary>Arguments are matched to the method's parameters by name; a missing one takes its type's default.</summary>
        private sealed class ReflectedCommand : CommandInstance
        {
            private readonly MethodInfo _method;

            public ReflectedCommand(string id, MethodInfo method)
                : base(id, null, null, method.GetParameters().Select(p => p.Name).ToArray())
            {
                _method = method;
            }

            public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback)
            {
                DriverEntityCommandResult result = DriverEntityCommandResult.Completed;
                try
                {
                    object[] values = _method.GetParameters().Select(p =>
                        args.TryGetValue(p.Name, out DriverEntityValue value) && value.RawValue != null
                            ? Convert.ChangeType(value.RawValue, p.ParameterType, CultureInfo.InvariantCulture)
                            : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)).ToArray();
                    _method.Invoke(instance, values);
                }
                catch (Exception)
                {
                    result = DriverEntityCommandResult.Failure;
                }
                if (callback != null) { callback(result); }
            }
        }
    }
}
