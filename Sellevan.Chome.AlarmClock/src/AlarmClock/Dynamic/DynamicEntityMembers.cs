/*
 * Wraps plain delegates as Crestron entity-model members that a driver can expose: an event that
 * programming can subscribe to, a command with an optional single "value" parameter, and boolean
 * and string properties. DynamicEvent stores one subscriber's handler, and Raise forwards to it.
 * DynamicCommand runs its delegate and reports Completed or Failure through the optional callback.
 * The properties call their reader on every GetValue and fall back to false or an empty string if
 * it throws. PanelValues pulls the first usable bool or string out of an argument dictionary like
 * the one DynamicCommand hands to its delegate.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;

namespace Sellevan.Chome.AlarmClock.Dynamic
{
    /// <summary>Something the programmer can use as a trigger, like "when this event happens".</summary>
    public sealed class DynamicEvent : EventInstance
    {
        /// <summary>
        /// Holds only one handler, so a second Subscribe replaces the first rather than adding to
        /// it.
        /// </summary>
        private Action<DriverEntityEvent> _sink;

        /// <summary>
        /// The definition has an empty property dictionary, which matches Raise sending no payload.
        /// </summary>
        public DynamicEvent(string id, string friendlyName)
            : base(new DriverEntityEventDefinition(
                    new Dictionary<string, DriverEntityPropertyDefinition>(),
                    new DriverEntityLocalizedString(friendlyName, null)),
                new DriverEntityEventMetadata(true, new string[0]))
        {
            // Raise stamps this Id onto every DriverEntityEvent it sends.
            Id = id;
            FriendlyName = friendlyName;
        }

        public string Id { get; private set; }
        public string FriendlyName { get; private set; }

        /// <summary>
        /// The returned unsubscribe delegate sets _sink to null whatever it holds at that moment,
        /// including a handler stored by a later Subscribe.
        /// </summary>
        public override Action Subscribe(object instance, Action<DriverEntityEvent> eventHandler, EntityTypeLookup typeLookup)
        {
            _sink = eventHandler;
            return delegate { _sink = null; };
        }

        /// <summary>True when a programmer was listening.</summary>
        public bool Raise()
        {
            // Reading the field once into a local means a concurrent unsubscribe between the null
            // check and the call cannot make the call hit null.
            Action<DriverEntityEvent> sink = _sink;
            if (sink == null)
            {
                return false;
            }
            sink(new DriverEntityEvent(Id, null));
            return true;
        }
    }

    /// <summary>Something the programmer can use as an action.</summary>
    public sealed class DynamicCommand : CommandInstance
    {
        private readonly Action<IDictionary<string, DriverEntityValue>> _execute;

        public const string ValueParameter = "value";

        /// <summary>
        /// With a valueType the command declares one parameter named "value" of that type and lists
        /// it by name. Without one, both the definition and the name list are empty. Execute passes
        /// args straight through to the delegate either way.
        /// </summary>
        public DynamicCommand(string id, string friendlyName, Action<IDictionary<string, DriverEntityValue>> execute, DriverEntityValueType? valueType = null)
            : base(id,
                new DriverEntityCommandDefinition(Parameters(valueType), null, null, new DriverEntityLocalizedString(friendlyName, null)),
                new DriverEntityCommandMetadata(false, false),
                valueType.HasValue ? new[] { ValueParameter } : new string[0])
        {
            _execute = execute;
        }

        /// <summary>
        /// Builds the parameter definitions: an empty dictionary when no type is given, otherwise
        /// one "value" entry typed with valueType.
        /// </summary>
        private static IDictionary<string, DriverEntityParameterDefinition> Parameters(DriverEntityValueType? valueType)
        {
            var list = new Dictionary<string, DriverEntityParameterDefinition>();
            if (!valueType.HasValue)
            {
                return list;
            }
            list[ValueParameter] = new DriverEntityParameterDefinition(
                new DriverEntityLocalizedString(ValueParameter, null),
                null,
                new DriverEntityTypeDefinition(valueType.Value, default(DriverEntityValueType), null, null, null, null, null),
                null,
                null,
                null,
                null,
                false,
                false,
                null);
            return list;
        }

        /// <summary>
        /// Any exception from the delegate is caught and logged with the innermost exception's
        /// message, then reported as Failure. A null callback is allowed in both paths.
        /// </summary>
        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback)
        {
            try
            {
                _execute(args);
                if (callback != null)
                {
                    callback(DriverEntityCommandResult.Completed);
                }
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("[AlarmClock] Panel command failed: " + ex.GetBaseException().Message);
                if (callback != null)
                {
                    callback(DriverEntityCommandResult.Failure);
                }
            }
        }
    }

    /// <summary>A true or false value the programmer can read.</summary>
    public sealed class DelegateBoolProperty : PropertyInstance
    {
        private readonly Func<bool> _read;

        public DelegateBoolProperty(string friendlyName, Func<bool> read)
            : base(DriverEntityPropertyDefinition.Create(
                    DriverEntityValueType.Boolean,
                    default(DriverEntityValueType),
                    null,
                    new DriverEntityLocalizedString(friendlyName, null),
                    null,
                    null,
                    null,
                    null,
                    null,
                    null),
                new DriverEntityPropertyMetadata(false, true, false))
        {
            _read = read;
        }

        public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
        {
            try
            {
                // _read runs on every read, so the value is never cached. If the reader throws,
                // the property reports false instead of failing.
                return new DriverEntityValue(_read());
            }
            catch
            {
                return new DriverEntityValue(false);
            }
        }
    }

    public sealed class DelegateStringProperty : PropertyInstance
    {
        private readonly Func<string> _read;

        public DelegateStringProperty(string friendlyName, Func<string> read)
            : base(DriverEntityPropertyDefinition.Create(
                    DriverEntityValueType.String,
                    default(DriverEntityValueType),
                    null,
                    new DriverEntityLocalizedString(friendlyName, null),
                    null,
                    null,
                    null,
                    null,
                    null,
                    null),
                new DriverEntityPropertyMetadata(false, true, false))
        {
            _read = read;
        }

        public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
        {
            try
            {
                // A null from the reader, or an exception, both come back as an empty string, so
                // callers never see null.
                return new DriverEntityValue(_read() ?? string.Empty);
            }
            catch
            {
                return new DriverEntityValue(string.Empty);
            }
        }
    }

    /// <summary>Reads values coming back from a button on the panel, which arrive quite loosely typed.</summary>
    public static class PanelValues
    {
        /// <summary>
        /// Returns at the first entry that yields a bool, either typed directly or, if
        /// GetValue&lt;bool&gt; throws, by parsing its ToString text with bool.TryParse, which
        /// ignores case ("True", "false"). Entries that fail both are skipped. A null dictionary,
        /// an empty one, or no usable entry gives false.
        /// </summary>
        public static bool ReadBool(IDictionary<string, DriverEntityValue> args)
        {
            if (args == null)
            {
                return false;
            }
            foreach (KeyValuePair<string, DriverEntityValue> pair in args)
            {
                try
                {
                    return pair.Value.GetValue<bool>();
                }
                catch
                {
                    bool parsed;
                    if (bool.TryParse(Text(pair.Value), out parsed))
                    {
                        return parsed;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Only the first entry is ever examined, because both the try and the catch return. If the
        /// typed read throws, that entry's ToString text is used. A null or empty dictionary gives
        /// null.
        /// </summary>
        public static string ReadString(IDictionary<string, DriverEntityValue> args)
        {
            if (args == null)
            {
                return null;
            }
            foreach (KeyValuePair<string, DriverEntityValue> pair in args)
            {
                try
                {
                    return pair.Value.GetValue<string>();
                }
                catch
                {
                    return Text(pair.Value);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when ToString throws. ReadBool then treats the entry as unparseable, and
        /// ReadString returns null.
        /// </summary>
        private static string Text(DriverEntityValue value)
        {
            try
            {
                return value.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
