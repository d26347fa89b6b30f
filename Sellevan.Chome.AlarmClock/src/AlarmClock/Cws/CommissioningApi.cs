/*
 * Maps URL paths under a prefix to ICommissioningHost calls, with one registered handler per path.
 * Each handler picks the delegate for the request's HTTP method and runs it. Route bodies are read
 * as JSON, and route ids or numbers come from the match's named groups. The result is wrapped in a
 * JsendResponse. The status code comes only from whether the result is a refused
 * CommissioningActionResult.
 */
using System;
using Newtonsoft.Json;
using Sellevan.AlarmClock.Engine.Model;
using Sellevan.Chome.AlarmClock.Commissioning;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;

namespace Sellevan.Chome.AlarmClock.Cws
{
    /// <summary>
    /// Publishes ICommissioningHost as the setup app's HTTP API under the given prefix of a CWS
    /// controller. Every reply is a {status, data} envelope; a refused action answers "fail" with
    /// HTTP 400, a wrong method the 405 page and an unreadable body the JSON error page.
    /// </summary>
    public class CommissioningApi
    {
        private readonly ICommissioningHost _host;
        private readonly ICwsController _cws;
        private readonly string _prefix;

        public CommissioningApi(ICwsController cws, ICommissioningHost host, string prefix)
        {
            if (cws == null) throw new ArgumentNullException("cws");
            if (host == null) throw new ArgumentNullException("host");
            _cws = cws;
            _host = host;
            // A null prefix becomes empty, so each route is registered as its bare path.
            _prefix = prefix ?? string.Empty;

            // Each Route call registers a single path. A method with no delegate given, such as
            // DELETE on "status", gets the 405 page.
            Route("status", get: r => _host.GetStatus());
            Route("version", get: r => _host.DriverVersion);
            Route("alarms", get: r => _host.GetAlarms(), post: r => _host.SaveAlarm(Body<AlarmSaveRequest>(r)));
            Route("alarms/{id}", delete: r => _host.DeleteAlarm(Id(r)));
            Route("alarms/{id}/run", post: r => _host.RunAlarm(Id(r)));
            Route("timers", get: r => _host.GetTimers(), post: r => _host.SaveTimer(Body<TimerSaveRequest>(r)));
            Route("timers/{id}", delete: r => _host.DeleteTimer(Id(r)));
            Route("timers/{id}/start", post: r => _host.StartTimer(Id(r)));
            Route("timers/{id}/cancel", post: r => _host.CancelTimer(Id(r)));
            Route("timers/{id}/run", post: r => _host.RunTimer(Id(r)));
            Route("names", get: r => _host.GetNames());
            // Only Name is used from the body; the event number always comes from the route.
            Route("events/{number}", post: r => _host.RenameEvent(Number(r), Body<NamedEventView>(r).Name));
            Route("delays/{number}", post: r => _host.RenameDelay(Number(r), Body<NamedEventView>(r).Name));
            // This goes through a helper because the body must first be given the route's number.
            Route("delays/{number}/start", post: r => StartDelay(r));
            Route("delays/{number}/cancel", post: r => _host.CancelDelay(Number(r)));
            Route("history", get: r => _host.GetHistory());
            Route("eventlog", get: r => _host.GetEventLog());
            Route("scenes", get: r => _host.GetScenes());
            Route("chimes", get: r => _host.GetChimes());
            Route("troubleshoot", get: r => _host.RunTroubleshooter());
            Route("tile", get: r => _host.GetTile(), post: r => _host.SetTile(Body<TileSettings>(r)));
        }

        private CommissioningActionResult StartDelay(IHttpCwsRequest request)
        {
            DelayStartRequest body = Body<DelayStartRequest>(request);
            // The route's number wins over any Number in the body.
            body.Number = Number(request);
            return _host.StartDelay(body);
        }

        private void Route(string url, Func<IHttpCwsRequest, object> get = null,
            Func<IHttpCwsRequest, object> post = null, Func<IHttpCwsRequest, object> delete = null)
        {
            _cws.RegisterHandler(_prefix + url, (request, response) =>
            {
                // The match is on the exact, case-sensitive method string. Any other method, such
                // as PUT, ends with a null handler.
                Func<IHttpCwsRequest, object> handler =
                    request.HttpMethod == "GET" ? get :
                    request.HttpMethod == "POST" ? post :
                    request.HttpMethod == "DELETE" ? delete : null;
                if (handler == null)
                {
                    response.UnsupportedMethodError(request.HttpMethod);
                    return;
                }

                object data;
                try
                {
                    // Only JsonException is caught, from Body. Any other exception the host throws
                    // leaves this handler.
                    data = handler(request);
                }
                catch (JsonException)
                {
                    response.JsonError(request.HttpMethod);
                    return;
                }

                CommissioningActionResult result = data as CommissioningActionResult;
                // Only a CommissioningActionResult with Ok false counts as refused. Lists, views
                // and even null data get 200 "success"; for example, GetAlarms answers 200.
                bool refused = result != null && !result.Ok;
                response.SetStatusCode(refused ? 400 : 200);
                response.SetContentType("application/json");
                response.SetContent(JsonConvert.SerializeObject(new JsendResponse
                {
                    Status = refused ? ApiStatus.fail : ApiStatus.success,
                    Data = data,
                }));
            });
        }

        /// <summary>An empty or unreadable body throws a JsonException, answered with the JSON error page.</summary>
        private static T Body<T>(IHttpCwsRequest request) where T : class
        {
            T body = JsonConvert.DeserializeObject<T>(request.GetContents());
            // Besides an empty body, a body that is just the JSON literal null also ends here.
            if (body == null) throw new JsonSerializationException("The request has no body.");
            return body;
        }

        private static string Id(IHttpCwsRequest request)
        {
            // When the pattern has no "id" group or it did not match, the group's Value is an
            // empty string rather than null.
            return request.match.Groups["id"].Value;
        }

        /// <summary>A number that does not parse becomes 0, which the host refuses as unknown.</summary>
        private static int Number(IHttpCwsRequest request)
        {
            int number;
            // For example, "12" gives 12, while "abc" and an out-of-range "99999999999" both give
            // 0.
            return int.TryParse(request.match.Groups["number"].Value, out number) ? number : 0;
        }
    }
}
