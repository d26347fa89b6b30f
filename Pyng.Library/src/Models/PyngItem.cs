using System;
using System.Collections.Generic;
using Pyng.Library.Json;

namespace Pyng.Library.Models
{
    /// <summary>
    /// A device as it comes back from Pyng, read once and tolerantly. The full raw JSON is kept so a
    /// preview can show any field that this model has not codified.
    /// </summary>
    public abstract class PyngItem
    {
        private readonly JsonObject _json;

        /// <summary>
        /// The json argument must not be null, since RawText and Members are read without a check.
        /// </summary>
        internal PyngItem(JsonObject json)
        {
            _json = json;
            RawJson = json.RawText;

            var names = new List<string>();
            foreach (KeyValuePair<string, JsonNode> member in json.Members) names.Add(member.Key);
            FieldNames = names.AsReadOnly();

            // A missing or non-integral id reads as 0, so HasId is what separates a real id 0 from
            // an absent one.
            Id = Loose.Int(json, "id") ?? 0;
            HasId = Loose.Int(json, "id") != null;
            Name = Loose.Text(json, "name");
            RoomId = Loose.Int(json, "roomId");
            Type = Loose.Text(json, "type");
            SubType = Loose.Text(json, "subType");

            JsonNode status = Loose.Node(json, "connectionStatus");
            ConnectionStatusText = status == null ? null : status.AsText();
            // Both outputs come from the same node, so a wording that matches neither list keeps
            // its text while the flag stays null.
            ConnectionStatus = Loose.Flag(status, Online, Offline);
        }

        public int Id { get; private set; }
        public bool HasId { get; private set; }
        public string Name { get; private set; }
        public int? RoomId { get; private set; }
        public string Type { get; private set; }
        public string SubType { get; private set; }

        /// <summary>True/false when the device reports a connection state; null when it reports none.</summary>
        public bool? ConnectionStatus { get; private set; }

        /// <summary>The unparsed connection status, where a device used words rather than a flag.</summary>
        public string ConnectionStatusText { get; private set; }

        /// <summary>The device exactly as Pyng sent it, for previews.</summary>
        public string RawJson { get; private set; }

        public IReadOnlyList<string> FieldNames { get; private set; }

        /// <summary>Whether a field exists at all, even when its value is null or the wrong type.</summary>
        public bool HasField(string name)
        {
            // Unlike the Loose readers, this counts a field holding JSON null as present.
            return _json.Get(name) != null;
        }

        /// <summary>A named field as text, or null.</summary>
        public string GetFieldText(string name)
        {
            JsonNode node = _json.Get(name);
            return node == null ? null : node.AsText();
        }

        public override string ToString()
        {
            return GetType().Name + " " + Id + " '" + Name + "'";
        }

        internal JsonObject Json { get { return _json; } }

        /// <summary>
        /// Words are stored in normalised form to match what Loose.Flag compares against.
        /// </summary>
        private static readonly string[] Online = { "online", "connected", "true", "on" };
        private static readonly string[] Offline = { "offline", "disconnected", "false", "off" };
    }

    /// <summary>
    /// A light as returned by accountAPI/{pin}/lights. <see cref="Level"/> is the raw value, read
    /// whether it arrives as a number or a quoted number, and shown as a percentage of 65535.
    /// </summary>
    public sealed class PyngLight : PyngItem
    {
        public const int MaxLevel = 65535;

        internal PyngLight(JsonObject json)
            : base(json)
        {
            Level = Loose.Int(json, "level");
        }

        /// <summary>0 is off, 65535 is fully on.</summary>
        public int? Level { get; private set; }

        public decimal? LevelPercent { get { return Loose.Percent(Level); } }

        /// <summary>
        /// Any level above zero counts as on, and a missing level gives null rather than off.
        /// </summary>
        public bool? IsOn { get { return Level == null ? (bool?)null : Level.Value > 0; } }

        /// <summary>subType "dimmer" as opposed to a plain "switch".</summary>
        public bool IsDimmer { get { return Loose.Normalise(SubType) == "dimmer"; } }

        public bool IsSwitch { get { return Loose.Normalise(SubType) == "switch"; } }
    }

    /// <summary>
    /// A shade as returned by accountAPI/{pin}/shades. <see cref="Position"/> runs 0 to 65535.
    /// </summary>
    public sealed class PyngShade : PyngItem
    {
        public const int MaxPosition = 65535;

