namespace Pyng.Library.Models
{
    public enum PyngDeviceKind
    {
        Unknown,
        Light,
        Shade,
        Thermostat,
        DoorLock,
        Sensor,
        SecurityDevice,
        MediaZone,
    }

    /// <summary>Where a device's kind came from.</summary>
    public enum PyngDeviceKindSource
    {
        None,
        TypeField,
        MatchedCollection,
        Ambiguous,
    }

    public enum PyngSensorKind
    {
        Unknown,
        Occupancy,
        Photo,
        Door,
    }

    public enum PyngPresence
    {
        Unknown,
        Occupied,
        Vacant,
        Unavailable,
    }

    public enum PyngDoorState
    {
        Unknown,
        Open,
        Closed,
    }

    /// <summary>Which field a door sensor's state was read from.</summary>
    public enum PyngDoorStateSource
    {
        None,
        DoorStatusField,
        PresenceField,
    }

    /// <summary>The step of a thermostat's temperatures.</summary>
    public enum PyngTemperatureResolution
    {
        Unknown,
        Tenth,
        Half,
        Whole,
    }
}
