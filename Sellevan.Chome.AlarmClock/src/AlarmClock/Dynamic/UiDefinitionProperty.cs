using System;
using System.IO;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Sellevan.Chome.AlarmClock.Dynamic
{
    /// <summary>The panel's UI definition: the XML file the driver writes, read each time it is asked for.</summary>
    public sealed class UiDefinitionProperty : PropertyInstance
    {
        private readonly string _path;
        private readonly DriverLogger _logger;

        public UiDefinitionProperty(string path, DriverLogger logger)
            : base(DriverEntityPropertyDefinition.Create(
                    DriverEntityValueType.String,
                    default(DriverEntityValueType),
                    null,
                    new DriverEntityLocalizedString("UI definition", null),
                    null,
                    null,
                    null,
                    null,
                    null,
                    null),
                new DriverEntityPropertyMetadata(false, true, true))
        {
            _path = path;
            _logger = logger;
        }

        public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
        {
            try
            {
                return new DriverEntityValue(File.ReadAllText(_path));
            }
            catch (Exception ex)
            {
                // No definition rather than a failed read; the panel asks again on the next change.
                _logger.Log("Could not read the UI definition " + _path + ": " + ex.Message);
                return null;
            }
        }
    }
}