        internal PyngShade(JsonObject json)
            : base(json)
        {
            Position = Loose.Int(json, "position");
        }

        public int? Position { get; private set; }

        public decimal? PositionPercent { get { return Loose.Percent(Position); } }
    }

    /// <summary>
    /// One of a media zone's available sources, given either as an object or as a bare value.
    /// </summary>
    public sealed class PyngMediaSource
    {
        internal PyngMediaSource(JsonNode node)
        {
            // A bare value such as a string is taken as the name with no id.
            RawJson = node == null ? null : node.RawText;
            JsonObject obj = node as JsonObject;
            if (obj == null)
            {
                Name = node == null ? null : node.AsText();
                return;
            }
            Id = Loose.Int(obj, "id");
            Name = Loose.Text(obj, "sourceName", "name", "sourceDisplayName", "type");
        }

        public int? Id { get; private set; }
        public string Name { get; private set; }
        public string RawJson { get; private set; }

        public override string ToString()
        {
            if (Id == null) return Name;
            return Name + " (" + Id.Value + ")";
        }
    }

    /// <summary>
    /// A media zone as returned by accountAPI/{pin}/mediarooms.
    /// </summary>
    public sealed class PyngMediaRoom : PyngItem
    {
        /// <summary>The source the zone holds when nothing is selected.</summary>
        public const int NoSourceId = 0;

        /// <summary>
        /// "on" means muted here, so the on/off words are taken as the mute state, not the power
        /// state.
        /// </summary>
        private static readonly string[] Muted = { "muted", "mute", "on", "true" };
        private static readonly string[] Unmuted = { "unmuted", "unmute", "off", "false" };
        private static readonly string[] PowerOn = { "on", "true", "poweron" };
        private static readonly string[] PowerOff = { "off", "false", "poweroff", "standby" };

        internal PyngMediaRoom(JsonObject json)
            : base(json)
        {
            CurrentVolumeLevel = Loose.Int(json, "currentVolumeLevel");
            CurrentMuteState = Loose.Text(json, "currentMuteState");
            IsMuted = Loose.Flag(CurrentMuteState, Muted, Unmuted);
            CurrentPowerState = Loose.Text(json, "currentPowerState");
            IsPoweredOn = Loose.Flag(CurrentPowerState, PowerOn, PowerOff);
            CurrentSourceId = Loose.Int(json, "currentSourceId", "currentProviderId");

            Sources = ReadSources(json);
            AvailableSources = Names(Sources);
            AvailableVolumeControls = Loose.Strings(json, "availableVolumeControls") ?? Loose.Empty;
            AvailableMuteControls = Loose.Strings(json, "availableMuteControls") ?? Loose.Empty;
            AvailablePowerStates = Loose.Strings(json, "availablePowerStates") ?? Loose.Empty;
        }

        public int? CurrentVolumeLevel { get; private set; }
        public string CurrentMuteState { get; private set; }
        public bool? IsMuted { get; private set; }
        public string CurrentPowerState { get; private set; }
        public bool? IsPoweredOn { get; private set; }
        public int? CurrentSourceId { get; private set; }
        public IReadOnlyList<PyngMediaSource> Sources { get; private set; }
        public PyngMediaSource CurrentSource
        {
            get
            {
                // Zero is the "nothing selected" value and is never looked up, even when a source
                // carries id 0.
                if (CurrentSourceId == null || CurrentSourceId.Value == NoSourceId) return null;
                foreach (PyngMediaSource source in Sources)
                    if (source.Id != null && source.Id.Value == CurrentSourceId.Value) return source;
                return null;
            }
        }

        public string CurrentSourceName
        {
            get { PyngMediaSource source = CurrentSource; return source == null ? null : source.Name; }
        }

        public IReadOnlyList<string> AvailableSources { get; private set; }
        public IReadOnlyList<string> AvailableVolumeControls { get; private set; }
        public IReadOnlyList<string> AvailableMuteControls { get; private set; }
        public IReadOnlyList<string> AvailablePowerStates { get; private set; }

