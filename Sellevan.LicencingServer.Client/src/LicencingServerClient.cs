/*
 * Decides whether a product licence is active for a SKU and domain pair. It combines a stored
 * licence record, an HMAC-based offline hash and requests to a licence server. The constructor
 * loads or creates the stored record. CheckLicence then tries the stored hash, the stored key and
 * ActiveLicenceKey in turn, and updates Iset, the expiry fields and the record. Activating a key
 * without "PERP" starts a LicenceDailyCheck, whose ticks run CheckNow to send status checks.
 * Refusals or repeated failures clear the key and rerun CheckLicence.
 */
using Sellevan.Core.Data;
using Sellevan.Licencing.Common;
using Sellevan.Licencing.Common.Models;
using Sellevan.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Sellevan.Core.Utils;

namespace Sellevan.LicencingServer.Client
{
    public class LicencingServerClient : ILicencingServerClient
    {
        /// <summary>
        /// Number of failed check-ins tolerated before a non-PERP licence is disabled, and the day
        /// count RemainingDays starts from when no expiry is known.
        /// </summary>
        private const int GRACE_PERIOD = 7;
        /// <summary>
        /// Form field names sent with every server request; the action field selects activate,
        /// deactivate, status-check or code_version.
        /// </summary>
        private const string WOO_SL_ACTION = "woo_sl_action";
        private const string PRODUCT_UNIQUE_ID = "product_unique_id";
        private const string DOMAIN = "domain";
        private const string KEY = "licence_key";

        /// <summary>
        /// Number 2 keys the offline hash stored with the record, and number 3 keys the per-domain
        /// value that lets a licence key skip check-ins.
        /// </summary>
        private readonly Dictionary<int, string> _secretKeys = new Dictionary<int, string>
        {
            {1, Constants.SecretKey1}, {2, Constants.SecretKey2}, {3, Constants.SecretKey3}
        };

        /// <summary>
        /// Static, so all instances share it; it is filled on first construction and reads JSON
        /// properties with snake_case names.
        /// </summary>
        private static JsonSerializerSettings _jsonSerializerSettings;
        private readonly string _baseUri;
        private readonly IHttpClient _httpClient;
        private readonly ILog _log;
        private bool _disposed;
        private bool _iSet;
        private LicenceDailyCheck _licenceDailyCheck;
        /// <summary>
        /// Created from the factory in the constructor and disposed together with this client.
        /// </summary>
        protected ILicenceClientDb DbClient;
        /// <summary>
        /// Raised by CheckNow when a check-in gets no usable reply but the licence is kept active.
        /// </summary>
        public EventHandler CheckInFailed;
        public EventHandler DemoExpired;
        public EventHandler LicensingChanged;

        /// <summary>
        /// Validates dependencies, then loads the record for this Sku and Domain, inserting one
        /// that carries compileTimeLicenceKey if none exists. Database errors here are logged, not
        /// thrown, and can leave LicenceEntity null.
        /// </summary>
        public LicencingServerClient(
            IHttpClient httpClient,
            string baseUri,
            ILog log,
            ILicenceClientDbFactory clientDbFactory,
            string domain,
            string sku,
            string compileTimeLicenceKey = ""
        )
        {
            // Check HttpClient
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

            // Check clientDbFactory
            if (clientDbFactory == null) throw new ArgumentNullException(nameof(clientDbFactory));

            // Check baseUri.
            if (string.IsNullOrWhiteSpace(baseUri)) throw new ArgumentException("baseUri cannot be null or whitespace.", nameof(baseUri));
            _baseUri = baseUri;

            // Check log.
            _log = log.ForContext("LicencingServerClient") ?? throw new ArgumentNullException(nameof(log));

            Sku = sku;
            Domain = domain;
            DbClient = clientDbFactory.Create();
            GetJsonSerializerSettings();
            // The built-in key is what CheckLicence falls back to when the stored record yields no
            // accepted hash or key.
            ActiveLicenceKey = compileTimeLicenceKey;

            try
            {
                // Single quotes are doubled so the SKU and domain can sit inside SQL string
                // literals; the same filter is rebuilt wherever the record is reread.
                LicenceEntity = DbClient.Query(new QueryOptions { CustomWhere = $" Sku = '{Sku?.Replace("'", "''")}' and Domain = '{Domain?.Replace("'", "''")}' " }).FirstOrDefault();
                if (LicenceEntity != null) return;
                // CreatedAt is local time here; LicenceClientDb converts it to UTC when writing.
                LicenceEntity = new Licence { Sku = Sku, Domain = Domain, LicenceKey = compileTimeLicenceKey, CreatedAt = DateTime.Now };
                // Blocks on the insert because a constructor cannot await.
                AsyncHelper.RunSync(() => DbClient.AddAsync(LicenceEntity));
            }
            catch (Exception exception)
            {
                _log.Exception(exception, "Exception occurred on getting licence entity within ctor.");
            }
        }

