/*
 * Base for components that register HTTP handlers on an ICwsController. The constructor builds a
 * route prefix from the API name and the instance id, and registers a version endpoint under it.
 * Subclasses add routes under the same prefix through AddComponentRoute. The version endpoint
 * answers with a success envelope holding Version and ComponentName.
 */
using System.Collections.Generic;
using System.Reflection;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Newtonsoft.Json;

namespace BaseComponent
{
    public class SellevanApiComponent
    {

        private readonly ICwsController _cwsController;
        private const string COMPONENT_URL = "https://components.example/updates/";

        public string ComponentInstanceId { get; }
        public string ComponentApiName { get; }
        public string BasePath { get; protected set; }

        protected SellevanApiComponent(string componentInstanceId, string componentApiName, ICwsController cwsController)
        {
            // Example: API name "lights" and instance "1" give "lights/1/", so the version route
            // is "lights/1/version".
            BasePath = componentApiName + "/" + componentInstanceId + "/";
            ComponentInstanceId = componentInstanceId;
            ComponentApiName = componentApiName;
            _cwsController = cwsController;
            _cwsController.RegisterHandler(BasePath + "version", GetVersionHandler);

        }

        // Allow child component classes to register new routes

        protected void AddComponentRoute(string route, System.Action<IHttpCwsRequest, IHttpCwsResponse> handler)
        {
            // Uses BasePath as it is at call time; routes registered earlier, including the
            // version route, keep their old prefix.
            _cwsController.RegisterHandler(BasePath + route, handler);
        }

        protected void GetVersionHandler(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            var version = GetVersion();

            var versionPair = new KeyValuePair<string, string>("Version", version);
            var namePair = new KeyValuePair<string, string>("ComponentName", ComponentApiName);
            var responseObject = new Dictionary<string, string>
            {
                { versionPair.Key, versionPair.Value },
                { namePair.Key, namePair.Value }
            };

            response.SetStatusCode(200);
            response.SetContentType("application/json");
            response.SetContent(JsonConvert.SerializeObject(new JsendResponse {
                Status = ApiStatus.success,
                Data = responseObject
            }, Formatting.Indented));
        }

        protected string GetVersion()
        {
            // GetType() returns the runtime type, so a subclass in another assembly reports that
            // assembly's version.
            return Assembly.GetAssembly(GetType())
                .GetName().Version.ToString();
        }

    }
}
