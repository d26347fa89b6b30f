using System.Collections.Generic;
using Pyng.Library.Json;

namespace Pyng.Library.Models
{
    /// <summary>
    /// A thermostat as returned by accountAPI/{pin}/thermostats. Temperatures are the device's
    /// tenths of a degree; the degree values divide them by ten.
    /// </summary>
    public sealed class PyngThermostat : PyngItem
    {
        internal PyngThermostat(JsonObject json)
            : base(json)
        {
            CurrentTemperature = Loose.Int(json, "currentTemperature", "temperature");
            TemperatureUnits = Loose.Text(json, "temperatureUnits", "units");
            Mode = Loose.Text(json, "currentMode", "mode");

            // The setpoints come as an array of objects, or as one object.
            var setPoints = new List<PyngSetPoint>();
            JsonNode node = Loose.Node(json, "setPoints", "currentSetPoint", "setPoint");
            JsonArray array = node as JsonArray;
            if (array != null)
            {
                foreach (JsonNode item in array.Items)
                    if (item != null && item.Kind != JsonKind.Null) setPoints.Add(new PyngSetPoint(item));
            }
            else if (node != null) setPoints.Add(new PyngSetPoint(node));
            SetPoints = setPoints.AsReadOnly();
        }

        /// <summary>Raw tenths of a degree.</summary>
        public int? CurrentTemperature { get; private set; }
        public decimal? CurrentTemperatureDegrees { get { return Loose.Tenths(CurrentTemperature); } }

        /// <summary>The units string, kept raw; see <see cref="PyngTemperatureUnits"/>.</summary>
        public string TemperatureUnits { get; private set; }
        public string Mode { get; private set; }
        public IReadOnlyList<PyngSetPoint> SetPoints { get; private set; }
    }
}
