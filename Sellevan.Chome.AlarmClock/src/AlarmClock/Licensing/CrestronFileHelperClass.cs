using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;

namespace Sellevan.Chome.AlarmClock.Licensing
{
    /// <summary>
    /// The folders the licensing library and the web UI use on this processor, chosen by
    /// the device platform and the runtime environment.
    /// </summary>
    public static class CrestronFileHelperClass
    {
        /// <summary>
        /// Every branch of the static constructor sets all six values once.
        /// </summary>
        public static readonly string LicenceFolder;
        public static readonly string BaseWebPath;
        public static readonly string BaseWebRoute;
        public static readonly string BaseAssetPath;
        public static readonly string BaseComponentsPath;
        public static readonly string BaseLogPathTemplate;

        static CrestronFileHelperClass()
        {
            string root = Directory.GetApplicationRootDirectory();

            // On Server, the folders sit under the application root. On an appliance, the licence
            // and log folders are fixed /user paths.
            if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Server)
            {
                // Server platform (Virtual Control).
                LicenceFolder = Path.Combine(root, @"user/Data/ThirdParty/SELLEVAN/Licenses");
                BaseWebPath = Path.Combine(root, @"html/");
                // information for the switching the route when request is coming
                BaseWebRoute = Path.Combine(root, InitialParametersClass.RoomId ?? "");

                // This asset path is absolute and lies outside the application root.
                BaseAssetPath = "/opt/crestron/virtualcontrol/webui/sellevan";
                BaseComponentsPath = Path.Combine(root, @"html/sellevan");
                BaseLogPathTemplate = Path.Combine(root, @"user/Data/ThirdParty/SELLEVAN/{0}/Logs");
            }
            else
            {
                // Appliance (a hardware processor).
                LicenceFolder = @"/user/Data/ThirdParty/SELLEVAN/licence/";
                // "{0}" is a format placeholder that callers fill with one value.
                BaseLogPathTemplate = @"/user/Data/ThirdParty/SELLEVAN/{0}/Logs";

                // Under SIMPL#, the web, route and components folders take the RoomId. For RoomId
                // "1", the parts are "/html/sellevan/1/" and "/sellevan/1/".
                if (CrestronEnvironment.RuntimeEnvironment == eRuntimeEnvironment.SIMPLSharp)
                {
                    // SIMPL# runtime
                    BaseWebPath = Path.Combine(root, @"/html/sellevan/" + InitialParametersClass.RoomId + @"/");
                    BaseWebRoute = Path.Combine(root, @"/sellevan/" + InitialParametersClass.RoomId + @"/");

                    BaseAssetPath = Path.Combine(root, @"/html/VirtualControl/config/settings/sellevan");
                    BaseComponentsPath = Path.Combine(root, @"/html/sellevan/" + InitialParametersClass.RoomId);
                }
                else
                {
                    // Any other runtime
                    BaseWebPath = Path.Combine(root, @"/html/lcddrivers/");
                    // Other runtimes share the lcddrivers folders, with no room part.
                    BaseWebRoute = Path.Combine(root, @"/lcddrivers/");

                    BaseAssetPath = Path.Combine(root, @"/html/VirtualControl/config/settings/sellevan");
                    BaseComponentsPath = Path.Combine(root, @"/html/lcddrivers/");
                }
            }
        }
    }
}
