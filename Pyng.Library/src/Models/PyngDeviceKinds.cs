using System;
using System.Collections.Generic;
using System.Globalization;
using Pyng.Library.Json;

namespace Pyng.Library.Models
{
    /// <summary>
    /// Recognises the many spellings of a device kind, classifies a device from its record, and names
    /// the account route that lists each kind. Works purely from data already fetched.
    /// </summary>
    public static class PyngDeviceKinds
    {
        /// <summary>
        /// Reads the type spellings tolerantly. There is no case for "switch": switches are lights,
        /// and <see cref="PyngLight.SubType"/> distinguishes switch from dimmer.
        /// </summary>
        public static PyngDeviceKind FromType(string type)
        {
            // Cases are written in normalised form because the input is normalised first. Anything
            // unlisted, null included, gives Unknown.
            switch (Loose.Normalise(type))
            {
                case "light":
                case "lights":
                case "lighting":
                case "load":
                    return PyngDeviceKind.Light;
                case "shade":
                case "drape":
                case "shades":
                    return PyngDeviceKind.Shade;
                case "thermostat":
                case "thermostats":
                case "climate":
                    return PyngDeviceKind.Thermostat;
                case "doorlock":
                case "lock":
                case "doorlocks":
                    return PyngDeviceKind.DoorLock;
                case "sensor":
                case "sensors":
                    return PyngDeviceKind.Sensor;
                case "security":
                case "securitydevice":
                case "securitydevices":
                    return PyngDeviceKind.SecurityDevice;
                case "media":
                case "mediarooms":
                case "mediazone":
                case "mediaroom":
                    return PyngDeviceKind.MediaZone;
                default:
                    return PyngDeviceKind.Unknown;
            }
        }

        /// <summary>The account ({pin}/...) route that lists devices of this kind, or null for
        /// <see cref="PyngDeviceKind.Unknown"/>.</summary>
        public static string CollectionRoute(PyngDeviceKind kind)
        {
            // Each route is the plural spelling that FromType also accepts, so a route fed back as
            // a type gives the same kind.
            switch (kind)
            {
                case PyngDeviceKind.Light: return "lights";
                case PyngDeviceKind.Shade: return "shades";
                case PyngDeviceKind.Thermostat: return "thermostats";
                case PyngDeviceKind.DoorLock: return "doorlocks";
                case PyngDeviceKind.Sensor: return "sensors";
                case PyngDeviceKind.SecurityDevice: return "securitydevices";
                case PyngDeviceKind.MediaZone: return "mediarooms";
                default: return null;
            }
        }

        /// <summary>
        /// Kind from the runtime model type rather than from the type field. Rooms, scenes, quick
        /// actions and PyngDevice itself give Unknown.
        /// </summary>
        public static PyngDeviceKind FromItem(PyngItem item)
        {
            if (item is PyngLight) return PyngDeviceKind.Light;
            if (item is PyngShade) return PyngDeviceKind.Shade;
            if (item is PyngThermostat) return PyngDeviceKind.Thermostat;
            if (item is PyngDoorLock) return PyngDeviceKind.DoorLock;
            if (item is PyngSensor) return PyngDeviceKind.Sensor;
            if (item is PyngSecurityDevice) return PyngDeviceKind.SecurityDevice;
            if (item is PyngMediaRoom) return PyngDeviceKind.MediaZone;
            return PyngDeviceKind.Unknown;
        }
    }

    /// <summary>
    /// A device of any kind, with its kind read once from its type field.
    /// </summary>
    public sealed class PyngDevice : PyngItem
    {
        /// <summary>
        /// The kind is worked out once here; Type cannot change afterwards.
        /// </summary>
        internal PyngDevice(JsonObject json)
            : base(json)
        {
            Kind = PyngDeviceKinds.FromType(Type);
        }

        public PyngDeviceKind Kind { get; private set; }

        /// <summary>True when the device carried a type, whether or not it was recognised.</summary>
        public bool HasType { get { return !String.IsNullOrWhiteSpace(Type); } }
    }

    /// <summary>
    /// The classification of one device, with where the kind came from so an ambiguous device can be
    /// shown as such.
    /// </summary>
    public sealed class PyngDeviceClassification
    {
        internal PyngDeviceClassification(PyngDevice device, PyngDeviceKind kind, PyngDeviceKindSource source,
            IReadOnlyList<PyngDeviceKind> candidates)
        {
            Device = device;
            Kind = kind;
            Source = source;
            Candidates = candidates;
        }

        public PyngDevice Device { get; private set; }
        public PyngDeviceKind Kind { get; private set; }
        public PyngDeviceKindSource Source { get; private set; }

        /// <summary>The kinds whose collections held the device's id; more than one when ambiguous.</summary>
        public IReadOnlyList<PyngDeviceKind> Candidates { get; private set; }