        public string Sku { get; }
        public string Domain { get; }
        public string ActiveLicenceKey { get; private set; }

        /// <summary>
        /// Counts consecutive daily check-ins that got no usable reply. The next successful server
        /// check-in resets it to 0, and it is not stored, so each new client starts at 0.
        /// </summary>
        public int FailedDays { get; private set; }
        /// <summary>
        /// Zero while not licensed. With no expiry string it counts down the grace period by failed
        /// days: 2 failures give 5, and 7 or more give 0. Otherwise it returns whole days left
        /// until the parsed expiry, truncated toward zero, so 10 days 3 hours left gives 10. An
        /// expiry that does not parse is treated as about seven days ahead.
        /// </summary>
        public int RemainingDays
        {
            get
            {
                if (!Iset) return 0;
                if (LicenceExpire == null)
                {
                    if (GRACE_PERIOD - FailedDays <= 0) return 0;
                    return GRACE_PERIOD - FailedDays;
                }
                else
                {
                    var dateExpire = DateTime.Now.AddDays(GRACE_PERIOD);
                    try
                    {
                        dateExpire = DateTime.Parse(LicenceExpire);
                    }
                    catch (FormatException)
                    {
                        dateExpire = DateTime.Now.AddDays(GRACE_PERIOD);
                    }
                    catch (Exception ex)
                    {
                        _log.Exception(ex, "Error in Get Days");
                    }
                    var dateToday = DateTime.Now;
                    var timeSpan = dateExpire - dateToday;
                    return timeSpan.Days;
                }
            }
        }
        /// <summary>
        /// Every assignment raises LicensingChanged, even when the value stays the same.
        /// </summary>
        public bool Iset
        {
            get => _iSet;
            private set
            {
                _iSet = value;
                LicensingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Set from the server's activation reply and parsed as a date by RemainingDays.
        /// </summary>
        public string LicenceExpire { get; set; }
        public string LicenceStart { get; set; }

        public Licence LicenceEntity { get; private set; }

        /// <summary>
        /// Disposes the injected HTTP client and logger as well, so this object owns them. Setting
        /// _disposed makes any later timer tick return before checking in.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _httpClient?.Dispose();
            _log?.Dispose();
            _licenceDailyCheck?.Dispose();
            DbClient?.Dispose();
        }

        /// <summary>
        /// With an unchanged key it only rechecks. With a new key it asks the server to deactivate
        /// the old key and ignores the answer. It then makes the new key active and stores it with
        /// the hash cleared, so CheckLicence cannot accept the record offline and must activate the
        /// new key with the server.
        /// </summary>
        public LicenceViewModel UpdateLicenceKey(string newKey)
        {
            if (ActiveLicenceKey == newKey)
            {
                _log.Event(LogEventLevel.Debug, "Licence Key Updated Key not Changed");
                return AsyncHelper.RunSync(CheckLicence);
            }

            _log.Event(LogEventLevel.Debug, "Licence Key Updated and changed Checking new key ");
            // Blocks on the deactivation; if the request throws, the InvalidOperationException
            // propagates and the active key stays unchanged.
            DeActivateLicence(ActiveLicenceKey, Sku, Domain).GetAwaiter().GetResult();
            _log.Event(LogEventLevel.Debug, "Old Key " + ActiveLicenceKey + " Deactivation Attempted ");
            ActiveLicenceKey = newKey;
            _log.Event(LogEventLevel.Debug, "Set ActiveKey to " + ActiveLicenceKey + " ");
            _log.Event(LogEventLevel.Debug, "Saving key to file " + ActiveLicenceKey + " ");
            var licenceModel = DbClient.Query(new QueryOptions { CustomWhere = $" Sku = '{Sku?.Replace("'", "''")}' and Domain = '{Domain?.Replace("'", "''")}' " }).FirstOrDefault();

            if (licenceModel != null)
            {
                licenceModel.LicenceKey = newKey;
                licenceModel.Hash = string.Empty;
                AsyncHelper.RunSync(() => DbClient.UpdateAsync(licenceModel));
            }

            _log.Event(LogEventLevel.Debug, "Checking Licence Key " + ActiveLicenceKey + " ");
            return AsyncHelper.RunSync(CheckLicence);
        }

        /// <summary>
        /// Sends the code_version action for a SKU and returns the first entry of the JSON array
        /// reply, or null when the reply is null or empty. Any failure is rethrown as
        /// InvalidOperationException that carries only the original message.
        /// </summary>
        public async Task<VersionViewModel> GetVersionInfoAsync(string productSku)
        {
            VersionViewModel jsonResponse = null;
            var data = new Dictionary<string, string>
            {
                {WOO_SL_ACTION, "code_version"},
                {PRODUCT_UNIQUE_ID, productSku}
            };

            try
            {
                var responseData = JsonConvert.DeserializeObject<IEnumerable<VersionViewModel>>(
                    await (await _httpClient.SendAsync(HttpHelpers.BuildHttpRequestMessage(_baseUri, data)))
                    .Content
                    .ReadAsStringAsync()
                    .ConfigureAwait(false), _jsonSerializerSettings
                )?.ToArray()?.FirstOrDefault();

                if (responseData != null)
                {
                    jsonResponse = responseData;
                }
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Related Method : GetVersionInfoAsync \n Error : " + exception.Message);
            }
            return jsonResponse;
        }

        /// <summary>
        /// Tries three sources and stops at the first success. First, a stored hash matching this
        /// domain is accepted with no server call and reported as never expiring. Next, the stored
        /// key is sent to the activate action, and then ActiveLicenceKey is sent the same way. A
        /// server success stores the returned hash for later offline checks and starts the daily
        /// check. Only the last step sets Iset to false on failure.
        /// </summary>
        public async Task<LicenceViewModel> CheckLicence()
        {
            _log.Event(LogEventLevel.Verbose, "CheckLicence()");

            // Rereads the record on every call, so a key or hash cleared by other methods is seen.
            LicenceEntity = DbClient.Query(new QueryOptions { CustomWhere = $" Sku = '{Sku?.Replace("'", "''")}' and Domain = '{Domain?.Replace("'", "''")}' " }).FirstOrDefault();

            var result = new LicenceViewModel();

            if (LicenceEntity != null)
            {
                if (!string.IsNullOrEmpty(LicenceEntity.Hash))
                {
                    // The expected hash depends only on the domain, not the key. This path leaves
                    // LicenceExpire unset and does not start the daily check.
                    if (CheckHash(Domain, LicenceEntity.Hash))
                    {
                        result.Hash = LicenceEntity.Hash;
                        result.Message = "Hash Check Successful";
                        result.StatusCode = "s205";
                        result.LicenceExpire = "Never";
                        result.LicenceStatus = $"Do Not Expire";
                        result.LicenceKey = LicenceEntity.LicenceKey;
                        Iset = true;
                        _log.Event(LogEventLevel.Verbose, "Hash used.");
                        return result;
                    }
                }

                if (!string.IsNullOrEmpty(LicenceEntity.LicenceKey))
                {
                    _log.Event(LogEventLevel.Verbose, "Using licence key from db persistent storage.");
                    result = await LicenceRequestAsync("activate", LicenceEntity.LicenceKey, Sku, Domain);

                    if (result.IsSuccess)
                    {
                        LicenceExpire = result.LicenceExpire;
                        LicenceStart = result.LicenceStart;
                        ActiveLicenceKey = LicenceEntity.LicenceKey;
                        result.LicenceKey = ActiveLicenceKey;
                        Iset = true;
                        // Storing the server's hash lets the first branch succeed without a
                        // network call next time.
                        LicenceEntity.Hash = result.Hash;
                        LicenceEntity.UpdatedAt = DateTime.Now;
                        await DbClient.UpdateAsync(LicenceEntity);
                        StartDailyCheck(ActiveLicenceKey);
                        _log.Event(LogEventLevel.Verbose, $"Activated via licence entity's licence key: {LicenceEntity.LicenceKey} ");
                        return result;
                    }
                }
            }

            // Reached when there is no record, when the hash and stored key are both empty or
            // unaccepted, or when the stored key was refused.
            _log.Event(LogEventLevel.Verbose, $"No entity found. Using ActiveLicenceKey field: {ActiveLicenceKey}.");

            result = await LicenceRequestAsync("activate", ActiveLicenceKey, Sku, Domain);

            if (result.IsSuccess)
            {
                LicenceExpire = result.LicenceExpire;
                LicenceStart = result.LicenceStart;

                result.LicenceKey = ActiveLicenceKey;
                Iset = true;

                // The accepted key is written back, so the next call succeeds through the
                // stored-key branch.
                if (LicenceEntity != null)
                {
                    LicenceEntity.LicenceKey = ActiveLicenceKey;
                    LicenceEntity.Hash = result.Hash;
                    LicenceEntity.UpdatedAt = DateTime.Now;
                    await DbClient.UpdateAsync(LicenceEntity);
                }
                StartDailyCheck(ActiveLicenceKey);
            }
            else
            {
                Iset = false;
            }

            return result;
        }

        /// <summary>
        /// Compares against the key-2 hash of hardwareId; a blank hardwareId makes Hash throw
        /// ArgumentException.
        /// </summary>
        public bool CheckHash(string hardwareId, string hash)
        {
            return hash == Hash(hardwareId, 2);
        }

        //Used to debug since Timers cant process while a breakpoint is set !!
        public void CheckNowTest()
        {
            // Runs the same handler a timer tick would, including its _disposed check.
            CheckNow(this, EventArgs.Empty);
        }

        protected virtual JsonSerializerSettings GetJsonSerializerSettings()
        {
            // Builds the settings once and returns the cached static instance on every later call.
            if (_jsonSerializerSettings != null) return _jsonSerializerSettings;
            _jsonSerializerSettings = new JsonSerializerSettings { ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() } };

            return _jsonSerializerSettings;
        }

