/*
 * Ties each API collection to its route and to a factory for its typed items, and reads a parsed
 * answer in two steps: TryFindItems picks the item objects out of the JSON, then Create builds
 * items from them in the same order. Create takes the list that TryFindItems gives, so
 * TryFindItems must succeed first. PyngCollections holds one shared instance per collection, each
 * keeping only its route, by-id flag and factory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Pyng.Library.Json;
using Pyng.Library.Models;

namespace Pyng.Library
{
    /// <summary>
    /// One collection of the API: its route, and how its items are found in an answer and built.
    /// The items come as an array under the member named like the route ({"rooms":[...]}).
    /// </summary>
    public sealed class PyngCollection<T> where T : PyngItem
    {
        private readonly Func<JsonObject, T> _create;

        internal PyngCollection(string route, bool supportsById, Func<JsonObject, T> create)
        {
            Route = route;
            SupportsById = supportsById;
            _create = create;
        }

        public string Route { get; private set; }

        /// <summary>Whether the API has a "route/{id}" read.</summary>
        public bool SupportsById { get; private set; }

        /// <summary>
        /// Invariant digits keep the path free of the thread's culture; id 42 on Rooms gives
        /// "rooms/42", and a negative id keeps its minus sign.
        /// </summary>
        public string ByIdRoute(int id)
        {
            return Route + "/" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The item objects of an answer; false with a reason when it holds no list. A single object counts as a list of one.</summary>
        public bool TryFindItems(JsonNode root, out IList<JsonObject> items, out string reason)
        {
            items = null;
            JsonObject obj = root as JsonObject;
            // An object root is searched for the route's member, first by exact name and then
            // ignoring case and separators, so "doorLocks" matches "doorlocks"; a bare array root
            // is the list itself, and any other root leaves list null.
            JsonNode list = obj != null ? obj.Get(Route) : root as JsonArray;
            JsonArray array = list as JsonArray;
            // Fails on a missing member, a null member or a scalar; an object root without the
            // member fails even if it looks like an item.
            if (array == null && !(list is JsonObject))
            {
                reason = "the answer holds no '" + Route + "' list";
                return false;
            }
            items = new List<JsonObject>();
            if (array == null) items.Add((JsonObject)list);
            else
            {
                // Entries that are not objects, such as nulls or numbers, are dropped without a
                // reason, so [{...}, null, 3] gives one item and an empty array succeeds with
                // none.
                foreach (JsonNode item in array.Items)
                {
                    JsonObject itemObject = item as JsonObject;
                    if (itemObject != null) items.Add(itemObject);
                }
            }
            reason = null;
            return true;
        }

        public IReadOnlyList<T> Create(IList<JsonObject> items)
        {
            var result = new List<T>(items.Count);
            // One factory call per item; a null list throws at items.Count.
            foreach (JsonObject item in items) result.Add(_create(item));
            return result.AsReadOnly();
        }
    }

    /// <summary>The collections the client reads.</summary>
    public static class PyngCollections
    {
        public static readonly PyngCollection<PyngRoom> Rooms = new PyngCollection<PyngRoom>("rooms", true, j => new PyngRoom(j));
        public static readonly PyngCollection<PyngDevice> Devices = new PyngCollection<PyngDevice>("devices", true, j => new PyngDevice(j));
        public static readonly PyngCollection<PyngLight> Lights = new PyngCollection<PyngLight>("lights", true, j => new PyngLight(j));
        public static readonly PyngCollection<PyngShade> Shades = new PyngCollection<PyngShade>("shades", true, j => new PyngShade(j));
        public static readonly PyngCollection<PyngScene> Scenes = new PyngCollection<PyngScene>("scenes", true, j => new PyngScene(j));
        public static readonly PyngCollection<PyngSensor> Sensors = new PyngCollection<PyngSensor>("sensors", true, j => new PyngSensor(j));
        public static readonly PyngCollection<PyngDoorLock> DoorLocks = new PyngCollection<PyngDoorLock>("doorlocks", true, j => new PyngDoorLock(j));
        public static readonly PyngCollection<PyngSecurityDevice> SecurityDevices = new PyngCollection<PyngSecurityDevice>("securitydevices", true, j => new PyngSecurityDevice(j));
        public static readonly PyngCollection<PyngThermostat> Thermostats = new PyngCollection<PyngThermostat>("thermostats", true, j => new PyngThermostat(j));
        public static readonly PyngCollection<PyngMediaRoom> MediaRooms = new PyngCollection<PyngMediaRoom>("mediarooms", true, j => new PyngMediaRoom(j));
        /// <summary>
        /// Quick actions have no by-id read, unlike the other ten collections.
        /// </summary>
        public static readonly PyngCollection<PyngQuickAction> QuickActions = new PyngCollection<PyngQuickAction>("quickactions", false, j => new PyngQuickAction(j));
    }
}
