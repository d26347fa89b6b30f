using System;
using System.IO;
using SELLEVAN.ProductsComponent;
using Sellevan.Chome.AlarmClock.Commissioning;
using Sellevan.Core.Utils;
using Sellevan.Crestron.Cws;
using Sellevan.FileSystem.Crestron.Core;
using Sellevan.LicenceMicroService;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Chome.AlarmClock.Licensing
{
    /// <summary>
    /// Publishes the licence web component (ProductWrapperComponent) on the driver's CWS
    /// controller, and builds the URLs of that component and of the setup app.
    /// </summary>
    public sealed class ProductWrapperManager : IDisposable
    {
        private const string WrapperName = "SELLEVAN.ProductWrapper";

        private readonly ILog _log;
        private readonly string _instanceId;
        private readonly CwsController _cws;
        private readonly object _gate = new object();
        private ProductWrapperComponent _component;

        public ProductWrapperManager(ILog log, string instanceId, CwsController cws)
        {
            _log = log;
            _instanceId = instanceId;
            _cws = cws;
        }

        /// <summary>
        /// Creates the component once, with the web folders of this processor, then calls back.
        /// </summary>
        public void Deploy(LicencingServerClient client, Action onDeployed)
        {
            lock (_gate)
            {
                if (_component == null)
                {
                    ProductWebComponents components = new ProductWebComponents { DisplayLicence = true };
                    components.ComponentList.Add(new Component
                    {
                        Id = AppDeployer.ComponentName,
                        Name = "Alarm Clock setup",
                        ButtonName = "Setup",
                        InstanceId = _instanceId,
                        Url = BuildSetupAppUrl(),
                    });
                    _component = new ProductWrapperComponent(_instanceId, _instanceId, client, _cws, new HttpClientAdapter(), _log,
                        components, CrestronFileHelperClass.BaseComponentsPath, CrestronFileHelperClass.BaseAssetPath,
                        typeof(ProductWrapperManager).Assembly.GetName().Version.ToString());
                    // The products page beside it, with the redirect page at the web root.
                    new ProductsComponentLoader(_log, CrestronFileHelperClass.BaseComponentsPath, CrestronFileHelperClass.BaseWebPath,
                        new LocalFileSystemFactory(), new HttpClientAdapter(), CrestronFileHelperClass.BaseAssetPath);
                    _log.Event(LogEventLevel.Information, "Licence component published at " + BuildAppUrl());
                }
            }
            if (onDeployed != null) { onDeployed(); }
        }

        /// <summary>The licence component's page, or null before Deploy.</summary>
        public string BuildAppUrl()
        {
            return _component == null ? null : PageUrl(WrapperName, WrapperName + "/" + _instanceId + "/");
        }

        /// <summary>The setup app's page, or null until AppDeployer has put it on the processor.</summary>
        public string BuildSetupAppUrl()
        {
            return File.Exists(Path.Combine(AppDeployer.AppFolder, "index.html"))
                ? PageUrl(AppDeployer.ComponentName, AlarmClockEntity.RoutePrefix)
                : null;
        }

        /// <summary>
        /// A component's page on the processor's web server, told the base URL of its CWS API.
        /// </summary>
        private string PageUrl(string component, string apiPath)
        {
            string api = _cws.BaseUrlIp + apiPath;
            return new Uri(api).GetLeftPart(UriPartial.Authority) + "/" + CrestronFileHelperClass.BaseWebRoute.Trim('/') +
                "/Components/" + component + "/index.html?api=" + Uri.EscapeDataString(api);
        }

        public void Dispose()
        {
            lock (_gate) { _component = null; }
        }
    }
}
