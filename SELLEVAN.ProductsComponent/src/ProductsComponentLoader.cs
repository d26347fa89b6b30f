/*
 * Installs the products web component once per process. Under a static lock it creates the
 * component and asset folders and wires together a manifest resource loader, a zip extractor and
 * an HTTP component client. It then blocks on a version check that either installs the bundled
 * manifest or fetches a newer copy from the remote host. Finally it writes an index.html at the
 * web root that redirects to the component's page; with the default redirect the target is
 * "Components/SELLEVAN.ProductsComponent/index.html", relative to basewebpath. A static flag makes
 * later constructions in the same runtime only log.
 */
using BaseComponent;
using Sellevan.Core.IO;
using Sellevan.Core.Utils;
using Sellevan.FileSystem.Abstractions;
using Sellevan.FileSystem.Crestron.Core;
using Sellevan.Logging.Abstractions;
using SELLEVAN.ProductsComponent;
using System;
using System.IO;

namespace SELLEVAN.ProductsComponent
{
    public class ProductsComponentLoader
    {
        /// <summary>
        /// Static, so every instance in the process shares one lock, and concurrent constructors
        /// check and set the install flag one at a time.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Static and set after the first attempt, so it is shared by all instances for the life of
        /// the runtime.
        /// </summary>
        private static bool _htmlComponentInstalled_Sellevan_ProductsWrapper = false;
        private readonly ILog _log;

        /// <summary>
        /// This will check the latest version and if current, "install the manifest", if not it will check the remote host for a new version. 
        /// 	//component load dir is the base directory where you want the component to be loaded.
        //  //assetLoadDir is where the assets are unpacked with manifest Resource
        ///  // basewebpath -base path of the web server
        /// </summary>
        public ProductsComponentLoader(
            ILog log,
            string componentLoadDir,
            string basewebpath,
            LocalFileSystemFactory fileSystemFactory,
            IHttpClient httpClient,

            string assetLoadDir,
            string redirect = "Components")
        {
            // The tagged logger is also handed to the extractor and the component client, so their
            // messages carry the same context.
            _log = log.ForContext("ProductsComponentLoader");
            
            _log.Event(LogEventLevel.Information, "Installing Products Component ");
            lock (_lock)
            {
                if (!_htmlComponentInstalled_Sellevan_ProductsWrapper)
                {
                    try
                    {
                        _log.Event(LogEventLevel.Information, "Installing Products Component ");
                        var webComponentPrefix = "SELLEVAN.ProductsComponent.WebComponent";
                        // With componentLoadDir "/html" this gives
                        // "/html/Components/SELLEVAN.ProductsComponent"; the default redirect
                        // "Components" matches that folder name.
                        var componentDirectory = Path.Combine(componentLoadDir, "Components", "SELLEVAN.ProductsComponent");
                        var assetDirectory = Path.Combine(assetLoadDir, "assets", "SELLEVAN.ProductsComponent");

                        // CreateDirectory also creates any missing parent folders and does nothing
                        // when the folder already exists, so repeated runs across restarts still
                        // succeed.
                        Directory.CreateDirectory(componentDirectory);
                        Directory.CreateDirectory(assetDirectory);

                        // Manifest resources are read from the assembly that contains this loader.
                        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                        fileSystemFactory = new LocalFileSystemFactory();
                        var fileSystem = fileSystemFactory.CreateAsyncFileSystem();
                        IResourceLoader manifestResourceLoader = new ManifestResourceLoader(assembly);
                        var zipFileReader = new ZipFileReader();
                        // The client and the version checker share this one extractor, so
                        // downloaded and embedded archives unpack through the same file system.
                        ICompressedFileExtractor extractor = new ZipCompressedFileExtractor(zipFileReader, fileSystem, _log);
                        //assume base url
                        IComponentClient componentClient = new ComponentClient(
                            httpClient, 
                            "https://components.example/DeathStarLaser/",
                            extractor,
                            _log);

                        // RunSync blocks the constructor, while still holding the lock, until the
                        // check and any download finish. The redirect page is therefore written
                        // only after the component files are in place.
                        AsyncHelper.RunSync(() => ComponentVersionChecker.CheckAndUpdateVersionAsync(
                            webComponentPrefix,
                            componentDirectory,
                            assetDirectory,
                            "SELLEVAN.ProductsComponent",
                            manifestResourceLoader,
                            componentClient,
                            fileSystem,
                            extractor,
                            _log
                            ));
                        // Define the HTML content in a string
                        string htmlContent = $@"<!DOCTYPE html>
                        <html>
                        <head>
                            <meta http-equiv=""refresh"" content=""0;url={redirect}/SELLEVAN.ProductsComponent/index.html"">
                        </head>
                        <body>
                        <p>If you are not redirected, <a href=""{redirect}/SELLEVAN.ProductsComponent/index.html"">click here</a>.</p>
                        </body>
                        </html>";

                        // Write HTML content to index.html file
                        File.WriteAllText(Path.Combine(basewebpath, "index.html"), htmlContent);




                    }
                    catch (Exception ex)
                    {

                        // Any exception from creating folders, checking the version or writing the
                        // page ends up here. Only its message is logged, and the constructor does
                        // not throw.
                        _log.Event(LogEventLevel.Information, $"Error Unpacking Component {ex.Message}");
                    }
                    // Outside the try block, so the flag is set even when installation threw, and
                    // this runtime does not attempt the install again.
                    _htmlComponentInstalled_Sellevan_ProductsWrapper = true;
                }

                else
                {
                    // Reached when an earlier constructor in this process already ran the install,
                    // whether it succeeded or failed.
                    _log.Event(LogEventLevel.Information, "Products Wrapper No Update Required. Already ran in this runtime ");
                }
            }
        }
    }
}
