/*
 * Builds the controller the Crestron driver runtime asks for. It creates the alarm clock entity
 * from the creation arguments and this assembly's resources, wraps the entity with its
 * configuration controller, and returns a dispatching controller over that wrapper.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Sellevan.Chome.AlarmClock
{
    public class AlarmClockEntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            var resources = DriverImplementationResources.FromCreationArgs(args, typeof(AlarmClockEntryPoint));
            var entity    = new AlarmClockEntity(args, resources);

            return new DispatchingDeviceController(
                new ConfigurableDriverEntity(entity.ControllerId, entity, entity.ConfigurationController),
                args,
                null);
        }
    }
}