        /// <summary>
        /// Computes an HMAC-SHA256 of the UTF-8 hardwareId, keyed with the ASCII bytes of the
        /// numbered key. The result is written as 64 lowercase hex characters and then
        /// Base64-encoded, giving an 88-character string. A blank id throws ArgumentException
        /// before the try, and any other error, such as an unknown key number, becomes
        /// InvalidOperationException.
        /// </summary>
        private string Hash(string hardwareId, int secretKeyNumber)
        {
            if (string.IsNullOrWhiteSpace(hardwareId)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(hardwareId));
            string hash;
            try
            {
                var key = _secretKeys[secretKeyNumber];
                var bytesPass = Encoding.ASCII.GetBytes(key);
                var bytesId = Encoding.UTF8.GetBytes(hardwareId);

                byte[] compoundHash;
                using (var hashAlgo = new System.Security.Cryptography.HMACSHA256(bytesPass))
                {
                    compoundHash = hashAlgo.ComputeHash(bytesId);
                }

                var strBuilder = new StringBuilder();

                foreach (var singleByte in compoundHash)
                {
                    strBuilder.Append(singleByte.ToString("x2"));
                }

                var combinedString = strBuilder.ToString();
                var stringBytes = Encoding.ASCII.GetBytes(combinedString);
                hash = Convert.ToBase64String(stringBytes);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Related Method : Hash \n Error : " + exception.Message);
            }

            return hash;
        }

