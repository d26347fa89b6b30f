// Stand-in for the Crestron Home driver SDK: the descriptions a driver gives of its properties,
// commands and events. The host here needs only an event's name; the rest is accepted and not kept.
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public sealed class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, IDictionary<string, string> translations)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public sealed class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType valueType, DriverEntityValueType itemType,
            object objectType, object minimum, object maximum, object allowedValues, object format)
        {
        }
    }

    public sealed class DriverEntityPropertyDefinition
    {
        public static DriverEntityPropertyDefinition Create(DriverEntityValueType valueType, DriverEntityValueType itemType,
            object objectType, DriverEntityLocalizedString name, object description, object minimum, object maximum,
            object allowedValues, object format, object units)
        {
            return new DriverEntityPropertyDefinition();
        }
    }

    public sealed class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool writable, bool readable, bool extensionUi)
        {
        }
    }

    public sealed class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString name, object description, DriverEntityTypeDefinition type,
            object defaultValue, object minimum, object maximum, object allowedValues, bool optional, bool hidden, object format)
        {
        }
    }

    public sealed class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters,
            object result, object description, DriverEntityLocalizedString name)
        {
        }
    }

    public sealed class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool programmable, bool hidden)
        {
        }
    }

    public sealed class DriverEntityEventDefinition
    {
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> values, DriverEntityLocalizedString name)
        {
            Name = name;
        }

        public DriverEntityLocalizedString Name { get; private set; }
    }

    public sealed class DriverEntityEventMetadata
    {
        public DriverEntityEventMetadata(bool programmable, string[] tags)
        {
        }
    }
}