        private static IReadOnlyList<PyngMediaSource> ReadSources(JsonObject json)
        {
            var result = new List<PyngMediaSource>();
            JsonArray array = Loose.Node(json, "availableSources", "availableProviders") as JsonArray;
            if (array == null) return result.AsReadOnly();
            foreach (JsonNode item in array.Items)
            {
                if (item == null || item.Kind == JsonKind.Null) continue;
                PyngMediaSource source = new PyngMediaSource(item);
                // Entries with neither an id nor a name are dropped, so every kept source can be
                // shown or matched.
                if (source.Id != null || !String.IsNullOrEmpty(source.Name)) result.Add(source);
            }
            return result.AsReadOnly();
        }

        private static IReadOnlyList<string> Names(IReadOnlyList<PyngMediaSource> sources)
        {
            var names = new List<string>();
            foreach (PyngMediaSource source in sources)
                if (!String.IsNullOrEmpty(source.Name)) names.Add(source.Name);
            return names.AsReadOnly();
        }
    }

    /// <summary>
    /// A room as returned by accountAPI/{pin}/room. The whole-house room is the one named
    /// <see cref="PyngRoom.WholeHouseName"/>.
    /// </summary>
    public sealed class PyngRoom : PyngItem
    {
        public const string WholeHouseName = "Whole House";

        internal PyngRoom(JsonObject json)
            : base(json)
        {
        }

        public bool IsWholeHouse
        {
            // Matched by name alone, ignoring case but not surrounding spaces.
            get { return string.Equals(Name, WholeHouseName, System.StringComparison.OrdinalIgnoreCase); }
        }
    }

    /// <summary>
    /// An entry of accountAPI/{pin}/quickactions, read with the common fields only.
    /// </summary>
    public sealed class PyngQuickAction : PyngItem
    {
        internal PyngQuickAction(JsonObject json)
            : base(json)
        {
        }
    }

    public sealed class PyngScene : PyngItem
    {
        internal PyngScene(JsonObject json)
            : base(json)
        {
            JsonNode status = Loose.Node(json, "status");
            StatusText = status == null ? null : status.AsText();
            IsActive = Loose.Flag(status, Active, Inactive);
        }

        public bool? IsActive { get; private set; }
        public string StatusText { get; private set; }

        /// <summary>A scene whose type is "lighting".</summary>
        public bool IsLighting { get { return Loose.Normalise(Type) == "lighting"; } }

        /// <summary>
        /// "1" and "0" are kept as words because a numeric status reaches Flag as its text.
        /// </summary>
        private static readonly string[] Active = { "true", "active", "on", "1" };
        private static readonly string[] Inactive = { "false", "inactive", "off", "0" };
    }

    /// <summary>
    /// A door lock as returned by accountAPI/{pin}/doorlocks. <see cref="Status"/> is the raw state
    /// string, always kept; the boolean is best effort.
    /// </summary>
    public sealed class PyngDoorLock : PyngItem
    {
        internal PyngDoorLock(JsonObject json)
            : base(json)
        {
            JsonNode status = Loose.Node(json, "status");
            Status = status == null ? null : status.AsText();
            IsLocked = Loose.Flag(status, Locked, Unlocked);
        }

        public string Status { get; private set; }
        public bool? IsLocked { get; private set; }

        private static readonly string[] Locked = { "locked", "lock", "secured", "true" };
        private static readonly string[] Unlocked = { "unlocked", "unlock", "unsecured", "false" };
    }

    /// <summary>
    /// A security device as returned by accountAPI/{pin}/securitydevices. The state lists are kept
    /// verbatim and <see cref="IsArmed"/> is best effort.
    /// </summary>
    public sealed class PyngSecurityDevice : PyngItem
    {
        internal PyngSecurityDevice(JsonObject json)
            : base(json)
        {
            AvailableStates = Loose.Strings(json, "availableStates") ?? Loose.Empty;
            CurrentState = Loose.Text(json, "currentState");
        }

        public IReadOnlyList<string> AvailableStates { get; private set; }
        public string CurrentState { get; private set; }

        /// <summary>true when the device is at least partly armed, false when disarmed, null when the
        /// state is neither.</summary>
        public bool? IsArmed
        {
            get
            {
                string state = Loose.Normalise(CurrentState);
                if (string.IsNullOrEmpty(state)) return null;
                if (state == "disarmed") return false;
                // Any state starting with "arm" counts as armed, "armed" included; "disarmed" is
                // checked first because it does not start with "arm".
                if (state.StartsWith("arm")) return true;
                return null;
            }
        }

