/*
 * Serves a health check over CWS. The constructor registers a handler for the health route, and
 * each request asks the source for a fresh report and writes it as JSON. If the source throws, the
 * reply is a 500 carrying the innermost exception's message, and the exception does not propagate.
 */
using System;
using Sellevan.Cws.Interfaces;
using Newtonsoft.Json;

namespace Sellevan.Chome.Health
{
    /// <summary>
    /// Registers the CWS 'health' route on a CwsController and answers it
    /// with the source's report in a {status, data} envelope.
    /// </summary>
    public class HealthEndpoint
    {
        public const string RouteName = "health";

        private readonly IHealthSource _source;

        public HealthEndpoint(Sellevan.Crestron.Cws.CwsController controller, IHealthSource source)
        {
            if (controller == null) throw new ArgumentNullException("controller");
            if (source == null) throw new ArgumentNullException("source");
            _source = source;

            // The handler goes live as soon as the object is built, so _source is assigned before
            // registration.
            controller.RegisterHandler(RouteName, Handle);
        }

        private void Handle(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                Respond(response, 200, "success", _source.GetHealth());
            }
            catch (Exception ex)
            {
                Respond(response, 500, "error", ex.GetBaseException().Message);
            }
        }

        private static void Respond(IHttpCwsResponse response, int status, string apiStatus, object data)
        {
            response.SetStatusCode(status);
            response.SetContentType("application/json");
            // On success, data holds the report object; on error, it holds only the message
            // string.
            response.SetContent(JsonConvert.SerializeObject(new { status = apiStatus, data = data }));
        }
    }
}
