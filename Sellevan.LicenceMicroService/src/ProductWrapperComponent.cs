/*
 * Exposes licence and logging control over HTTP routes for one product instance, using a
 * LicencingServerClient and an ILog. The constructor registers eight routes on the base component.
 * Once per process, under a static lock, it hands the bundled web component to a version checker
 * that may unpack or update it. Licence routes read or change the key through Client and wrap
 * results in JsendResponse envelopes, and the summary route gathers client state into a
 * LicenceSummary. Logging routes switch the logger between a Debug level with sinks enabled and a
 * Quiet level, and a LogTimer can end a timed logging window by calling StopLogging from its own
 * callback.
 */
using System;
using Sellevan.Licencing.Common.Models;
using System.IO;
using BaseComponent;
using Sellevan.Core.IO;
using Sellevan.Core.Utils;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.FileSystem.Abstractions;
using Sellevan.FileSystem.Crestron.Core;
using Sellevan.Logging.Abstractions;
using Sellevan.LicencingServer.Client;
using WelvoLio.ViewModels;
using Newtonsoft.Json;

namespace Sellevan.LicenceMicroService
{

    /// <summary>
    /// License Web Component allows to read write and register licenses.
    /// </summary>
    public class ProductWrapperComponent : SellevanApiComponent
    {
        /// <summary>
        /// Static, so it is shared by all instances in the process. It is set after the first
        /// install attempt whether that attempt succeeded or threw, so later constructors do not
        /// try again.
        /// </summary>
        private static bool _htmlComponentProductWrapperInstalled;
        /// <summary>
        /// Guards the check-then-set of the install flag so that two instances built at the same
        /// time do not both run the extraction.
        /// </summary>
        private static readonly object _installLock = new object();
        /// <summary>
        /// Static and overwritten by every constructor, so the most recently built instance decides
        /// the platform branch for all instances, including the static helpers below.
        /// </summary>
        private static bool _targetIsCrestron;
        private readonly ILog _log;
        /// <summary>
        /// One-shot timer owned by this instance. Its Elapsed event is wired to LogTimerOnElapsed
        /// in the constructor, and each new StartTimer call replaces any countdown already running.
        /// </summary>
        private readonly LogTimer _logTimer;
        /// <summary>
        /// Reported as InstanceId in the summary response.
        /// </summary>
        private readonly string _productInstanceId;
        /// <summary>
        /// The same object passed to the constructor is placed into every summary by reference, so
        /// entries added to its ComponentList later appear in later responses.
        /// </summary>
        private readonly ProductWebComponents _productWebComponents;
        /// <summary>
        /// Gets the value of client.
        /// </summary>
        protected readonly LicencingServerClient Client;
        /// <summary>
        /// Reported unchanged as LoadedVersion in the summary.
        /// </summary>
        private readonly string _version;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductWrapperComponent"/> class.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="componentInstanceId">Component instance id.</param>
        /// <param name="client">Licencing Server Client.</param>
        /// <param name="cwsController">interface for cws http handle.</param>
        /// <param name="httpClient">http client file components.</param>
        /// <param name="log">ilog interface.</param>
        /// <param name="productWebComponents">list interface for product to show on res api web page.</param>
        /// <param name="componentLoadDir">directory to cws controller load.</param>
        /// <param name="assetLoadDir">directory for cws http server to serve web pages.</param>
        /// <param name="version">version number from assembly.</param>
        /// <param name="targetIsCrestron">optional if target if crestron default is true.</param>
                public ProductWrapperComponent(string instanceId, string componentInstanceId, LicencingServerClient client,
            ICwsController cwsController, IHttpClient httpClient, ILog log, ProductWebComponents productWebComponents,
            string componentLoadDir, string assetLoadDir, string version, bool targetIsCrestron = true)
            : base(componentInstanceId, "SELLEVAN.ProductWrapper", cwsController)
        {
            _version = version;
            _targetIsCrestron = targetIsCrestron;
            _productWebComponents = productWebComponents;
            _productInstanceId = instanceId;
            // StartLogging and StopLogging change the level and sinks of this contextual logger,
            // not of the logger that was passed in.
            _log = log.ForContext(nameof(ProductWrapperComponent));
            Client = client;
            _logTimer = new LogTimer();
            // Subscribed in the constructor, so a countdown started later by LogPeriod reaches
            // StopLogging when it expires.
            _logTimer.Elapsed += LogTimerOnElapsed;

            // Most handlers check the HTTP method themselves. KeyHandler and SummaryHandler answer
            // any method.
            AddComponentRoute("licence/summary", SummaryHandler);
            AddComponentRoute("licence/key", KeyHandler);
            AddComponentRoute("licence/deactivate", DeactivateHandler);
            AddComponentRoute("lcdlog", LogHandler);
            AddComponentRoute("lcdlog/start", StartLoggingHandler);
            AddComponentRoute("lcdlog/stop", StopLoggingHandler);
            AddComponentRoute("lcdlog/period/cancel", LogPeriodCancel);
            // The {Hours} placeholder becomes the named group Hours, which LogPeriod reads from
            // request.match.
            AddComponentRoute("lcdlog/period/{Hours}", LogPeriod);
            lock (_installLock)
            {
                // Only the first instance constructed in the process enters this block. The flag
                // is set below even when the install throws.
                if (!_htmlComponentProductWrapperInstalled)
                {
                    try
                    {
                        _log.Event(LogEventLevel.Information, "Installing uploader Component ");

                        var embeddedWebComponentDir = "Sellevan.LicenceMicroService.WebComponent";
                        // For example, componentLoadDir "load" gives
                        // load/Components/SELLEVAN.ProductWrapper, and assetLoadDir "web" gives
                        // web/assets/SELLEVAN.ProductWrapper, joined with the platform's
                        // separator.
                        var webComponentDir = Path.Combine(componentLoadDir, "Components", "SELLEVAN.ProductWrapper");
                        var assetsDir = Path.Combine(assetLoadDir, "assets", "SELLEVAN.ProductWrapper");

                        _log.Event(LogEventLevel.Information, "WebComponent Dirs " + webComponentDir);
                        _log.Event(LogEventLevel.Information, "Assets   Dirs " + assetsDir);

                        // CreateDirectory does nothing when the directory already exists, so these
                        // steps succeed on repeated runs.
                        Directory.CreateDirectory(webComponentDir);
                        Directory.CreateDirectory(assetsDir);

                        var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                        IAsyncFileSystem fileSystem = new LocalFileSystemFactory().CreateAsyncFileSystem();
                        // Loader over resources embedded in this assembly. It is handed to the
                        // version checker together with the embedded component name above.
                        IResourceLoader resourceLoader = new ManifestResourceLoader(executingAssembly);
                        ICompressedFileExtractor extractor = new ZipCompressedFileExtractor(new ZipFileReader(), fileSystem, _log);
                        IComponentClient componentClient = new ComponentClient(httpClient, "https://webcomponents.example/DeathStarLaser/", extractor, _log);
                        // RunSync blocks the constructor until CheckAndUpdateVersionAsync
                        // completes. Any exception it raises ends in the catch below.
                        AsyncHelper.RunSync(() => ComponentVersionChecker.CheckAndUpdateVersionAsync(embeddedWebComponentDir, webComponentDir, assetsDir, "SELLEVAN.ProductWrapper", resourceLoader, componentClient, fileSystem, extractor, _log));
                    }
                    catch (Exception exception)
                    {
                        // Failures go to the Crestron error log on that target or to the console
                        // elsewhere, then to _log. They are not rethrown, so construction still
                        // completes.
                        if (_targetIsCrestron)
                        {
                            Crestron.SimplSharp.ErrorLog.Error("Error Unpacking Component " + exception.Message);
                        }
                        else
                        {
                            Console.WriteLine("Error Unpacking Component " + exception.Message);
                        }
                        _log.Exception(exception, "Error Unpacking Component ");
                    }
                    _htmlComponentProductWrapperInstalled = true;
                }
            }
         }