        /// <summary>true when the current state is "alarm" or "fire".</summary>
        public bool IsAlarming
        {
            get
            {
                string state = Loose.Normalise(CurrentState);
                return state == "alarm" || state == "fire";
            }
        }
    }

    /// <summary>
    /// A sensor as returned by accountAPI/{pin}/sensors. The kind is given by the subType
    /// ("occupancy", "photo", "door", "gate"), and a "door status" field marks a door sensor too.
    /// </summary>
    public sealed class PyngSensor : PyngItem
    {
        internal PyngSensor(JsonObject json)
            : base(json)
        {
            Presence = Loose.Text(json, "presence");
            Level = Loose.Int(json, "level");
            BatteryLevel = Loose.Text(json, "battery level");
            DoorStatusText = Loose.Text(json, "door status");

            // Normalised and defaulted to empty so the Contains checks run without a null check.
            // Their order decides which kind wins, so "occupancy" beats "door" when both appear.
            string subType = Loose.Normalise(SubType) ?? string.Empty;
            // A "door status" field makes this a door sensor whatever its subType says, unless the
            // subType has already matched occupancy or photo.
            bool hasDoorStatus = Loose.Node(json, "door status") != null;
            if (subType.Contains("occupancy")) Kind = PyngSensorKind.Occupancy;
            else if (subType.Contains("photo")) Kind = PyngSensorKind.Photo;
            else if (subType.Contains("door") || subType.Contains("gate") || hasDoorStatus) Kind = PyngSensorKind.Door;

            NormalisePresence(hasDoorStatus);
        }

        public PyngSensorKind Kind { get; private set; }
        public bool IsDoorSensor { get { return Kind == PyngSensorKind.Door; } }

        /// <summary>The raw "presence" text, kept whatever word the device used.</summary>
        public string Presence { get; private set; }

        /// <summary>The normalised occupancy reading; not set for a door sensor.</summary>
        public PyngPresence PresenceState { get; private set; }

        /// <summary>The raw "level" reading.</summary>
        public int? Level { get; private set; }

        /// <summary>The battery reading, kept raw.</summary>
        public string BatteryLevel { get; private set; }

        /// <summary>The raw door reading, where this is a door sensor.</summary>
        public string DoorStatusText { get; private set; }

        public PyngDoorState DoorState { get; private set; }
        public PyngDoorStateSource DoorStateSource { get; private set; }

        /// <summary>Reads the door state from "door status", or else from a presence word that only a
        /// door uses, and otherwise the occupancy state.</summary>
        private void NormalisePresence(bool hasDoorStatus)
        {
            if (hasDoorStatus)
            {
                DoorStateSource = PyngDoorStateSource.DoorStatusField;
                DoorState = ToDoorState(DoorStatusText);
            }
            else if (Presence != null)
            {
                // Only door-specific words count here, because "on" and "off" could equally be an
                // occupancy reading. The flag's value is not used here, only whether a word
                // matched.
                bool known = Loose.Flag(Presence, DoorOnlyOpenWords, DoorOnlyClosedWords).HasValue;
                if (Kind == PyngSensorKind.Door || (Kind == PyngSensorKind.Unknown && known))
                {
                    Kind = PyngSensorKind.Door;
                    DoorStateSource = PyngDoorStateSource.PresenceField;
                    DoorState = ToDoorState(Presence);
                }
            }

            // Runs after the door check because that check can turn an Unknown sensor into a door,
            // and a door's presence word must not be read as occupancy.
            if (!IsDoorSensor)
            {
                string presence = Loose.Normalise(Presence);
                if (presence == "occupied") PresenceState = PyngPresence.Occupied;
                else if (presence == "vacant") PresenceState = PyngPresence.Vacant;
                else if (presence == "unavailable") PresenceState = PyngPresence.Unavailable;
            }
        }

        private static PyngDoorState ToDoorState(string text)
        {
            bool? open = Loose.Flag(text, OpenWords, ClosedWords);
            if (open == null) return PyngDoorState.Unknown;
            return open.Value ? PyngDoorState.Open : PyngDoorState.Closed;
        }

        private static readonly string[] OpenWords = { "open", "opened", "on", "true", "ajar" };
        private static readonly string[] ClosedWords = { "closed", "close", "off", "false", "shut" };
        private static readonly string[] DoorOnlyOpenWords = { "open", "opened", "ajar" };
        private static readonly string[] DoorOnlyClosedWords = { "closed", "close", "shut" };
    }

