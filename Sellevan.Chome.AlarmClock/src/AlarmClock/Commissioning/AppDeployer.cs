using System.IO;
using BaseComponent;
using Sellevan.Chome.AlarmClock.Licensing;
using Sellevan.Core.IO;
using Sellevan.Core.Utils;
using Sellevan.FileSystem.Abstractions;
using Sellevan.FileSystem.Crestron.Core;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Chome.AlarmClock.Commissioning
{
    /// <summary>
    /// Installs the setup app (a page over the commissioning API) into the processor's web folder
    /// from this assembly's embedded zip and version file, the way the other web components are
    /// installed: ComponentVersionChecker extracts it when the embedded version is newer than the
    /// one on the processor (or an online one, when newer still).
    /// </summary>
    public static class AppDeployer
    {
        public const string ComponentName = "SELLEVAN.AlarmClock";

        /// <summary>The name the zip and version file are embedded under, before the component name.</summary>
        private const string EmbeddedName = "Sellevan.Chome.AlarmClock.WebComponent";

        public static readonly string AppFolder = Path.Combine(CrestronFileHelperClass.BaseComponentsPath, "Components", ComponentName);

        /// <summary>Copies of the driver that load together deploy one at a time, like the other components' installs.</summary>
        private static readonly object Gate = new object();

        public static void Deploy()
        {
            lock (Gate)
            {
                ILog log = new CrestronConsoleLog();
                string assetFolder = Path.Combine(CrestronFileHelperClass.BaseAssetPath, "assets", ComponentName);
                Directory.CreateDirectory(AppFolder);
                Directory.CreateDirectory(assetFolder);

                IAsyncFileSystem fileSystem = new LocalFileSystemFactory().CreateAsyncFileSystem();
                ICompressedFileExtractor extractor = new ZipCompressedFileExtractor(new ZipFileReader(), fileSystem, log);
                using (IHttpClient http = new HttpClientAdapter())
                {
                    IComponentClient online = new ComponentClient(http, ComponentClient.COMPONENT_URL_DEFAULT, extractor, log);
                    ComponentVersionChecker.CheckAndUpdateVersionAsync(EmbeddedName, AppFolder, assetFolder, ComponentName,
                        new ManifestResourceLoader(typeof(AppDeployer).Assembly), online, fileSystem, extractor, log).GetAwaiter().GetResult();
                }
            }
        }
    }
}