        /// <summary>
        /// Runs on the timer's callback thread when the countdown started by LogPeriod ends. It
        /// only turns logging off and leaves the timer object in place.
        /// </summary>
        private void LogTimerOnElapsed(object sender, EventArgs e)
        {
            _log.Event(LogEventLevel.Debug, "Log Timer Expired stopping log now.");
            StopLogging();
        }
        /// <summary>
        /// Mutes console and debug output but leaves the Cws sink enabled. The Quiet level set here
        /// is what a GET on lcdlog then reports.
        /// </summary>
        private void StopLogging()
        {
            _log.Event(LogEventLevel.Debug, "Log Disabled From Product Wrapper");
            _log.LogLevel = LogEventLevel.Quiet;
            _log.SetCondition(SinkConditionType.Console, false);
            _log.SetCondition(SinkConditionType.Debug, false);
            _log.SetCondition(SinkConditionType.Cws, true);
        }
        private void StopLoggingHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (request.HttpMethod == "POST")
            {
                // Logging is turned off first, then any pending countdown is disposed so it cannot
                // fire later and repeat the stop.
                StopLogging(); //kill logging.
                _logTimer.StopTimer();
                response.SetStatusCode(200);
                response.SetContentType("application/json");
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.success,
                    Data = "Sellevan Log Stopped",
                }, Formatting.Indented));
                return;
            }
            response.UnsupportedMethodError(request.HttpMethod);
        }
        /// <summary>
        /// Starts logging with no time limit. A countdown already running from LogPeriod is left in
        /// place and still turns logging off when it expires.
        /// </summary>
        private void StartLoggingHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (request.HttpMethod == "POST")
            {
                StartLogging();
                response.SetStatusCode(200);
                response.SetContentType("application/json");
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.success,
                    Data = "Sellevan Log Started",
                }, Formatting.Indented));
                return;
            }
            response.UnsupportedMethodError(request.HttpMethod);
        }

        /// <summary>
        /// Start logging.
        /// </summary>
        private void StartLogging()
        {
            _log.LogLevel = LogEventLevel.Debug; //0
            _log.Event(LogEventLevel.Debug, "Log Enabled From Product Wrapper");
            // The console sink is enabled only off the Crestron target. On Crestron its current
            // setting is left unchanged.
            if (_targetIsCrestron == false)
            {
                _log.SetCondition(SinkConditionType.Console, true);
            }
            _log.SetCondition(SinkConditionType.Debug, true);
            _log.SetCondition(SinkConditionType.Cws, true);
        }

        private void LogPeriodCancel(IHttpCwsRequest request, IHttpCwsResponse response)
        {

            if (request.HttpMethod == "POST")
            {
                // The Debug event is written before StopLogging drops the level to Quiet, so it
                // can still reach the sinks.
                _log.Event(LogEventLevel.Debug, "Log Timer Cancelled stopping log now.");
                StopLogging();
                _logTimer.StopTimer();
                response.SetStatusCode(200);
                response.SetContentType("application/json");
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.success,
                    Data = $"Log Timer Cancelled stopping log now."
                }, Formatting.Indented));
                return;
            }
            response.UnsupportedMethodError(request.HttpMethod);
        }
        private void LogPeriod(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // The Hours group is read before the method check but is parsed only for POST.
            var hours = request.match.Groups["Hours"].Value;

            if (request.HttpMethod == "POST")
            {
                // double.TryParse with no culture argument uses the current culture, so the
                // decimal separator depends on the host. A parse failure returns a JSON error
                // without changing logging or the timer.
                if (!double.TryParse(hours, out double period))
                {
                    response.JsonError(request.HttpMethod);
                    return;
                }
                // Logging is enabled before the countdown starts. StartTimer converts hours to
                // milliseconds, for example 1.5 × 3,600,000 = 5,400,000 ms, and restarts any
                // existing countdown.
                StartLogging();
                var msg = $"Started Log Timer will Stop logging in {hours} hours";
                _log.Event(LogEventLevel.Debug, msg);
                _logTimer.StartTimer(period);
                response.SetStatusCode(200);
                response.SetContentType("application/json");
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.success,
                    Data = msg
                }, Formatting.Indented));
                return;
            }
            response.UnsupportedMethodError(request.HttpMethod);
        }
        private void LogHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            switch (request.HttpMethod)
            {
                case "GET":
                    // Enabled carries the current LogEventLevel, serialized by name.
                    // LogTimerRunning is true while a Timer object exists, which stays true after
                    // an expiry until the stop or cancel route disposes it.
                    var logresult = new SellevanLogViewModel() {Enabled = _log.LogLevel, LogTimerRunning = _logTimer.IsRunning};
                    response.SetStatusCode(200);
                    response.SetContentType("application/json");
                    response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.success,
                        Data = logresult,
                    }, Formatting.Indented));
                    break;
                // POST is accepted, and nothing is set on the response here.
                case "POST":
                    break;
                default:
                    response.UnsupportedMethodError(request.HttpMethod);
                    break;
            }
        }
        /// <summary>
        /// Off the Crestron target this returns the fixed room id "1".
        /// </summary>
        private static string RoomId()
        {
            return _targetIsCrestron ? Crestron.SimplSharp.InitialParametersClass.RoomId : "1";
        }
        private bool DeviceIsServer()
        {
            // Always false off the Crestron target. On Crestron it is true only when the device
            // platform is Server.
            return _targetIsCrestron && Crestron.SimplSharp.CrestronEnvironment.DevicePlatform == Crestron.SimplSharp.eDevicePlatform.Server;
        }
        private static string GetApplicationRootDirectory()
        {
            // Uses the Crestron application root on that target, and otherwise the process's
            // current working directory.
            return _targetIsCrestron ? Crestron.SimplSharp.CrestronIO.Directory.GetApplicationRootDirectory() : Directory.GetCurrentDirectory();
        }
        private static void CreateDirectoryIfDoesntExist(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }

        private void DeactivateHandler(IHttpCwsRequest request, IHttpCwsResponse Response)
        {
            if (request.HttpMethod == "POST")
            {
                try
                {
                    // The active key is cleared by sending an empty key. A null result makes
                    // ConvertResponse throw, which also ends in the 500 branch. On success the
                    // reply carries a fixed message, not the server's response.
                    var result = Client.UpdateLicenceKey(string.Empty);
                    var deactivateResult = ConvertResponse(result);
                    Response.SetStatusCode(200);
                    Response.SetContentType("application/json");
                    Response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.success,
                        Data = "Deactivation Successful Licence key Cleared",
                    }, Formatting.Indented));
                }
                catch (Exception e)
                {
                    Response.SetStatusCode(500);
                    Response.SetContentType("application/json");
                    Response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                    {
                        Status = ApiStatus.fail,
                        Data = e.Message,
                    }, Formatting.Indented));
                }
            }
            else
            {
                Response.UnsupportedMethodError(request.HttpMethod);
            }
        }
        private void KeyHandler(IHttpCwsRequest Request, IHttpCwsResponse Response)
        {
            try
            {
                // The body must be JSON such as {"licencekey":"..."}. A JSON null body gives a
                // null data object, so null is passed to UpdateLicenceKey.
                var data = JsonConvert.DeserializeObject<LicenceKeyJson>(Request.GetContents());
                var result = Client.UpdateLicenceKey(data?.LicenceKey);
                Response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.success,
                    Data = ConvertResponse(result),
                }, Formatting.Indented));
            }
            catch (JsonSerializationException jsonE)
            {
                // The more specific JsonSerializationException clause must come before the general
                // Exception clause. Both end in Response.Error.
                Response.Error(jsonE);
            }
            catch (Exception e)
            {
                Response.Error(e);
            }
        }
        /// <summary>
        /// Copies seven fields from the client's LicenceViewModel so the reply also exposes
        /// IsSuccess. For example, StatusCode s101 with LicenceStatus "active" gives true, and s101
        /// with "expired" gives false.
        /// </summary>
        private LicenceResponseViewModel ConvertResponse(LicenceViewModel result)
        {
            return new LicenceResponseViewModel()
            {
                Message = result.Message,
                Status = result.Status,
                StatusCode = result.StatusCode,
                LicenceExpire = result.LicenceExpire,
                LicenceStart =  result.LicenceStart,
                LicenceKey = result.LicenceKey,
                LicenceStatus = result.LicenceStatus
            };
        }
        private void SummaryHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            var result = new VersionViewModel();
            LicenceSummary summary;
            try
            {
                // Blocks on the async version lookup for the client's Sku. If it throws, the error
                // is logged and result keeps the VersionViewModel created above, so the summary is
                // still returned.
                result = Client.GetVersionInfoAsync(Client.Sku).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                _log?.Exception(e, "Summary Handler Exception");

            }
            // Pset needs a key containing the case-sensitive text PERP and also Iset, while
            // DemoActive needs DEMO in the key. A null key makes both false through the == true
            // comparison. Magic, DaysSinceLastCheckIn, LicenceWarning and LicenceType are always
            // sent as false or 0.
            summary = new LicenceSummary
            {
                Magic = false,
                Pset = Client.ActiveLicenceKey?.Contains("PERP") == true && Client.Iset,
                DaysSinceLastCheckIn = 0,
                LicenceWarning = 0,
                DaysUntilLicenceExpire = Client?.RemainingDays ?? 0,
                DemoActive = Client?.ActiveLicenceKey?.Contains("DEMO") == true,
                LicenceType = 0,
                InstanceId = _productInstanceId,
                ProductId = Client?.Sku,
                Iset = Client?.Iset ?? false,
                LicenceKey = Client?.ActiveLicenceKey,
                ProductData = result?.Message,
                LoadedVersion = _version,
                ProductWebComponents = _productWebComponents,
                LicenceExpire = Client?.LicenceExpire,
                LicenceStart =  Client?.LicenceStart
            };
            // Status and content type are set first. A serialization failure in any nested object
            // is then passed to response.Error instead of escaping the handler.
            response.SetStatusCode(200);
            response.SetContentType("application/json");
            try
            {
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = ApiStatus.success,
                    Data = summary
                }, Formatting.Indented));
            }
            catch (Exception e)
            {
                response.Error(e);
            }

        }
    }
}
