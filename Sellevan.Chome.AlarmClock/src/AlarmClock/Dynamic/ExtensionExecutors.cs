/*
 * Lets the panel's two generic extension commands run the driver's own commands, each looked up by
 * id through the getCommand delegate. doCommand reads the command id and strips an optional
 * prefix. setPropertyValue builds a setter id and forwards the value. Both hand the id to
 * ExtensionCommands.Run, which either runs the found command with the panel's callback or logs and
 * reports failure. ExtensionCommands also builds the command definitions, with every parameter
 * typed as a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Sellevan.Chome.AlarmClock.Dynamic
{
    /// <summary>
    /// The panel's "extension:doCommand": runs the driver command that a UI action names, such as
    /// "command:addAlarm" (or just "addAlarm").
    /// </summary>
    public sealed class ExtensionDoCommandExecutor : CommandInstance
    {
        public const string CommandParameter = "command";
        /// <summary>
        /// The prefix is matched ordinally and case-sensitively, so "Command:addAlarm" keeps its
        /// prefix and is looked up as it stands.
        /// </summary>
        private const string ActionPrefix = "command:";

        private readonly Func<string, CommandInstance> _getCommand;
        private readonly DriverLogger _logger;

        public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
            : base("extension:doCommand", ExtensionCommands.Definition("Run panel command", CommandParameter),
                new DriverEntityCommandMetadata(false, true), new[] { CommandParameter })
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback)
        {
            // A missing parameter becomes an empty id, which Run reports as an unknown command.
            string id = ExtensionCommands.Read(args, CommandParameter) ?? string.Empty;
            if (id.StartsWith(ActionPrefix, StringComparison.Ordinal))
            {
                id = id.Substring(ActionPrefix.Length);
            }
            // The target command is given an empty argument set, so any other panel arguments are
            // not passed on.
            ExtensionCommands.Run(_getCommand, _logger, instance, id, new Dictionary<string, DriverEntityValue>(), lookup, callback);
        }
    }

    /// <summary>
    /// The panel's "extension:setPropertyValue": sets a panel value through the driver's setter
    /// command, "set" and the property id with a capital first letter, which takes one "value".
    /// </summary>
    public sealed class ExtensionSetPropertyValueExecutor : CommandInstance
    {
        public const string PropertyParameter = "propertyId";

        private readonly Func<string, CommandInstance> _getCommand;
        private readonly DriverLogger _logger;

        public ExtensionSetPropertyValueExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
            : base("extension:setPropertyValue", ExtensionCommands.Definition("Set panel value", PropertyParameter, DynamicCommand.ValueParameter),
                new DriverEntityCommandMetadata(false, true), new[] { PropertyParameter, DynamicCommand.ValueParameter })
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback)
        {
            string property = ExtensionCommands.Read(args, PropertyParameter);
            DriverEntityValue value;
            // Read tolerates null args, but TryGetValue does not, so args is checked before the
            // lookup.
            if (string.IsNullOrEmpty(property) || args == null || !args.TryGetValue(DynamicCommand.ValueParameter, out value))
            {
                ExtensionCommands.Fail(_logger, "setPropertyValue needs a propertyId and a value.", callback);
                return;
            }
            // Only the first letter changes: "volume" gives "setVolume", "Volume" also gives
            // "setVolume", and a one-letter "x" gives "setX".
            string id = "set" + char.ToUpperInvariant(property[0]) + property.Substring(1);
            // Only the value is forwarded under ValueParameter; propertyId is used just to pick
            // the command.
            ExtensionCommands.Run(_getCommand, _logger, instance, id,
                new Dictionary<string, DriverEntityValue> { { DynamicCommand.ValueParameter, value } }, lookup, callback);
        }
    }

    internal static class ExtensionCommands
    {
        /// <summary>
        /// Each parameter name becomes both a dictionary key and its label, and is typed as String.
        /// ToDictionary throws on a repeated name.
        /// </summary>
        public static DriverEntityCommandDefinition Definition(string name, params string[] parameters)
        {
            return new DriverEntityCommandDefinition(
                parameters.ToDictionary(p => p, p => new DriverEntityParameterDefinition(
                    new DriverEntityLocalizedString(p, null),
                    null,
                    new DriverEntityTypeDefinition(DriverEntityValueType.String, default(DriverEntityValueType), null, null, null, null, null),
                    null,
                    null,
                    null,
                    null,
                    false,
                    false,
                    null)),
                null,
                null,
                new DriverEntityLocalizedString(name, null));
        }

        public static string Read(IDictionary<string, DriverEntityValue> args, string name)
        {
            DriverEntityValue value;
            // Returns null when args is null or lacks the name. Otherwise the value's ToString is
            // returned.
            return args != null && args.TryGetValue(name, out value) ? value.ToString() : null;
        }

        public static void Run(Func<string, CommandInstance> getCommand, DriverLogger logger, object instance, string id,
            IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback)
        {
            // An empty id skips the lookup. A null result from getCommand is reported the same way
            // as an empty id.
            CommandInstance command = string.IsNullOrEmpty(id) ? null : getCommand(id);
            if (command == null)
            {
                Fail(logger, "The panel asked for an unknown command '" + id + "'.", callback);
                return;
            }
            // The panel's callback passes straight through, so the target command reports its own
            // result.
            command.Execute(instance, args, lookup, callback);
        }

        public static void Fail(DriverLogger logger, string message, Action<DriverEntityCommandResult> callback)
        {
            logger.Log(message);
            // With no callback, the failure is only logged.
            if (callback != null)
            {
                callback(DriverEntityCommandResult.Failure);
            }
        }
    }
}
