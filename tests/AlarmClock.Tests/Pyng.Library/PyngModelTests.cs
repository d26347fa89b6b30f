/*
 * Checks how the Pyng client turns JSON answers into model objects, and how a device classifier
 * sorts those devices into kinds. Each test feeds a fixed body through a fake transport and reads
 * it with the same client call the program uses. It then asserts on the parsed values: device
 * kinds and where each came from, whole numbers and flags in loose spellings, fallback field
 * names, string lists and scaled readings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pyng.Library;
using Pyng.Library.Models;
using Xunit;

namespace AlarmClock.Tests.Pyng.Library
{
    public class PyngModelTests
    {
        /// <summary>The items of one answer, read by the client as the program reads them.</summary>
        private static IReadOnlyList<T> Read<T>(string body, Func<PyngClient, PyngResult<IReadOnlyList<T>>> get)
        {
            // The fake answers requests whose URL ends in "/login" with null and every other
            // request with the given body, so each list call in a test reads that one JSON text.
            var transport = new FakeTransport(r => r.Url.EndsWith("/login") ? null : FakeTransport.Json(body));
            PyngResult<IReadOnlyList<T>> result = get(transport.Client());
            // The error message is the failure text, so a read that fails shows why Ok was false.
            Assert.True(result.Ok, result.ErrorMessage);
            return result.Data;
        }

        [Theory]
        [InlineData(1, PyngDeviceKind.Light, PyngDeviceKindSource.TypeField, "Light:1")]
        [InlineData(2, PyngDeviceKind.Light, PyngDeviceKindSource.MatchedCollection, "Light:2")]
        [InlineData(3, PyngDeviceKind.Unknown, PyngDeviceKindSource.Ambiguous, "type=:3")]
        [InlineData(4, PyngDeviceKind.Unknown, PyngDeviceKindSource.None, "type=fan:4")]
        [InlineData(5, PyngDeviceKind.Shade, PyngDeviceKindSource.MatchedCollection, "Shade:5")]
        [InlineData(6, PyngDeviceKind.Unknown, PyngDeviceKindSource.None, "type=:6")]
        public void ClassifiesADeviceByTypeThenByTheCollectionsHoldingItsId(int id, PyngDeviceKind kind, PyngDeviceKindSource source, string key)
        {
            // Device 1 has a type. Device 2 appears only in lights, and 3 in both lists. Device 4
            // has the type "fan" though lights hold its id. Device 5 is in both lists, but its
            // name matches only the shade " blind " once trimmed and compared ignoring case.
            // Device 6 is in neither.
            var devices = Read("{\"devices\":[{\"id\":1,\"type\":\"Lighting\"},{\"id\":2},{\"id\":3},{\"id\":4,\"type\":\"fan\"},{\"id\":5,\"name\":\"Blind\",\"roomId\":1},{\"id\":6}]}", c => c.GetDevices());
            var classifier = new PyngDeviceClassifier()
                .Add(Read("{\"lights\":[{\"id\":2},{\"id\":3},{\"id\":4},{\"id\":5,\"name\":\"Lamp\",\"roomId\":1}]}", c => c.GetLights()))
                .Add(Read("{\"shades\":[{\"id\":3},{\"id\":5,\"name\":\" blind \",\"roomId\":1}]}", c => c.GetShades()));
            // The key is the kind and id when the kind is known. Otherwise it is "type=", the raw
            // type and the id, so device 4 gives "type=fan:4" and the untyped device 3 gives
            // "type=:3".
            PyngDeviceClassification classification = classifier.Classify(devices.Single(d => d.Id == id));
            Assert.Equal(kind, classification.Kind);
            Assert.Equal(source, classification.Source);
            Assert.Equal(key, classification.Key);
            // The candidates come in the order the collections were added.
            if (source == PyngDeviceKindSource.Ambiguous) Assert.Equal(new[] { PyngDeviceKind.Light, PyngDeviceKind.Shade }, classification.Candidates);
        }

        /// <summary>
        /// Strings are trimmed and parsed as numbers, so "1e3" becomes 1000. Fractions such as
        /// 12.5, words, objects, null and 3000000000 (above int.MaxValue) all give null rather than
        /// an error.
        /// </summary>
        [Theory]
        [InlineData("12", 12)]
        [InlineData("\"12.0\"", 12)]
        [InlineData("\" 1e3 \"", 1000)]
        [InlineData("12.5", null)]
        [InlineData("\"high\"", null)]
        [InlineData("3000000000", null)]
        [InlineData("{\"v\":1}", null)]
        [InlineData("null", null)]
        public void ReadsWholeNumbersWhateverTheirSpelling(string level, int? expected)
        {
            PyngLight light = Read("{\"lights\":[{\"id\":1,\"level\":" + level + "}]}", c => c.GetLights()).Single();
            Assert.Equal(expected, light.Level);
        }

        /// <summary>
        /// Trimmed, case-ignored words and the number 1 give true, "OFF" gives false, and unknown
        /// words or arrays give null.
        /// </summary>
        [Theory]
        [InlineData("true", true)]
        [InlineData("\" Active \"", true)]
        [InlineData("1", true)]
        [InlineData("\"OFF\"", false)]
        [InlineData("\"maybe\"", null)]
        [InlineData("[]", null)]
        public void ReadsFlagsFromTheirWords(string status, bool? expected)
        {
            PyngScene scene = Read("{\"scenes\":[{\"id\":1,\"status\":" + status + "}]}", c => c.GetScenes()).Single();
            Assert.Equal(expected, scene.IsActive);
        }

        [Fact]
        public void ReadsFallbackNamesListsAndScaledValues()
        {
            // currentSourceId is null, so the value comes from current_provider_id. Each list
            // entry becomes its name, else its type, else the raw JSON of the object; null entries
            // are dropped and plain strings are kept.
            PyngMediaRoom room = Read("{\"mediaRooms\":[{\"id\":1,\"currentSourceId\":null,\"current_provider_id\":5,"
                + "\"availableVolumeControls\":[{\"name\":\"a\"},{\"type\":\"b\"},{\"x\":1},null,\"c\"]}]}", c => c.GetMediaRooms()).Single();
            Assert.Equal(5, room.CurrentSourceId);
            Assert.Equal(new[] { "a", "b", "{\"x\":1}", "c" }, room.AvailableVolumeControls);
            // A list missing from the JSON comes back empty, not null.
            Assert.Empty(room.AvailableMuteControls);

            // A raw shade position of 32768 is expected to read as exactly 50.0 percent.
            Assert.Equal(50.0m, Read("{\"shades\":[{\"id\":1,\"position\":32768}]}", c => c.GetShades()).Single().PositionPercent);
            // Temperatures arrive in tenths of a degree, as a number or as a string: 235 reads as
            // 23.5 and "205" as 20.5.
            PyngThermostat thermostat = Read("{\"thermostats\":[{\"id\":1,\"currentTemperature\":235,\"setPoints\":[{\"type\":\"Heat\",\"temperature\":\"205\"}]}]}", c => c.GetThermostats()).Single();
            Assert.Equal(23.5m, thermostat.CurrentTemperatureDegrees);
            Assert.Equal(20.5m, thermostat.SetPoints.Single().TemperatureDegrees);
        }
    }
}
