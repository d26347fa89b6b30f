/*
 * Wraps a processor's REST API in a client that keeps one session key, logs in lazily, and turns
 * every outcome into a PyngResult instead of an exception. Each read or write goes through Execute
 * and ExecuteCore. These obtain a key through EnsureSession, send it through SafeSend, and on a
 * refused session log in once more through Relogin and resend. Interpret then applies the API's
 * status and errorSource rules before a per-call delegate builds the data. All changes to the key
 * happen under _sessionGate, while the volatile _authKey lets the common path read it without
 * locking. Dispose can end the session and releases the transport only when the client created it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Pyng.Library.Json;
using Pyng.Library.Models;
using Pyng.Library.Token;
using Pyng.Library.Transport;

namespace Pyng.Library
{
    /// <summary>A client for the REST API on a Crestron processor.</summary>
    public sealed class PyngClient : IDisposable
    {
        /// <summary>
        /// Already trimmed by the constructor, so Host and BaseUrl report the trimmed form.
        /// </summary>
        private readonly string _host;
        /// <summary>
        /// Called on every login rather than once, so a token that changes between logins is picked
        /// up; a throwing provider counts as having no token.
        /// </summary>
        private readonly Func<string> _tokenProvider;
        /// <summary>
        /// Consulted only when the provider yields a null or empty token, to give the NoToken
        /// failure a more specific message; null keeps the generic text.
        /// </summary>
        private readonly Func<string> _noTokenExplanation;
        private readonly IPyngTransport _transport;
        /// <summary>
        /// Decides whether Dispose may dispose _transport: true only for the transport this client
        /// built itself.
        /// </summary>
        private readonly bool _ownsTransport;
        /// <summary>
        /// A private copy of the caller's options, so later edits to the caller's instance do not
        /// change this client.
        /// </summary>
        private readonly PyngClientOptions _options;
        /// <summary>
        /// Guards _authKey and SessionStartedUtc together, and makes at most one login run at a
        /// time.
        /// </summary>
        private readonly object _sessionGate = new object();
        /// <summary>
        /// Volatile so EnsureSession can read the key without taking the lock; a null value means
        /// there is no session.
        /// </summary>
        private volatile string _authKey;
        private int _loginCount;
        /// <summary>
        /// 0 while live, 1 once Dispose has run; it is set with Interlocked.Exchange so only the
        /// first Dispose does any work.
        /// </summary>
        private int _disposed;

        private const string HttpMethodGet = "GET";
        private const string HttpMethodPost = "POST";

        /// <summary>Creates a client using an explicit token.</summary>
        public PyngClient(string host, string token, PyngClientOptions options = null)
            : this(host, Constant(token), null, options, null) { }

        /// <summary>Creates a client that reads the token through <paramref name="tokenProvider"/> each time it logs in.</summary>
        public PyngClient(string host, Func<string> tokenProvider, PyngClientOptions options = null)
            : this(host, tokenProvider, null, options, null) { }

        /// <summary>Creates a client with a caller-supplied transport (usually a test double).</summary>
        public PyngClient(string host, string token, IPyngTransport transport, PyngClientOptions options = null)
            : this(host, Constant(token), transport, options, null) { }

        /// <summary>Creates a client with a token provider and a caller-supplied transport (usually a test double).</summary>
        public PyngClient(string host, Func<string> tokenProvider, IPyngTransport transport, PyngClientOptions options = null)
            : this(host, tokenProvider, transport, options, null) { }

        /// <summary>
        /// All public constructors and ForLocalProcessor end here; only ForLocalProcessor supplies
        /// a non-null noTokenExplanation.
        /// </summary>
        private PyngClient(string host, Func<string> tokenProvider, IPyngTransport transport, PyngClientOptions options, Func<string> noTokenExplanation)
        {
            // Null or empty hosts are rejected, but a host made only of spaces passes this test
            // and becomes empty after trimming.
            if (string.IsNullOrEmpty(host)) throw new ArgumentNullException("host");
            _host = host.Trim();
            _tokenProvider = tokenProvider;
            _noTokenExplanation = noTokenExplanation;
            // A null options argument means the defaults; the value is cloned either way.
            _options = (options ?? new PyngClientOptions()).Clone();
            if (transport == null)
            {
                // The transport built here takes its timeout and certificate policy from the
                // copied options, so it follows the settings in force at construction.
                _transport = new HttpClientPyngTransport(_options.Timeout, _options.CertificatePolicy);
                _ownsTransport = true;
            }
            else
            {
                _transport = transport;
                _ownsTransport = false;
            }
        }

        /// <summary>Creates a client aimed at the processor's own loopback interface.</summary>
        public static PyngClient ForLocalProcessor(PyngClientOptions options = null, string systemConfigPath = "/user/Data/Configuration/SystemConfig.cfg")
        {
            return ForLocalProcessor(null, options, systemConfigPath);
        }

        /// <summary>Creates a client aimed at the processor's own loopback interface, with a caller-supplied transport.</summary>
        public static PyngClient ForLocalProcessor(IPyngTransport transport, PyngClientOptions options = null, string systemConfigPath = "/user/Data/Configuration/SystemConfig.cfg")
        {
            // Both delegates read the configuration file at the moment they run: the token at each
            // login, and the diagnosis only after a login has found no token.
            return new PyngClient("localhost",
                delegate { return SystemConfigTokenReader.TryReadTokenFromFile(systemConfigPath); },
                transport,
                options,
                delegate { return SystemConfigTokenReader.DiagnoseFile(systemConfigPath); });
        }

        #region session state

        public string Host { get { return _host; } }

        /// <summary>The API root this client talks to.</summary>
        public string BaseUrl
        {
            get
            {
                string path = string.IsNullOrEmpty(_options.BasePath) ? string.Empty : _options.BasePath.Trim('/') + "/";
                // A null Scheme falls back to https, matching IsHttps.
                return (_options.Scheme ?? "https") + "://" + _host.TrimEnd('/') + "/" + path;
            }
        }

        /// <summary>True when a session key is currently held.</summary>
        public bool HasSession { get { return _authKey != null; } }

        /// <summary>UTC time the session was started, for diagnostics.</summary>
        public DateTime? SessionStartedUtc { get; private set; }

        /// <summary>How many times this client has logged in.</summary>
        public int LoginCount { get { return Volatile.Read(ref _loginCount); } }

        /// <summary>The API version reported by the most recent response.</summary>
        public string ApiVersion { get; private set; }

        /// <summary>
        /// Stays true from the first Dispose call on; Login and ExecuteCore check it before doing
        /// any work.
        /// </summary>
        public bool IsDisposed { get { return Volatile.Read(ref _disposed) != 0; } }

        #endregion

        #region session

        /// <summary>Logs in with the processor's API token. Login repeats automatically when a session is refused.</summary>
        public PyngResult<bool> Login()
        {
            Stopwatch timer = Stopwatch.StartNew();
            PyngResult<bool> result;
            // A disposed client fails here without taking the lock or touching the network.
            if (IsDisposed)
            {
                result = Fail<bool>(PyngFailure.Disposed, "the client has been disposed");
            }
            else
            {
                // LoginLocked clears the current key first, so an explicit Login always replaces a
                // held session instead of reusing it.
                lock (_sessionGate) { result = LoginLocked(); }
            }
            // Route and duration are set here because LoginLocked returns an untimed result.
            result.Route = "login";
            result.DurationMs = timer.ElapsedMilliseconds;
            return result;
        }

        /// <summary>Ends the session on the processor, if there is one. Never throws; reports what happened.</summary>
        public PyngResult<bool> Logout()
        {
            return LogoutCore(null);
        }

        /// <summary>Forgets the held session key without contacting the processor.</summary>
        public void InvalidateSession()
        {
            // The processor is not told; the next request finds no key and logs in again through
            // EnsureSession.
            lock (_sessionGate)
            {
                _authKey = null;
                SessionStartedUtc = null;
            }
        }

        #endregion

        #region reads

        /// <summary>Sends an authenticated GET to any route and returns the raw body. The escape hatch for endpoints the libraries do not model.</summary>
        public PyngResult<string> GetRaw(string route)
        {
            // A null or empty route fails at once, with Http as the category and no request sent.
            if (string.IsNullOrEmpty(route)) return Fail<string>(PyngFailure.Http, "no route");
            return Execute<string>(HttpMethodGet, route, delegate(PyngHttpResponse response)
            {
                // requireJson is false, so any 2xx body without a non-zero errorSource succeeds,
                // even when it is not JSON.
                return Interpret(response, false, delegate(JsonNode root, PyngResult<string> result)
                {
                    result.Ok = true;
                    result.Data = result.RawBody;
                    return result;
                });
            });
        }

        /// <summary>Reads every item of a collection.</summary>
        public PyngResult<IReadOnlyList<T>> GetAll<T>(PyngCollection<T> collection) where T : PyngItem
        {
            // A null collection fails at once, like an empty route in GetRaw.
            if (collection == null) return Fail<IReadOnlyList<T>>(PyngFailure.Http, "no collection");
            return Execute<IReadOnlyList<T>>(HttpMethodGet, collection.Route, delegate(PyngHttpResponse response)
            {
                return Interpret(response, true, delegate(JsonNode root, PyngResult<IReadOnlyList<T>> result)
                {
                    IList<JsonObject> itemNodes;
                    string reason;
                    // The collection decides where its items sit in the response; if it cannot
                    // find them, the call is a Parse failure with its reason.
                    if (!collection.TryFindItems(root, out itemNodes, out reason)) return Failed(result, PyngFailure.Parse, reason);
                    result.Ok = true;
                    result.Data = collection.Create(itemNodes);
                    return result;
                });
            });
        }

        /// <summary>Reads a single item by its numeric Id.</summary>
        public PyngResult<T> GetById<T>(PyngCollection<T> collection, int id) where T : PyngItem
        {
            if (collection == null) return Fail<T>(PyngFailure.Http, "no collection");
            // Collections without a by-id route fail here, before any session work or request.
            if (!collection.SupportsById) return Fail<T>(PyngFailure.Http, "the API documents no '" + collection.Route + "/{id}' route");
            return Execute<T>(HttpMethodGet, collection.ByIdRoute(id), delegate(PyngHttpResponse response)
            {
                return Interpret(response, true, delegate(JsonNode root, PyngResult<T> result)
                {
                    IList<JsonObject> itemNodes;
                    string reason;
                    if (!collection.TryFindItems(root, out itemNodes, out reason)) return Failed(result, PyngFailure.Parse, reason);
                    IReadOnlyList<T> items = collection.Create(itemNodes);
                    // An empty item list means the id was not found, and it is reported as
                    // NotFound rather than as success with no data.
                    if (items.Count == 0) return Failed(result, PyngFailure.NotFound, "no " + collection.Route + " item with id " + id.ToString(CultureInfo.InvariantCulture));
                    T match = default(T);
                    foreach (T item in items)
                    {
                        // Only items that carry an Id can match; the first with the requested id
                        // wins.
                        if (item.HasId && item.Id == id) { match = item; break; }
                    }
                    result.Ok = true;
                    // When nothing matches, the first item is returned instead; for items with ids
                    // 3 and 7, asking for 7 returns the second, and asking for 9 returns the
                    // first.
                    result.Data = match != null ? match : items[0];
                    return result;
                });
            });
        }

        /// <summary>
        /// Each getter pair below passes a shared collection descriptor to GetAll or GetById; quick
        /// actions have only the list form.
        /// </summary>
        public PyngResult<IReadOnlyList<PyngRoom>> GetRooms() { return GetAll(PyngCollections.Rooms); }
        public PyngResult<PyngRoom> GetRoom(int id) { return GetById(PyngCollections.Rooms, id); }

        public PyngResult<IReadOnlyList<PyngDevice>> GetDevices() { return GetAll(PyngCollections.Devices); }
        public PyngResult<PyngDevice> GetDevice(int id) { return GetById(PyngCollections.Devices, id); }

        public PyngResult<IReadOnlyList<PyngLight>> GetLights() { return GetAll(PyngCollections.Lights); }
        public PyngResult<PyngLight> GetLight(int id) { return GetById(PyngCollections.Lights, id); }

        public PyngResult<IReadOnlyList<PyngShade>> GetShades() { return GetAll(PyngCollections.Shades); }
        public PyngResult<PyngShade> GetShade(int id) { return GetById(PyngCollections.Shades, id); }

        public PyngResult<IReadOnlyList<PyngScene>> GetScenes() { return GetAll(PyngCollections.Scenes); }
        public PyngResult<PyngScene> GetScene(int id) { return GetById(PyngCollections.Scenes, id); }

        public PyngResult<IReadOnlyList<PyngSensor>> GetSensors() { return GetAll(PyngCollections.Sensors); }
        public PyngResult<PyngSensor> GetSensor(int id) { return GetById(PyngCollections.Sensors, id); }

        public PyngResult<IReadOnlyList<PyngDoorLock>> GetDoorLocks() { return GetAll(PyngCollections.DoorLocks); }
        public PyngResult<PyngDoorLock> GetDoorLock(int id) { return GetById(PyngCollections.DoorLocks, id); }

        public PyngResult<IReadOnlyList<PyngSecurityDevice>> GetSecurityDevices() { return GetAll(PyngCollections.SecurityDevices); }
        public PyngResult<PyngSecurityDevice> GetSecurityDevice(int id) { return GetById(PyngCollections.SecurityDevices, id); }

        public PyngResult<IReadOnlyList<PyngThermostat>> GetThermostats() { return GetAll(PyngCollections.Thermostats); }
        public PyngResult<PyngThermostat> GetThermostat(int id) { return GetById(PyngCollections.Thermostats, id); }

        public PyngResult<IReadOnlyList<PyngMediaRoom>> GetMediaRooms() { return GetAll(PyngCollections.MediaRooms); }
        public PyngResult<PyngMediaRoom> GetMediaRoom(int id) { return GetById(PyngCollections.MediaRooms, id); }

        public PyngResult<IReadOnlyList<PyngQuickAction>> GetQuickActions() { return GetAll(PyngCollections.QuickActions); }

        #endregion

        #region writes

        /// <summary>Recalls a scene. A successful result means the processor did not report a status other than success.</summary>
        public PyngResult<bool> RecallScene(int sceneId)
        {
            // Zero and negative ids are refused locally and never reach the processor.
            if (sceneId <= 0) return Fail<bool>(PyngFailure.Http, "no scene id");
            return Execute<bool>(HttpMethodPost, PyngRoutes.Writes.RecallScene(sceneId), delegate(PyngHttpResponse response)
            {
                return Interpret(response, false, delegate(JsonNode root, PyngResult<bool> result)
                {
                    // A missing status, or a root that is not an object, gives an empty normalised
                    // value, which counts as success below.
                    string status = Loose.Text(root as JsonObject, "status");
                    string normalised = Loose.Normalise(status);
                    // Only "success" and "ok", after normalising, are accepted; any other
                    // non-empty status is a rejection.
                    if (!string.IsNullOrEmpty(normalised) && normalised != "success" && normalised != "ok")
                    {
                        // The API's own errorMessage is preferred, and the raw status text is used
                        // only when there is none.
                        return Failed(result, PyngFailure.Rejected, string.IsNullOrEmpty(result.ErrorMessage) ? "the API answered status '" + status + "'" : result.ErrorMessage);
                    }
                    result.Ok = true;
                    result.Data = true;
                    return result;
                });
            });
        }

        #endregion

        #region transport plumbing

        /// <summary>Runs one request through session handling and interpretation, timing and tagging it.</summary>
        private PyngResult<T> Execute<T>(string method, string route, Func<PyngHttpResponse, PyngResult<T>> interpret, string body = null)
        {
            // Times the whole call, including any login and the single retry, so DurationMs covers
            // the full cost.
            Stopwatch timer = Stopwatch.StartNew();
            PyngResult<T> result;
            try
            {
                result = ExecuteCore(method, route, body, interpret);
            }
            catch (Exception e)
            {
                // Catches anything the interpret delegates throw, so callers still get a result,
                // marked Network.
                result = Fail<T>(PyngFailure.Network, "unexpected " + e.GetType().Name + ": " + e.GetBaseException().Message);
            }
            // This overwrites the route of a login failure passed through ExecuteCore, so callers
            // see the route they asked for.
            result.Route = route;
            result.DurationMs = timer.ElapsedMilliseconds;
            return result;
        }

        private PyngResult<T> ExecuteCore<T>(string method, string route, string body, Func<PyngHttpResponse, PyngResult<T>> interpret)
        {
            // Checked on each request, so calls made after Dispose fail without logging in.
            if (IsDisposed) return Fail<T>(PyngFailure.Disposed, "the client has been disposed");

            string key;
            PyngResult<bool> loginFailure = EnsureSession(out key);
            // A failed login is returned in place of the request result, with no request sent.
            if (loginFailure != null) return loginFailure.As<T>(false, default(T));

            PyngHttpResponse response = SendAuthorised(method, route, body, key);
            bool relogged = false;
            // Checked only on the first response; the resend below is never refused a second time.
            if (IsSessionRefused(response))
            {
                // Take one fresh key and retry once, no more.
                loginFailure = Relogin(key, out key);
                if (loginFailure != null)
                {
                    // Marked Relogged so callers can tell that the first key worked up to the
                    // refusal and the second login then failed.
                    PyngResult<T> refused = loginFailure.As<T>(false, default(T));
                    refused.Relogged = true;
                    return refused;
                }
                response = SendAuthorised(method, route, body, key);
                relogged = true;
            }

            PyngResult<T> result = interpret(response);
            result.Relogged = relogged;
            // A failing final response that still shows a refused session is reported as
            // SessionRejected; its key is dropped so the next call starts a fresh login.
            if (!result.Ok && IsSessionRefused(response))
            {
                result.Failure = PyngFailure.SessionRejected;
                ForgetKey(key);
            }
            // The client-wide ApiVersion changes only when this response carried a version.
            if (result.ApiVersion != null) ApiVersion = result.ApiVersion;
            return result;
        }

        /// <summary>Returns the key to use, logging in first if there is no key. Returns the failed login result when no key could be had.</summary>
        private PyngResult<bool> EnsureSession(out string key)
        {
            // Fast path with no lock: a held key is used as is, and null is returned to mean
            // success.
            key = _authKey;
            if (key != null) return null;
            lock (_sessionGate)
            {
                // Checked again inside the lock, so concurrent callers that all saw no key cause
                // only one login; the later ones find the new key.
                key = _authKey;
                if (key != null) return null;
                PyngResult<bool> login = LoginLocked();
                key = _authKey;
                // Success requires both an Ok login and a stored key; otherwise the login result
                // itself is the failure handed back.
                return login.Ok && key != null ? null : login;
            }
        }

        /// <summary>Logs in again after <paramref name="refusedKey"/> was refused, unless another call has already replaced it.</summary>
        private PyngResult<bool> Relogin(string refusedKey, out string key)
        {
            lock (_sessionGate)
            {
                // The key is reread under the lock; a null key, or one still equal to the refused
                // key, leads to a new login.
                key = _authKey;
                if (key != null && !string.Equals(key, refusedKey, StringComparison.Ordinal)) return null; // another call already relogged
                PyngResult<bool> login = LoginLocked();
                key = _authKey;
                return login.Ok && key != null ? null : login;
            }
        }

        private void ForgetKey(string key)
        {
            lock (_sessionGate)
            {
                // Cleared only when the key is still the refused one, so a fresh key obtained
                // meanwhile by another call is kept.
                if (string.Equals(_authKey, key, StringComparison.Ordinal))
                {
                    _authKey = null;
                    SessionStartedUtc = null;
                }
            }
        }

        /// <summary>Performs the login exchange. The caller holds <see cref="_sessionGate"/>.</summary>
        private PyngResult<bool> LoginLocked()
        {
            // Cleared before any other step, so a failed or throwing login leaves the client with
            // no session.
            _authKey = null;
            SessionStartedUtc = null;

            string token;
            try { token = _tokenProvider == null ? null : _tokenProvider(); }
            catch (Exception) { token = null; }
            // A null and an empty token are treated alike: no request is sent, and the failure is
            // NoToken.
            if (string.IsNullOrEmpty(token))
            {
                string explanation = null;
                try { explanation = _noTokenExplanation == null ? null : _noTokenExplanation(); }
                catch (Exception) { }
                return Fail<bool>(PyngFailure.NoToken, explanation ?? "no API token, so the client cannot log in");
            }

            PyngHttpRequest request = NewRequest(HttpMethodGet, "login");
            // The token travels only in this header; later requests carry the session key instead.
            request.Headers["Crestron-RestAPI-AuthToken"] = token;
            PyngHttpResponse response = SafeSend(request);

            string newKey = null;
            PyngResult<bool> result = Interpret(response, true, delegate(JsonNode root, PyngResult<bool> r)
            {
                // The key is searched for anywhere in the response tree up to depth 8, so it is
                // found whether it is top-level or nested.
                newKey = FindString(root, "AuthKey", 0);
                if (string.IsNullOrEmpty(newKey)) return Failed(r, PyngFailure.Authentication, "login succeeded but returned no AuthKey");
                r.Ok = true;
                r.Data = true;
                return r;
            });

            if (!result.Ok)
            {
                // Interpret already maps 401 and 511 to Authentication; this also covers 403 and
                // session or authentication errorSources reported with a 2xx status.
                if (result.HttpStatus == 401 || result.HttpStatus == 403 || result.HttpStatus == 511 || PyngErrorSources.IsSessionOrAuthentication(result.ErrorSource))
                {
                    if (result.Failure == PyngFailure.SessionRejected || result.Failure == PyngFailure.Http || result.Failure == PyngFailure.Api)
                    {
                        result.Failure = PyngFailure.Authentication;
                    }
                }
                // Adds a hint only for a 401 over a scheme other than https; the existing message,
                // or "401" when there is none, is kept at the front.
                if (result.Failure == PyngFailure.Authentication && result.HttpStatus == 401 && !IsHttps())
                {
                    result.ErrorMessage = (result.ErrorMessage ?? "401") + " - note this client is using plain http, which the API answers with 401 whatever the token";
                }
            }
            else
            {
                // The key and start time are set together under the caller's lock, and the login
                // counter rises only on success.
                _authKey = newKey;
                SessionStartedUtc = DateTime.UtcNow;
                Interlocked.Increment(ref _loginCount);
                if (result.ApiVersion != null) ApiVersion = result.ApiVersion;
            }

            result.Route = "login";
            result.RawBody = Redact(Redact(result.RawBody, token), newKey); // the exchange holds two credentials that must not end up in a log
            // The error message can only hold the token, since the key is set only on success and
            // then the message comes from the API.
            result.ErrorMessage = Redact(result.ErrorMessage, token);
            return result;
        }

        private PyngResult<bool> LogoutCore(TimeSpan? timeout)
        {
            Stopwatch timer = Stopwatch.StartNew();
            PyngResult<bool> result;
            try
            {
                string key;
                // The key is taken and cleared under the lock before the network call, so other
                // calls start a fresh session instead of using a key that is being ended.
                lock (_sessionGate)
                {
                    key = _authKey;
                    _authKey = null;
                    SessionStartedUtc = null;
                }
                if (key == null)
                {
                    // Having nothing to end still counts as success, with a note in ErrorMessage.
                    result = new PyngResult<bool> { Ok = true, Data = true, ErrorMessage = "no session to end" };
                }
                else
                {
                    PyngHttpRequest request = NewRequest(HttpMethodGet, "logout");
                    request.Headers["Crestron-RestAPI-AuthKey"] = key;
                    // Logout passes null here and Dispose passes LogoutTimeout, so only disposal
                    // limits how long ending the session may take.
                    request.Timeout = timeout;
                    // Any 2xx response without a non-zero errorSource counts as logged out; the
                    // body need not be JSON.
                    result = Interpret(SafeSend(request), false, delegate(JsonNode root, PyngResult<bool> r)
                    {
                        r.Ok = true;
                        r.Data = true;
                        return r;
                    });
                }
            }
            catch (Exception e)
            {
                result = Fail<bool>(PyngFailure.Network, e.GetBaseException().Message);
            }
            result.Route = "logout";
            result.DurationMs = timer.ElapsedMilliseconds;
            return result;
        }

        private PyngHttpResponse SendAuthorised(string method, string route, string body, string key)
        {
            PyngHttpRequest request = NewRequest(method, route);
            request.Headers["Crestron-RestAPI-AuthKey"] = key;
            // A body and its JSON content type are added only when a body is given; GET-style
            // calls send headers alone.
            if (body != null)
            {
                request.Body = body;
                request.ContentType = "application/json";
            }
            return SafeSend(request);
        }

        private PyngHttpRequest NewRequest(string method, string route)
        {
            // Every request asks for JSON and builds its URL from the copied options, so it uses
            // the same scheme and base path as BaseUrl.
            PyngHttpRequest request = new PyngHttpRequest(method, PyngRoutes.Url(route, _host, _options.Scheme, _options.BasePath));
            request.Headers["Accept"] = "application/json";
            return request;
        }

        /// <summary>Sends, converting any transport exception into a failed response rather than letting it escape the client.</summary>
        private PyngHttpResponse SafeSend(PyngHttpRequest request)
        {
            try
            {
                // A transport that returns null is treated like one that failed, so callers never
                // get a null response.
                return _transport.Send(request) ?? PyngHttpResponse.Failed("the transport returned no response", false);
            }
            catch (Exception e)
            {
                return PyngHttpResponse.Failed(e.GetType().Name + ": " + e.GetBaseException().Message, false);
            }
        }

        private bool IsHttps()
        {
            // Compared without regard to case, with a null scheme counting as https, as in
            // BaseUrl.
            return string.Equals(_options.Scheme ?? "https", "https", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when the processor refused our session and a second login might succeed.</summary>
        private static bool IsSessionRefused(PyngHttpResponse response)
        {
            // Transport failures never count as refusals, so a timeout or network error is never
            // followed by a relogin.
            if (response == null || response.IsTransportFailure) return false;
            if (response.StatusCode == 401 || response.StatusCode == 511) return true; // 511 = network authentication required
            // Any other 2xx is accepted. A 403 or other failing status counts as refused only when
            // its JSON body names the session-refused errorSource.
            if (response.IsSuccessStatus) return false;
            if (string.IsNullOrEmpty(response.Body)) return false;
            JsonNode node;
            string reason;
            if (!JsonParser.TryParse(response.Body, out node, out reason)) return false;
            return Loose.Int(node as JsonObject, "errorSource") == PyngErrorSources.SessionRefused;
        }

        /// <summary>Turns a response into a result, running the processor's own error rules before invoking <paramref name="onSuccess"/>.</summary>
        private static PyngResult<T> Interpret<T>(PyngHttpResponse response, bool requireJson, Func<JsonNode, PyngResult<T>, PyngResult<T>> onSuccess)
        {
            // Checks run in a fixed order: transport failure, HTTP status, API errorSource, JSON
            // requirement, and only then the success delegate.
            if (response == null) return Fail<T>(PyngFailure.Network, "no response");
            if (response.IsTransportFailure)
            {
                return Fail<T>(response.TimedOut ? PyngFailure.Timeout : PyngFailure.Network, response.TransportError);
            }

            PyngResult<T> result = new PyngResult<T>();
            result.HttpStatus = response.StatusCode;
            result.RawBody = response.Body;

            JsonNode node;
            string parseReason;
            bool parsed = JsonParser.TryParse(response.Body, out node, out parseReason);
            // Version, errorSource and errorMessage are read only from an object root; an array or
            // scalar body leaves them unset.
            JsonObject root = parsed ? node as JsonObject : null;
            if (root != null)
            {
                result.ApiVersion = Loose.Text(root, "version");
                result.ErrorSource = Loose.Int(root, "errorSource");
                result.ErrorMessage = Loose.Text(root, "errorMessage");
            }

            // Any non-2xx status fails here as Authentication for 401 or 511 and as Http
            // otherwise, whatever the body holds.
            if (!response.IsSuccessStatus)
            {
                result.Failure = response.StatusCode == 401 || response.StatusCode == 511 ? PyngFailure.Authentication : PyngFailure.Http;
                if (string.IsNullOrEmpty(result.ErrorMessage))
                {
                    result.ErrorMessage = "HTTP " + response.StatusCode.ToString(CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(response.ReasonPhrase) ? string.Empty : " " + response.ReasonPhrase);
                }
                return result;
            }

            // A 2xx response still fails as Api when errorSource is non-zero, so the API's own
            // error flag overrides the HTTP status.
            if (result.ErrorSource != null && result.ErrorSource != 0)
            {
                result.Failure = PyngFailure.Api;
                if (string.IsNullOrEmpty(result.ErrorMessage)) result.ErrorMessage = "the API reported error source " + result.ErrorSourceDescription;
                return result;
            }

            // With requireJson false an unparsable body moves on, and onSuccess receives a null
            // node.
            if (!parsed && requireJson)
            {
                return Failed(result, PyngFailure.Parse, "invalid JSON: " + parseReason);
            }

            return onSuccess(parsed ? node : null, result);
        }

        /// <summary>
        /// Keeps the status, raw body, version and errorSource already recorded, and replaces only
        /// the outcome fields.
        /// </summary>
        private static PyngResult<T> Failed<T>(PyngResult<T> result, PyngFailure failure, string message)
        {
            result.Ok = false;
            result.Data = default(T);
            result.Failure = failure;
            result.ErrorMessage = message;
            return result;
        }

        /// <summary>
        /// Builds a fresh result with no HTTP status or body, for failures that happen before or
        /// without a response.
        /// </summary>
        private static PyngResult<T> Fail<T>(PyngFailure failure, string message)
        {
            PyngResult<T> result = new PyngResult<T>();
            result.Ok = false;
            result.Failure = failure;
            result.ErrorMessage = message;
            return result;
        }

        /// <summary>Finds the first non-empty scalar with the given name anywhere in the tree.</summary>
        private static string FindString(JsonNode node, string name, int depth)
        {
            // The depth limit of 8 bounds the recursion; a value nested deeper is treated as
            // absent.
            if (node == null || depth > 8) return null;
            JsonObject obj = node as JsonObject;
            if (obj != null)
            {
                JsonNode direct = obj.Get(name);
                // A matching member on this object wins over any deeper match; null-kind and array
                // values are skipped and the search goes on into children.
                if (direct != null && direct.Kind != JsonKind.None && direct.Kind != JsonKind.Array) return direct.AsText();
                foreach (KeyValuePair<string, JsonNode> member in obj.Members)
                {
                    string found = FindString(member.Value, name, depth + 1);
                    if (found != null) return found;
                }
                return null;
            }
            JsonArray arr = node as JsonArray;
            if (arr != null)
            {
                foreach (JsonNode child in arr.Items)
                {
                    string found = FindString(child, name, depth + 1);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>Removes a secret from text that is about to be stored or logged.</summary>
        private static string Redact(string text, string secret)
        {
            // Secrets shorter than four characters are left in the text; longer ones are replaced
            // wherever they occur by "***".
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(secret) || secret.Length < 4) return text;
            return text.Replace(secret, "***");
        }

        private static Func<string> Constant(string token)
        {
            // Captures the token once so string-token constructors share the provider path; the
            // same value is returned on every login.
            return delegate { return token; };
        }

        #endregion

        #region disposal

        /// <summary>Releases the transport and, when the options say so, ends the session on the processor.</summary>
        public void Dispose()
        {
            // Only the first call gets past this check, so repeated or concurrent Dispose calls
            // are harmless.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try
            {
                // Logout is tried only when enabled and a key is held; it uses LogoutTimeout, and
                // any exception is swallowed so disposal always continues.
                if (_options.LogoutOnDispose && _authKey != null) LogoutCore(_options.LogoutTimeout);
            }
            catch (Exception) { }
            if (!_ownsTransport) return; // the caller supplied the transport and keeps responsibility for it
            // Exceptions from disposing the transport are swallowed, so Dispose itself never
            // throws.
            try { _transport.Dispose(); }
            catch (Exception) { }
        }

        #endregion
    }
}