        /// <summary>
        /// Returns false for an empty hardware id, and true when the key equals the key-3 hash of
        /// the id or when nSet is false. Otherwise it returns the success flag of a status-check
        /// request.
        /// </summary>
        private async Task<bool> CheckInAsync(bool nSet, string licenceKey, string hardwareId, string productId)
        {
            if (string.IsNullOrEmpty(hardwareId))
            {
                return false;
            }

            var hashKey = Hash(hardwareId, 3);

            if (licenceKey == hashKey)
            {
                //null_id
                return true;
            }

            if (!nSet)
            {
                return true;
            }

            var status = await LicenceRequestAsync("status-check", licenceKey, productId, hardwareId);

            return status.IsSuccess;
        }

        /// <summary>
        /// Sends the action, product id, domain and key as a request built by HttpHelpers, and
        /// returns the first object of the JSON array reply. It returns null when the reply
        /// deserialises to null or an empty list. Any HTTP or JSON exception is rethrown as
        /// InvalidOperationException with only the original message.
        /// </summary>
        private async Task<LicenceViewModel> LicenceRequestAsync(string action, string licenceKey, string productId, string domainId)
        {
            LicenceViewModel model = null;
            try
            {
                var data = new Dictionary<string, string>
                {
                    {WOO_SL_ACTION, action},
                    {PRODUCT_UNIQUE_ID, productId},
                    {DOMAIN, domainId},
                    {KEY, licenceKey}
                };

                var responseData = JsonConvert.DeserializeObject<List<LicenceViewModel>>(
                    await (await _httpClient.SendAsync(HttpHelpers.BuildHttpRequestMessage(_baseUri, data)).ConfigureAwait(false))
                    .Content
                    .ReadAsStringAsync()
                    .ConfigureAwait(false), _jsonSerializerSettings
                )?.FirstOrDefault();

                if (responseData != null)
                {
                    model = responseData;
                    return model;
                }
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Related Method : LicenceRequestAsync \n Error : " + exception.Message);
            }

            return model;
        }

