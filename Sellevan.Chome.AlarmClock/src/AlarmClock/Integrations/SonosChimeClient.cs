using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Crestron.SimplSharp;
using Sellevan.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace Sellevan.Chome.AlarmClock.Integrations
{
    /// <summary>
    /// One Sonos chime preset, as the SELLEVAN Sonos Chime driver lists it.
    /// </summary>
    public sealed class ChimePreset
    {
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The preset's label for its sound, empty or absent when none is chosen.
        /// </summary>
        public string Sound { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// The preset's name with its sound ("Preset 3: Ocean Wave"): "Chime n" stands in
        /// for a missing name, and the name stands alone when no sound is chosen.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Example: Id 4 with no name and Sound "Bell" gives "Chime 4: Bell".
                string name = string.IsNullOrEmpty(Name) ? "Chime " + Id : Name;
                return string.IsNullOrEmpty(Sound) ? name : name + ": " + Sound;
            }
        }
    }

    /// <summary>
    /// Talks to the SELLEVAN Sonos Chime driver on this processor's local web server: a GET
    /// lists the chime presets, a POST to /play/{id} sounds one.
    ///
    /// A failed read keeps the last good list; a failed play returns its reason.
    /// </summary>
    public sealed class SonosChimeClient : IDisposable
    {
        /// <summary>
        /// The list is read from this URL, and a play posts to it with "/{id}" added, for example
        /// ".../play/3". The driver serves on this processor's CWS port.
        /// </summary>
        private static readonly string BaseUrl = "http://127.0.0.1:" + CrestronEthernetHelper.GetEthernetParameter(
            CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CWS_PORT,
            CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter)) + "/cws/LCDSONOS/play";
        private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// A play waits up to 35 s for its reply, far longer than a list read.
        /// </summary>
        private static readonly TimeSpan PlayTimeout = TimeSpan.FromSeconds(35);

        private readonly ILog _log;
        /// <summary>
        /// Created on first Send and set back to null by Dispose. A Send after Dispose creates a
        /// new client.
        /// </summary>
        private HttpClient _http;
        private bool? _lastAvailable;
        private readonly object _gate = new object();

        public IList<ChimePreset> Cached { get; private set; } = new List<ChimePreset>();

        public SonosChimeClient(ILog log)
        {
            _log = log;
        }

        // True while the driver answers, null before the first read: a transition is what
        // gets logged.
        public bool? Available { get { return _lastAvailable; } }

        /// <summary>
        /// None while the driver answered, otherwise its reason.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Re-read the presets. Never throws: an unreachable or unprepared driver keeps the
        /// last good list.
        /// </summary>
        public IList<ChimePreset> Refresh()
        {
            try
            {
                string raw;
                using (var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl))
                {
                    raw = Send(request, ListTimeout);
                }
                // An empty body is taken to mean the driver is not installed. Throwing sends it to
                // the catch, which keeps the list.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    throw new InvalidOperationException("the SELLEVAN Sonos Chime driver is not installed");
                }
                JToken token = JToken.Parse(raw);
                // The reply may be a bare array or an object holding a "chimes" array. Any other
                // shape throws and is caught below.
                JArray items = token as JArray ?? token["chimes"] as JArray;
                if (items == null)
                {
                    throw new InvalidOperationException("the Sonos driver's answer has no chime list");
                }
                // Items that are not objects are skipped. An id that is missing or not a whole
                // number reads as 0 and is dropped. Example: 3.0 prints as "3.0", fails to parse,
                // and is dropped.
                List<ChimePreset> presets = items.OfType<JObject>()
                    .Select(item => new ChimePreset
                    {
                        Id = ReadInt(item, "Id"),
                        Name = ReadString(item, "Name"),
                        Sound = ReadString(item, "SelectedChime"),
                        Enabled = ReadBool(item, "Enabled"),
                    })
                    .Where(p => p.Id >= 1)
                    .OrderBy(p => p.Id)
                    .ToList();
                Cached = presets;
                Report(true, null);
                return presets;
            }
            catch (Exception ex)
            {
                // The innermost exception's message is used. A timeout ends here too, as a
                // cancellation.
                Report(false, ex.GetBaseException().Message);
                return Cached;
            }
        }

        /// <summary>
        /// Sound a chime preset by id (1..10). Returns null once the driver has played it,
        /// otherwise the reason to say.
        /// </summary>
        public string Play(int chimeId)
        {
            // An out-of-range id is refused without contacting the driver, so availability and
            // LastError stay as they were.
            if (chimeId < 1 || chimeId > 10)
            {
                return "Sonos chimes are numbered 1 to 10.";
            }
            try
            {
                string raw;
                using (var request = new HttpRequestMessage(
                    HttpMethod.Post, BaseUrl + "/" + chimeId.ToString(CultureInfo.InvariantCulture)))
                {
                    // The POST carries an empty body.
                    request.Content = new StringContent(string.Empty);
                    raw = Send(request, PlayTimeout);
                }
                if (string.IsNullOrWhiteSpace(raw))
                {
                    throw new InvalidOperationException("the SELLEVAN Sonos Chime driver is not installed");
                }
                JObject reply = JToken.Parse(raw) as JObject;
                string status = reply == null ? null : ReadString(reply, "status");
                // The comparison ignores case. A reply that is not an object, or has no status,
                // counts as not played.
                if (!string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
                {
                    string data = reply == null ? null : ReadString(reply, "data");
                    // It is running: the answer only says it could not be played.
                    Report(true, null);
                    return "the Sonos driver did not play it: "
                        + (string.IsNullOrEmpty(data) ? "no reason given" : data);
                }
                Report(true, null);
                return null;
            }
            catch (Exception ex)
            {
                // Network errors, timeouts, non-success HTTP codes and unparsable replies all mark
                // the driver as not answering.
                string reason = ex.GetBaseException().Message;
                Report(false, reason);
                return reason;
            }
        }

        /// <summary>
        /// One exchange on the shared client, bounded by the given timeout. A non-success
        /// status is an error.
        /// </summary>
        private string Send(HttpRequestMessage request, TimeSpan timeout)
        {
            HttpClient http;
            lock (_gate)
            {
                if (_http == null)
                {
                    // The client never times out on its own. Each call is bounded by its own token
                    // instead, so one shared client serves both the 5 s and 35 s limits.
                    _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
                }
                http = _http;
            }
            // SendAsync buffers the whole body by default, so the token's timeout covers the body
            // as well.
            using (var cts = new CancellationTokenSource(timeout))
            using (HttpResponseMessage response = http.SendAsync(request, cts.Token).GetAwaiter().GetResult())
            {
                string body = response.Content != null
                    ? response.Content.ReadAsStringAsync().GetAwaiter().GetResult()
                    : string.Empty;
                // The status is checked after the body is read. A non-success code throws for the
                // caller's catch.
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        "the Sonos driver answered HTTP " + ((int)response.StatusCode));
                }
                return body;
            }
        }

        /// <summary>
        /// Only changes of availability are logged, and both directions are logged at Information.
        /// </summary>
        private void Report(bool available, string error)
        {
            LastError = error;
            if (_lastAvailable == available)
            {
                return;
            }
            _lastAvailable = available;
            if (available)
            {
                _log.Event(LogEventLevel.Information, "The SELLEVAN Sonos Chime driver is answering.");
            }
            else
            {
                _log.Event(
                    LogEventLevel.Information,
                    "The SELLEVAN Sonos Chime driver is not answering ({Reason}). Chimes cannot play until it does.",
                    error);
            }
        }

        // Case-insensitive property lookup.
        private static JToken Property(JObject item, string name)
        {
            // The first property whose name matches, ignoring case, wins.
            return item.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        private static string ReadString(JObject item, string name)
        {
            JToken t = Property(item, name);
            // JSON null reads as null. Other tokens give their text, so true becomes "True", which
            // bool.TryParse accepts.
            return t != null && t.Type != JTokenType.Null ? t.ToString() : null;
        }

        private static int ReadInt(JObject item, string name)
        {
            int value;
            // A missing or unparsable value reads as 0.
            return int.TryParse(ReadString(item, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static bool ReadBool(JObject item, string name)
        {
            bool value;
            // A missing or unparsable value reads as false.
            return bool.TryParse(ReadString(item, name), out value) && value;
        }

        public void Dispose()
        {
            HttpClient http;
            // The client is taken out under the lock and disposed outside it, so a second Dispose
            // finds null.
            lock (_gate)
            {
                http = _http;
                _http = null;
            }
            if (http != null)
            {
                http.Dispose();
            }
        }
    }
}