    /// <summary>
    /// Temperature vocabularies: the units strings thermostats carry, the scale they name and the
    /// step each implies.
    /// </summary>
    public static class PyngTemperatureUnits
    {
        /// <summary>Tenths of a degree: 240 is 24.</summary>
        public const int RawPerDegree = 10;

        /// <summary>"C" or "F" for the scale a units string names. Null when the text does not say.</summary>
        public static string ToLetter(string units)
        {
            bool? celsius = IsCelsius(units);
            if (celsius == null) return null;
            return celsius.Value ? "C" : "F";
        }

        /// <summary>
        /// Whether a units string names Celsius. Null when the text says neither scale.
        /// </summary>
        public static bool? IsCelsius(string units)
        {
            string text = Loose.Normalise(units);
            if (string.IsNullOrEmpty(text)) return null;
            // Matching is by substring, so longer strings that name the scale also match. Celsius
            // is checked first and wins if both scales are named.
            if (text.Contains("celsius") || text.Contains("centigrade")) return true;
            if (text.Contains("fahrenheit")) return false;
            return null;
        }

        /// <summary>The step a units string implies: deci- or tenths, half or whole degrees.</summary>
        public static PyngTemperatureResolution Resolution(string units)
        {
            string text = Loose.Normalise(units);
            if (string.IsNullOrEmpty(text)) return PyngTemperatureResolution.Unknown;
            // Tenths is checked before half and whole, so a string naming several steps takes the
            // finest.
            if (text.StartsWith("deci", System.StringComparison.Ordinal) || Has(text, "tenth")) return PyngTemperatureResolution.Tenth;
            if (Has(text, "half")) return PyngTemperatureResolution.Half;
            if (Has(text, "whole")) return PyngTemperatureResolution.Whole;
            return PyngTemperatureResolution.Unknown;
        }

        private static bool Has(string text, string word)
        {
            return text.IndexOf(word, System.StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// The device's degree value: 240 tenths-of-a-degree is 24. Null when the device did not
        /// report the field.
        /// </summary>
        public static decimal? ToDegrees(int? raw, string units)
        {
            // The units string is not consulted, so the result is always raw divided by 10, for
            // example 215 gives 21.5.
            return raw == null ? (decimal?)null : (decimal)raw.Value / RawPerDegree;
        }
    }

    /// <summary>
    /// A thermostat's setpoint: its own mode and, for heat and cool, its own degree value in the
    /// device's tenths-of-a-degree. The auto-mode setpoint arrives as a min/max pair instead and
    /// <see cref="Temperature"/> is then null.
    /// </summary>
    public sealed class PyngSetPoint
    {
        internal PyngSetPoint(JsonNode node)
        {
            JsonObject obj = node as JsonObject;
            // A bare value is taken as just the mode, with no temperatures.
            if (obj == null)
            {
                Type = node == null ? null : node.AsText();
                RawJson = node == null ? null : node.RawText;
                return;
            }
            RawJson = obj.RawText;
            Type = Loose.Text(obj, "type", "mode");
            // The first present spelling wins, and a field that is not a whole number gives null
            // rather than falling through to the next name.
            Temperature = Loose.Int(obj, "temperature", "temp", "value");
            MinValue = Loose.Int(obj, "minValue", "min", "minimum", "minTemperature");
            MaxValue = Loose.Int(obj, "maxValue", "max", "maximum", "maxTemperature");
        }

        public string Type { get; private set; }

        public bool IsOff { get { return Loose.Normalise(Type) == "off"; } }

        public bool HasValues { get { return Temperature != null || MinValue != null || MaxValue != null; } }

        /// <summary>Raw tenths-of-a-degree, exactly as the device reports them.</summary>
        public int? Temperature { get; private set; }
        public decimal? TemperatureDegrees { get { return PyngTemperatureUnits.ToDegrees(Temperature, units: null); } }

        public int? MinValue { get; private set; }
        public decimal? MinDegrees { get { return PyngTemperatureUnits.ToDegrees(MinValue, units: null); } }

        public int? MaxValue { get; private set; }
        public decimal? MaxDegrees { get { return PyngTemperatureUnits.ToDegrees(MaxValue, units: null); } }

        public string RawJson { get; private set; }
    }

}