        /// <summary>
        /// "&lt;kind&gt;:&lt;id&gt;", or "type=&lt;type&gt;:&lt;id&gt;" for an unknown kind.
        /// </summary>
        public string Key
        {
            get
            {
                // For example "Light:12", or "type=fan:12" when the type was not recognised.
                // Devices with no id share 0 here.
                return (Kind == PyngDeviceKind.Unknown ? "type=" + Device.Type : Kind.ToString()) + ":" +
                       Device.Id.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string CollectionRoute { get { return PyngDeviceKinds.CollectionRoute(Kind); } }
    }

    /// <summary>
    /// Classifies devices by their type field, or, when a device carries no type, by matching its id
    /// against the per-kind listings added to the classifier.
    /// </summary>
    public sealed class PyngDeviceClassifier
    {
        private static readonly IReadOnlyList<PyngDeviceKind> NoKinds = new PyngDeviceKind[0];

        /// <summary>
        /// Indexed by kind, then id. One id can hold several items when a listing repeats it.
        /// </summary>
        private readonly Dictionary<PyngDeviceKind, Dictionary<int, List<PyngItem>>> _byKind =
            new Dictionary<PyngDeviceKind, Dictionary<int, List<PyngItem>>>();

        /// <summary>Adds a listing of a kind. Calling it for each kind's list builds the index the
        /// classifier matches ids against.</summary>
        public PyngDeviceClassifier Add(IEnumerable<PyngItem> items)
        {
            // A null listing is ignored and the method returns this, so calls can be chained.
            if (items == null) return this;
            foreach (PyngItem item in items)
            {
                // Items with no id are skipped because their Id defaults to 0 and would collide.
                // Kinds the classifier cannot map are skipped too.
                if (item == null || !item.HasId) continue;
                PyngDeviceKind kind = PyngDeviceKinds.FromItem(item);
                if (kind == PyngDeviceKind.Unknown) continue;

                Dictionary<int, List<PyngItem>> byId;
                if (!_byKind.TryGetValue(kind, out byId)) _byKind[kind] = byId = new Dictionary<int, List<PyngItem>>();
                List<PyngItem> list;
                if (!byId.TryGetValue(item.Id, out list)) byId[item.Id] = list = new List<PyngItem>();
                list.Add(item);
            }
            return this;
        }

        /// <summary>Whether a device of the given kind and id was added.</summary>
        public bool Contains(PyngDeviceKind kind, int id)
        {
            Dictionary<int, List<PyngItem>> byId;
            return _byKind.TryGetValue(kind, out byId) && byId.ContainsKey(id);
        }

        /// <summary>
        /// The order is type field, then no id or an unrecognised type, then id matching. Only
        /// devices with no type and a real id are matched against the listings.
        /// </summary>
        public PyngDeviceClassification Classify(PyngDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");

            // The type field a device carries is the guarantee; nothing else is.
            if (device.Kind != PyngDeviceKind.Unknown)
                return new PyngDeviceClassification(device, device.Kind, PyngDeviceKindSource.TypeField, NoKinds);
            // A device with an unrecognised type is left Unknown rather than guessed from its id,
            // and one with no id has nothing to match on.
            if (device.HasType || !device.HasId)
                return new PyngDeviceClassification(device, PyngDeviceKind.Unknown, PyngDeviceKindSource.None, NoKinds);

            var candidates = new List<PyngDeviceKind>();
            foreach (KeyValuePair<PyngDeviceKind, Dictionary<int, List<PyngItem>>> listing in _byKind)
                if (listing.Value.ContainsKey(device.Id)) candidates.Add(listing.Key);
            // Sorting by enum value keeps Candidates and Key stable, whatever order the dictionary
            // enumerates in.
            candidates.Sort();

            if (candidates.Count == 0)
                return new PyngDeviceClassification(device, PyngDeviceKind.Unknown, PyngDeviceKindSource.None, NoKinds);
            if (candidates.Count == 1)
                return new PyngDeviceClassification(device, candidates[0], PyngDeviceKindSource.MatchedCollection,
                    candidates.AsReadOnly());

            // The same id under two kinds: trust a name-and-room agreement, and otherwise say so.
            var agreeing = new List<PyngDeviceKind>();
            // Name is compared trimmed and case-insensitively, and the room id must be equal, with
            // null matching null. One agreeing item is enough for that kind.
            foreach (PyngDeviceKind kind in candidates)
            {
                foreach (PyngItem candidate in _byKind[kind][device.Id])
                {
                    if (String.Equals(Trim(candidate.Name), Trim(device.Name), StringComparison.OrdinalIgnoreCase)
                        && candidate.RoomId == device.RoomId)
                    {
                        agreeing.Add(kind);
                        break;
                    }
                }
            }
            // If none or several kinds agree, the device is reported Ambiguous with all candidates
            // listed.
            if (agreeing.Count == 1)
                return new PyngDeviceClassification(device, agreeing[0], PyngDeviceKindSource.MatchedCollection,
                    candidates.AsReadOnly());

            return new PyngDeviceClassification(device, PyngDeviceKind.Unknown, PyngDeviceKindSource.Ambiguous,
                candidates.AsReadOnly());
        }

        /// <summary>
        /// Null devices are skipped, and a null sequence gives an empty list rather than null.
        /// </summary>
        public IReadOnlyList<PyngDeviceClassification> ClassifyAll(IEnumerable<PyngDevice> devices)
        {
            var result = new List<PyngDeviceClassification>();
            if (devices == null) return result.AsReadOnly();
            foreach (PyngDevice device in devices)
                if (device != null) result.Add(Classify(device));
            return result.AsReadOnly();
        }

        private static string Trim(string value) { return value == null ? null : value.Trim(); }
    }
}