        /// <summary>
        /// Keys containing "PERP" get no periodic check-ins. The checker is created once and
        /// reused, so later calls only re-enable one that StopDailyCheck paused.
        /// </summary>
        private void StartDailyCheck(string licenceKey)
        {
            if (licenceKey.Contains("PERP")) return;
            if (_licenceDailyCheck == null) CreateDailyCheck();
            _licenceDailyCheck?.Start();
        }

        private void CreateDailyCheck()
        {
            // Disposing any earlier checker keeps a single timer subscribed to this client's
            // CheckNow.
            _licenceDailyCheck?.Dispose();
            _licenceDailyCheck = new LicenceDailyCheck();
            _licenceDailyCheck.CheckNow += CheckNow;
        }

        /// <summary>
        /// Handles each timer tick. A NullId key needs nothing. A server success resets FailedDays.
        /// A refused DEMO key expires the demo, and any other refusal disables the licence. When
        /// there is no usable reply, the failure is counted as the DbError branch below describes.
        /// </summary>
        private async void CheckNow(object sender, EventArgs e)
        {
            _log.Event(LogEventLevel.Verbose, "Daily Check in Start ");

            if (_disposed)
            {
                // No need to carry out a checkin because the parent instance has been disposed of.
                return;
            }

            // Domain serves as the hardware id and Sku as the product id for the status check.
            var checkInResult = await CheckInFull(ActiveLicenceKey, Domain, Sku);

            switch (checkInResult.CheckType)
            {
                // null_id
                // No need to carry out a checkin.
                case CheckInFullRequestType.NullId:
                    _log.Event(LogEventLevel.Verbose, "Daily Check in Successful");
                    break;
                // Server
                case CheckInFullRequestType.WooServer:
                    if (checkInResult.IsSuccess)
                    {
                        _log.Event(LogEventLevel.Verbose, "Daily Check in Successful - Server Checkin Successful");
                        if (FailedDays > 0)
                        {
                            FailedDays = 0;
                            _log.Event(LogEventLevel.Verbose, "Daily Check in Successful - Reset Failed Checkin Counter");
                        }
                    }
                    else
                    {
                        // Keys containing DEMO are treated as trial keys when the server refuses
                        // them.
                        if (ActiveLicenceKey.Contains("DEMO"))
                        {
                            _log.Event(LogEventLevel.Debug, $"Demo Licence Expired for {ActiveLicenceKey}");
                            Console.WriteLine($"Demo Licence Expired for {ActiveLicenceKey}");
                            var licenceModel = DbClient.Query(new QueryOptions { CustomWhere = $" Sku = '{Sku?.Replace("'", "''")}' and Domain = '{Domain?.Replace("'", "''")}' " }).FirstOrDefault();
                            if (licenceModel != null)
                            {
                                licenceModel.Hash = string.Empty;
                                AsyncHelper.RunSync(() => DbClient.UpdateAsync(licenceModel));
                            }

                            // With the hash cleared and the active key emptied, the following
                            // CheckLicence needs a server activation of the stored key to stay
                            // licensed.
                            ActiveLicenceKey = string.Empty;
                            StopDailyCheck();
                            await CheckLicence();
                            OnLicenceDemoExpired();
                        }
                        else
                        {
                            _log.Event(LogEventLevel.Verbose, "Licence Server Checkin Responded Licence Expired or Deactivated ");
                            DisableLicence();
                        }
                    }

                    break;
                // DB
                case CheckInFullRequestType.DbError:
                    // PERP keys only count failures and are never disabled here. For other keys
                    // with GRACE_PERIOD 7, consecutive failures one to seven raise FailedDays from
                    // 0 to 7 and raise CheckInFailed, and the eighth disables the licence.
                    if (ActiveLicenceKey.Contains("PERP"))
                    {
                        _log.Event(LogEventLevel.Debug, $"PERP Licence Check In Failed for {FailedDays} ");
                        FailedDays++;
                        OnLicenceCheckInFailed();
                    }
                    else if (FailedDays >= GRACE_PERIOD)
                    {
                        DisableLicence();
                    }
                    else
                    {
                        _log.Event(LogEventLevel.Debug, $"Licence Check In Failed for {FailedDays} ");
                        FailedDays++;
                        OnLicenceCheckInFailed();
                    }

                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Clears the key and hash in the stored row and in LicenceEntity, empties ActiveLicenceKey
        /// and stops check-ins. It then reruns CheckLicence, which sets Iset from the server's
        /// answer with no stored key or hash.
        /// </summary>
        private void DisableLicence()
        {
            _log.Event(LogEventLevel.Debug, $"Licence Expired {ActiveLicenceKey} Clearing Key");
            var licenceModel = DbClient.Query(new QueryOptions { CustomWhere = $" Sku = '{Sku?.Replace("'", "''")}' and Domain = '{Domain?.Replace("'", "''")}' " }).FirstOrDefault();
            if (licenceModel != null)
            {
                licenceModel.Hash = string.Empty;
                licenceModel.LicenceKey = string.Empty;

                LicenceEntity.Hash = string.Empty;
                LicenceEntity.LicenceKey = string.Empty;

                AsyncHelper.RunSync(() => DbClient.UpdateAsync(licenceModel));
            }

            ActiveLicenceKey = string.Empty;
            StopDailyCheck();
            AsyncHelper.RunSync(CheckLicence);
        }

        private void OnLicenceDemoExpired()
        {
            DemoExpired?.Invoke(this, EventArgs.Empty);
        }

        private void OnLicenceCheckInFailed()
        {
            CheckInFailed?.Invoke(this, EventArgs.Empty);
        }

        private void StopDailyCheck()
        {
            _licenceDailyCheck?.Stop();
        }

        [Obsolete]
        private async Task<LicenceViewModel> ActivateLicence(string licenceKey, string sku, string domain)
        {
            var licenceViewModel = new LicenceViewModel();

            var licenceModel = DbClient.Query(new QueryOptions { CustomWhere = $" Sku = '{Sku?.Replace("'", "''")}' and Domain = '{Domain?.Replace("'", "''")}' " }).FirstOrDefault();
            // Accepts a PERP key locally when the stored hash matches the domain, reporting status
            // HASH; every other case goes to the activate action.
            if (licenceKey.Contains("PERP") && licenceModel?.Hash != null && CheckHash(domain, licenceModel.Hash))
            {
                ActiveLicenceKey = licenceModel.LicenceKey;
                licenceViewModel.Hash = licenceModel.Hash;
                licenceViewModel.Message = "Hash Check Successful";
                licenceViewModel.StatusCode = "HASH";
                licenceViewModel.LicenceExpire = "Never";
                return licenceViewModel;
            }
            var queryModel = await LicenceRequestAsync("activate", licenceKey, sku, domain);
            return queryModel;
        }

        /// <summary>
        /// Sends the deactivate action and returns the server's success flag.
        /// </summary>
        private async Task<bool> DeActivateLicence(string licenceKey, string productId, string domainId)
        {
            var viewModel = await LicenceRequestAsync("deactivate", licenceKey, productId, domainId);
            var result = viewModel.IsSuccess;
            return result;
        }

        /// <summary>
        /// Classifies one check-in. An empty hardware id gives an unsuccessful result with
        /// CheckType left at its default. A key equal to the key-3 hash of the hardware id is
        /// NullId and skips the server. A parsed reply is the server case with its success flag. A
        /// null reply or any exception is DbError, which CheckNow counts against the grace period.
        /// </summary>
        private async Task<CheckInFullResult> CheckInFull(string licenceKey, string hardwareId, string productId)
        {
            var checkInResult = new CheckInFullResult();

            if (string.IsNullOrEmpty(hardwareId))
            {
                checkInResult.IsSuccess = false;
                return checkInResult;
            }

            var hashedId = Hash(hardwareId, 3);

            // Check whether licence key is dev null_id and skip checkin if it is.
            if (licenceKey == hashedId)
            {
                checkInResult.IsSuccess = true;
                checkInResult.CheckType = CheckInFullRequestType.NullId;
                return checkInResult;
            }

            try
            {
                var licenceViewModel = await LicenceRequestAsync("status-check", licenceKey, productId, hardwareId);
                checkInResult.LicenceViewModel = licenceViewModel;

                if (licenceViewModel != null)
                {
                    checkInResult.IsSuccess = licenceViewModel.IsSuccess;
                    checkInResult.CheckType = CheckInFullRequestType.WooServer;
                }
                else
                {
                    checkInResult.CheckType = CheckInFullRequestType.DbError;
                }
            }
            catch (Exception)
            {
                checkInResult.CheckType = CheckInFullRequestType.DbError;
            }

            return checkInResult;
        }
    }
}
