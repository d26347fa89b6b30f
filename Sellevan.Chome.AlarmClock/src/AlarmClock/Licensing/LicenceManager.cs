using System;
using System.IO;
using Crestron.SimplSharp;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Chome.AlarmClock.Licensing
{
    /// <summary>
    /// Checks this driver's licence key with the licensing server through the licensing client,
    /// whose licence store lives in CrestronFileHelperClass.LicenceFolder, and keeps the outcome.
    /// </summary>
    public sealed class LicenceManager : IDisposable
    {
        /// <summary>
        /// Environment variable naming another licensing server (e.g. the stand-in on loopback).
        /// </summary>
        public const string ServerUrlSetting = "SELLEVAN_LICENCE_SERVER_URL";

        /// <summary>
        /// The product's own licensing server: the shop that sells it (Metadata.StoreUrl), which
        /// answers the client's woo_sl_action requests at its root.
        /// </summary>
        public static readonly string DefaultServerUrl = new Uri(Metadata.StoreUrl).GetLeftPart(UriPartial.Authority) + "/";

        private LicenceState _state = LicenceState.Unverified;

        public LicenceManager(string sku, ILog log)
        {
            Directory.CreateDirectory(CrestronFileHelperClass.LicenceFolder);
            string url = Environment.GetEnvironmentVariable(ServerUrlSetting);
            Client = new LicencingServerClient(
                new HttpClientAdapter(),
                string.IsNullOrEmpty(url) ? DefaultServerUrl : url,
                log,
                new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(Path.Combine(CrestronFileHelperClass.LicenceFolder, sku + ".db"))),
                ProcessorId(),
                sku);
            Client.LicensingChanged += delegate(object sender, EventArgs args)
            {
                EventHandler handler = LicensingChanged;
                if (handler != null) { handler(this, args); }
            };
        }

        public event EventHandler LicensingChanged;

        public LicencingServerClient Client { get; private set; }

        /// <summary>
        /// A licence the client has since given up (a failed daily check) reads as Rejected.
        /// </summary>
        public LicenceState State
        {
            get { return _state == LicenceState.Licensed && !Client.Iset ? LicenceState.Rejected : _state; }
        }

        public bool IsLicensed { get { return State == LicenceState.Licensed; } }

        /// <summary>Why the last check did not license the driver; null when it did.</summary>
        public string FailureReason { get; private set; }

        public string ActiveLicenceKey { get { return Client.ActiveLicenceKey; } }

        /// <summary>
        /// Runs the key through the client: Licensed on a success, Rejected when the server
        /// refused it, Unverified when the server could not be asked or gave no answer.
        /// </summary>
        public void Initialize(string key)
        {
            try
            {
                LicenceViewModel answer = Client.UpdateLicenceKey(key ?? string.Empty);
                if (answer == null)
                {
                    Set(LicenceState.Unverified, "The licensing server gave no answer.");
                }
                else if (answer.IsSuccess)
                {
                    Set(LicenceState.Licensed, null);
                }
                else
                {
                    Set(LicenceState.Rejected, answer.Message ?? ("Status " + answer.StatusCode + "."));
                }
            }
            catch (Exception ex)
            {
                Set(LicenceState.Unverified, ex.GetBaseException().Message);
            }
        }

        private void Set(LicenceState state, string reason)
        {
            _state = state;
            FailureReason = reason;
        }

        public void Dispose()
        {
            // Also stops the client's daily check-in.
            Client.Dispose();
        }

        /// <summary>The processor's host name on its LAN adapter, the licence's domain.</summary>
        private static string ProcessorId()
        {
            var adapter = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);
            return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_HOSTNAME, adapter);
        }
    }
}
