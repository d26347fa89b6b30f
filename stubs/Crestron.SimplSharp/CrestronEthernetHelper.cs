// Stand-in for the processor's SimplSharp library: the LAN adapter is this machine's loopback,
// and the CWS port comes from the CWS_PORT environment variable (read once, default 80).
using System;

namespace Crestron.SimplSharp
{
    public enum EthernetAdapterType { EthernetLANAdapter }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_CURRENT_IP_ADDRESS, GET_HOSTNAME, GET_DOMAIN_NAME, GET_CWS_PORT }

        internal const string Address = "127.0.0.1";

        private static readonly Lazy<string> Port = new Lazy<string>(() => Environment.GetEnvironmentVariable("CWS_PORT") ?? "80");

        internal static string CwsPort => Port.Value;

        public static short GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType type)
        {
            return 0;
        }

        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            switch (parameter)
            {
                case ETHERNET_PARAMETER_TO_GET.GET_CWS_PORT:
                    return CwsPort;
                case ETHERNET_PARAMETER_TO_GET.GET_DOMAIN_NAME:
                    return "";
                default:
                    return Address;
            }
        }
    }
}
