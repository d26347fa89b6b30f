// Stand-in for the Crestron Home driver SDK: the values, events and results a driver entity
// exchanges with its host.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Crestron.DeviceDrivers.EntityModel
{
    public enum DriverEntityValueType
    {
        String,
        Boolean,
        Bool = Boolean,
    }

    /// <summary>One loosely typed value: a string or a bool.</summary>
    public struct DriverEntityValue
    {
        private readonly object _value;

        public DriverEntityValue(string value) { _value = value; }
        public DriverEntityValue(bool value) { _value = value; }

        public object RawValue { get { return _value; } }

        /// <summary>Throws InvalidCastException when the value is not a T.</summary>
        public T GetValue<T>()
        {
            if (_value is T || (_value == null && !typeof(T).IsValueType))
            {
                return (T)_value;
            }
            throw new InvalidCastException("The value is a " + _value.GetType().Name + ", not a " + typeof(T).Name + ".");
        }

        public override string ToString()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>An event raised to whoever subscribed, with its values.</summary>
    public sealed class DriverEntityEvent
    {
        public DriverEntityEvent(string id, IDictionary<string, DriverEntityValue> values)
        {
            Id = id;
            Values = values;
        }

        public string Id { get; private set; }
        public IDictionary<string, DriverEntityValue> Values { get; private set; }
    }

    public enum DriverEntityCommandResult
    {
        Completed,
        Failure,
    }
}
