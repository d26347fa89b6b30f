namespace Sellevan.Crestron.Cws
{
    using System;
    using System.Collections.Generic;
    using global::Crestron.SimplSharp;
    using global::Crestron.SimplSharp.WebScripting;
    using Sellevan.Cws;
    using Sellevan.Cws.Interfaces;
    using Sellevan.Logging.Abstractions;

    /// <summary>
    /// Provides a Sellevan.Cws.Interfaces.ICwsController implementation using Crestron CWS libraries
    /// </summary>
    public class CwsController : ICwsController
    {
        /// <summary>
        /// Prefix for messages sent to the processor error log, kept apart from the injected
        /// logger's context.
        /// </summary>
        private const string LogHeader = "[SELLEVAN CWS] ";
        private readonly ILog _log;
        /// <summary>
        /// Checked in registration order by the request handler, so the first pattern that matches
        /// wins when two overlap.
        /// </summary>
        private readonly List<RouteHandler> _routeHandlers;
        private readonly HttpCwsServer cwsServer;
        public string _cwsPath;
        /// <summary>
        /// Created here but never entered by any method of this class.
        /// </summary>
        private readonly CCriticalSection cwsServerLock = new CCriticalSection();

        /// <summary>
        /// The same path is used for the CWS server, for stripping incoming request paths and for
        /// building the base URLs.
        /// </summary>
        public CwsController(string cwsPath, Sellevan.Logging.Abstractions.ILog log)
        {
            _log = log.ForContext("CwsController");
            _cwsPath = cwsPath;
            this.cwsServer = new HttpCwsServer(cwsPath);
            _routeHandlers = new List<RouteHandler>();
        }

        /// <summary>
        /// Provides the base url of this server for use in redirection with Dns name 
        /// </summary>
        public string BaseUrlDns
        {
            get
            {

                // Both address properties read the LAN adapter only, so an address on any other
                // adapter is never reported.
                var id = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);
                var HostName = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_HOSTNAME, id);
                var Domain = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_DOMAIN_NAME, id);
                var PortNumber = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CWS_PORT, id);
                return $"http://{HostName}{(Domain.Length > 0 ? "." + Domain : "")}{(PortNumber == "80" ? "" : ":" + PortNumber)}/cws{(_cwsPath.StartsWith(("/")) ? _cwsPath : "/" + _cwsPath)}/";
            }
        }

        /// <summary>
        /// Provides the base url of this server for use in redirection with IP address
        /// </summary>
        public string BaseUrlIp
        {
            get
            {
                var id = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);
                var HostName = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS, id);
                var PortNumber = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CWS_PORT, id);
                // get current ip address an port number 
                return $"http://{HostName}{(PortNumber == "80" ? "" : ":" + PortNumber)}/cws{(_cwsPath.StartsWith(("/")) ? _cwsPath : "/" + _cwsPath)}/";
            }
        }
        /// <summary>
        /// Each call adds another request handler and another stop handler, so calling this more
        /// than once answers every request more than once.
        /// </summary>
        public void Start()
        {
            cwsServer.Register();
            _log.Event(LogEventLevel.Information, "HttpCwsServer Started for path: " + this._cwsPath);

            // Reading both base URLs here queries the Ethernet parameters at start-up, so adapter
            // problems show up in the log early.
            _log.Event(LogEventLevel.Information, "Base URL: " + this.BaseUrlDns);
            _log.Event(LogEventLevel.Information, "Base URL: " + this.BaseUrlIp);

            ErrorLog.Notice(LogHeader + "Starting CWS API Server {0} ", _cwsPath);
            cwsServer.ReceivedRequestEvent += (object sender, HttpCwsRequestEventArgs args) =>
            {
                _log.Event(LogEventLevel.Information, "Incoming http request from " + args.Context.Request.UserHostAddress + " " + args.Context.Request.UserHostName);
                _log.Event(LogEventLevel.Information, "Request AbsolutePath: " + args.Context.Request.Url.AbsolutePath);
                _log.Event(LogEventLevel.Information, "Request AbsoluteUri: " + args.Context.Request.Url.AbsoluteUri);
                _log.Event(LogEventLevel.Information, "Request PhysicalPath: " + args.Context.Request.PhysicalPath);
                _log.Event(LogEventLevel.Information, "Request PathAndQuery: " + args.Context.Request.Url.PathAndQuery);
                _log.Event(LogEventLevel.Information, "Request Query: " + args.Context.Request.Url.Query);
                _log.Event(LogEventLevel.Information, "Request Path: " + args.Context.Request.Path);
                _log.Event(LogEventLevel.Information, "Request Method: " + args.Context.Request.HttpMethod);

                //Ensure CWS Global Headers are set
                try
                {
                    // Added before the method check so preflight replies and routed replies both
                    // carry the wildcard origin.
                    args.Context.Response.Headers.Add("Access-Control-Allow-Origin", "*");

                    // Preflight requests are answered here and never reach the route handlers.
                    if (args.Context.Request.HttpMethod == "OPTIONS")
                    {
                        args.Context.Response.StatusCode = 200;

                        // << This is typically used when the client is a web app and is looking for server support for the specific headers it wants to send. As part of the response it will include an additional access-control header such as Access-Control-Allow-Headers or Access-Control-Allow-Methods. 
                        // << These headers tell the client which HTTP methods and headers are supported by the resource in question. If the methods and headers requested for the subsequent actual request (see below) are not supported by the server, 
                        // << the actual request will not be made. Typically the user will need to refresh the page to re-trigger a new pre-flight request. 
                        args.Context.Response.Headers.Add("Access-Control-Allow-Methods", "GET, HEAD, POST, PUT, DELETE, CONNECT, OPTIONS, TRACE, PATCH");
                        args.Context.Response.Headers.Add("Access-Control-Allow-Headers", "headers,body,authorization,Set-Cookie,Content-Type,Access-Control-Allow-Origin,Access-Control-Allow-Methods,Access-Control-Allow-Headers,X-Frame-Options,X-Content-Type-Options,X-XSS-Protection,Cache-Control,Pragma,Strict-Transport-Security,Content-Security-Policy,Date,Server, X-LC-Authorization");
                        args.Context.Response.Headers.Add("Access-Control-Expose-Headers", "headers,Set-Cookie, Content-Type, Access-Control-Allow-Origin, Access-Control-Allow-Methods, Access-Control-Allow-Headers, X-Frame-Options, X-Content-Type-Options, X-XSS-Protection, Cache-Control, Pragma, Strict-Transport-Security, Content-Security-Policy, Date, Server, X-LC-Authorization");
                        // Lets browsers cache this preflight answer for 600 seconds before asking
                        // again.
                        args.Context.Response.Headers.Add("Access-Control-Max-Age", "600");

                        args.Context.Response.Write(string.Empty, true);
                    }
                    else
                    {
                        // Only the leading CWS path is removed, so a route segment equal to that
                        // path stays. With path "api", "/api/rooms/api/" becomes "rooms/api".
                        string requestPath = args.Context.Request.Path.TrimStart('/');
                        if (requestPath.StartsWith(_cwsPath.Trim('/'))) requestPath = requestPath.Substring(_cwsPath.Trim('/').Length);
                        requestPath = requestPath.Trim(('/'));
                        _log.Event(LogEventLevel.Information, "RequestPath: " + requestPath);

                        foreach (RouteHandler handler in _routeHandlers)
                        {
                            _log.Event(LogEventLevel.Information, "Handler : " + handler.Url);
                            _log.Event(LogEventLevel.Information, $"Handler regex: {handler.RoutePattern}");
                            System.Text.RegularExpressions.Match match = handler.RoutePattern.Match(requestPath);

                            if (match.Success)
                            {
                                _log.Event(LogEventLevel.Information, "Route Match Found");
                                _log.Event(LogEventLevel.Information, args.Context.Request.HttpMethod);
                                // The wrappers are built only on a match, and the Match object
                                // goes with the request so the handler can read its captured
                                // groups.
                                IHttpCwsRequest request = new CwsRequest(args.Context);
                                IHttpCwsResponse response = new CwsResponse(args.Context);
                                request.match = match;
                                handler.Handler.Invoke(request, response);
                                // Stops at the first match so a request is never passed to two
                                // handlers.
                                return;
                            }
                        }
                        // No pattern matched: the client gets a not-found page instead of waiting.
                        HandleError(args.Context, 404, "Not Found", System.Net.WebUtility.HtmlEncode(requestPath) + " not found");
                    }
                   
                }
                catch (Exception ex)
                {
                    // The details go to the log only; the client gets a plain error page.
                    _log.Exception(ex, "Request failed: " + args.Context.Request.Path);
                    HandleError(args.Context, 500, "Server Error", "The request could not be completed.");
                }
            };

            // Disposes the server when the program stops, so a running server is released without
            // an explicit Stop call.
            CrestronEnvironment.ProgramStatusEventHandler += type =>
            {
                if (type == eProgramStatusEventType.Stopping)
                    cwsServer.Dispose();
            };
        }
        public void Stop()
        {
            cwsServer.Dispose();
        }

        /// <summary>
        /// The URL is kept twice: once for the pattern match done in this class and once as a CWS
        /// route, so the server passes matching requests to the request event.
        /// </summary>
        public void RegisterHandler(string url, Action<IHttpCwsRequest, IHttpCwsResponse> handler)
        {

            var routehandler = new RouteHandler(url, handler);
            _routeHandlers.Add(routehandler);

            HttpCwsRoute route = new HttpCwsRoute(url);
            cwsServer.AddRoute(route);

        }
        protected virtual void HandleError(HttpCwsContext context, int statusCode, string status, string customMessage)
        {
            // Both the body and the headers are cleared, so the wildcard origin header added
            // earlier is removed from the error page.
            context.Response.Clear();
            context.Response.ClearHeaders();

            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = status;

            var errormessage = $"<H1>Error {statusCode} <span>{status}</span></H1><P>{customMessage}</P>";

            // The second argument marks the response as finished, so nothing can be written after
            // the error page.
            context.Response.Write(errormessage, true);
        }
    }
}
