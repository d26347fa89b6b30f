using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Logging.Abstractions;
using Pyng.Library;
using Pyng.Library.Models;

namespace Sellevan.Chome.AlarmClock.Integrations
{
    /// <summary>
    /// The processor's lighting scenes, read and recalled through the processor's API
    /// (Pyng.Library).
    ///
    /// A failed read keeps the last good list. A failed recall returns its reason for the
    /// Client to show.
    /// </summary>
    public sealed class SceneCatalogue : IDisposable
    {
        private readonly ILog _log;
        private readonly PyngClient _pyng;
        private bool? _lastOk;

        /// <summary>
        /// The processor's own system configuration.
        /// </summary>
        private const string ConfigurationPath = "/user/Data/Configuration/SystemConfig.cfg";

        public IList<LightingScene> Cached { get; private set; } = new List<LightingScene>();

        public SceneCatalogue(ILog log)
        {
            _log = log;
            // The client is built for the local processor from its own system configuration.
            // LogoutOnDispose is off, so Dispose only disposes the client.
            _pyng = PyngClient.ForLocalProcessor(
                new PyngClientOptions { LogoutOnDispose = false },
                ConfigurationPath);
        }

        // True while the API answers, null before the first read.
        public bool? Available { get { return _lastOk; } }

        /// <summary>
        /// None while the API answered, otherwise its reason.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Re-read the scenes. An unreachable processor keeps the last good list.
        /// </summary>
        public IList<LightingScene> Refresh()
        {
            // Rooms are read even when the room read fails. If it fails, scenes keep a RoomName of
            // null and the refresh still succeeds.
            PyngResult<IReadOnlyList<PyngRoom>> rooms = _pyng.GetRooms();
            PyngResult<IReadOnlyList<PyngScene>> scenes = _pyng.GetScenes();
            // Only a failed scene read counts as the API not answering. Before any good read, the
            // list returned is empty.
            if (!scenes.Ok)
            {
                Report(false, scenes.ErrorMessage ?? scenes.Failure.ToString());
                return Cached;
            }

            // The room names by room id.
            var roomNames = rooms.Ok
                ? rooms.Data.Where(r => r.HasId)
                    .GroupBy(r => r.Id)
                    .ToDictionary(g => g.Key, g => g.First().Name)
                : new Dictionary<int, string>();

            // The offered scenes, with a name for the unnamed ones, sorted by room and then
            // by name.
            var result = scenes.Data
                .Where(s => s.HasId && IsOffered(s))
                .Select(s => new LightingScene
                {
                    Id = s.Id,
                    Name = !string.IsNullOrEmpty(s.Name) ? s.Name : "Scene " + s.Id,
                    RoomId = s.RoomId.GetValueOrDefault(),
                    RoomName = s.RoomId.HasValue && roomNames.ContainsKey(s.RoomId.Value)
                        ? roomNames[s.RoomId.Value] : null,
                })
                .OrderBy(s => s.RoomName ?? "\uffff", StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            Cached = result;
            Report(true, null);
            return result;
        }

        /// <summary>
        /// Recall a scene (an alarm's scene action). Returns null when accepted, otherwise
        /// the processor's reason to say.
        /// </summary>
        public string Recall(int sceneId)
        {
            PyngResult<bool> result = _pyng.RecallScene(sceneId);
            if (result.Ok)
            {
                Report(true, null);
                return null;
            }
            // NotFound and Rejected mean the API did answer, so it stays available. Any other
            // failure marks it down.
            Report(
                result.Failure == PyngFailure.NotFound || result.Failure == PyngFailure.Rejected,
                result.ErrorMessage ?? result.Failure.ToString());
            return result.ErrorMessage ?? result.Failure.ToString();
        }

        /// <summary>
        /// Scenes without an id are filtered out before this check.
        /// </summary>
        private static bool IsOffered(PyngScene scene)
        {
            // An untyped scene is listed; of the typed ones only lighting scenes are
            // offered, the Circadian scene excepted.
            if (string.IsNullOrEmpty(scene.Type))
            {
                return true;
            }
            return scene.IsLighting
                && !string.Equals(scene.Name, "Circadian", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// LastError changes on every call, but only a change of state is logged. Repeated failures
        /// log once, and the first call always logs.
        /// </summary>
        private void Report(bool ok, string error)
        {
            LastError = error;
            if (_lastOk == ok)
            {
                return;
            }
            _lastOk = ok;
            if (ok)
            {
                _log.Event(LogEventLevel.Information, "The processor API is answering.");
            }
            else
            {
                _log.Event(
                    LogEventLevel.Warning,
                    "The processor API is not answering ({Reason}). Lighting scenes cannot be read or recalled.",
                    error);
            }
        }

        public void Dispose()
        {
            _pyng.Dispose();
        }
    }
}
