/*
 * Picks which copy of a component to install: the one recorded on disk, the one embedded in the
 * assembly or the one published online. CheckAndUpdateVersionAsync reads all three version records
 * and compares them with VersionCompare. It then calls LoadOnlineVersion or LoadEmbeddedVersion,
 * which extract the archive and write the local version file that the next check reads. Any
 * failure is logged and swallowed.
 */
using Sellevan.FileSystem.Abstractions;
using Sellevan.Logging.Abstractions;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace BaseComponent
{
    public static class ComponentVersionChecker
    {
        /// <summary>
        /// A local version file is optional: without one, the choice is only between the embedded
        /// copy and the online copy.
        /// </summary>
        public static async Task CheckAndUpdateVersionAsync(string componentNameInSolution, string componentDirectory, string assetDirectory, string componentName, IResourceLoader resourceLoader, IComponentClient componentClient, IAsyncFileSystem fileSystem, ICompressedFileExtractor compressedFileExtractor, ILog log)
        {
            ILog _log = log.ForContext(nameof(CheckAndUpdateVersionAsync));
            // Uses the same unprefixed name that both loaders write into componentDirectory, so an
            // install is seen on the next call; componentName "Viewer" gives
            // "Viewer.version.json".
            string localJsonFilePath = fileSystem.Path.Combine(componentDirectory, GetEmbeddedVersionFilenameWithoutNamespace(componentName));

            try
            {
                // Null means absent: there is no local file, or the online lookup failed.
                ComponentVersionInfo loadedVersion = null;
                ComponentVersionInfo onlineVersion = null;

                // Load the local JSON file
                if (await fileSystem.File.ExistsAsync(localJsonFilePath))
                {
                    string localVersionInfoTxt = await fileSystem.File.ReadAllTextAsync(localJsonFilePath); // Read the Local Version File from JSON
                    loadedVersion = JsonConvert.DeserializeObject<ComponentVersionInfo>(localVersionInfoTxt); // Deserialize the JSON content into the ComponentVersionInfo object
                }
                else
                {
                    _log.Event(LogEventLevel.Debug, "Local " + componentName + " JSON version file not found.");
                }

                // Load the embedded JSON file
                var embeddedVersionInfoTxt =  await LoadEmbeddedJson(GetEmbeddedVersionFilename(componentNameInSolution, componentName), resourceLoader);
                var embeddedVersion = JsonConvert.DeserializeObject<ComponentVersionInfo>(embeddedVersionInfoTxt);

                _log.Event(LogEventLevel.Info, "Local " + componentName + " embedded version " + embeddedVersion.Version + " .");

                // Load the online version from the API
                try
                {
                    onlineVersion = await componentClient.GetVersionAsync(componentName);
                    _log.Event(LogEventLevel.Info, (onlineVersion != null) ? "Online " + componentName + " version " + onlineVersion.Version + "." : "Timeout or error getting Online Version .");
                }
                catch (System.Exception)
                {
                    _log.Event(LogEventLevel.Info, "Timeout or error getting online version.");
                    onlineVersion = null;
                }

                // Online wins only if it is strictly newer than local; otherwise embedded wins
                // only if it is strictly newer than local. Embedded is never compared with online
                // here. Example: local 1.2.0, online 1.3.0 and embedded 1.4.0 installs online.
                if (loadedVersion != null)
                {
                    if (onlineVersion != null)
                    {
                        int onlineComparison = VersionCompare(loadedVersion.Version, onlineVersion.Version);
                        if (onlineComparison < 0)
                        {
                            // Online Version is Newer
                            _log.Event(LogEventLevel.Info, "Extracting online " + componentName + " version " + onlineVersion.Version + ".");
                            await LoadOnlineVersion(componentDirectory, assetDirectory, componentName, localJsonFilePath, componentClient, onlineVersion, fileSystem, _log);
                            return;
                        }
                    }
                    
                    int embeddedComparison = VersionCompare(embeddedVersion.Version, loadedVersion.Version);
                    if (embeddedComparison > 0)
                    {
                        // Embedded is Newer
                        await LoadEmbeddedVersion(componentNameInSolution, componentName, componentDirectory, assetDirectory, resourceLoader, compressedFileExtractor, fileSystem);
                        return;
                    }
                    _log.Event(LogEventLevel.Info, componentName + " Local version is up to date.");
                }
                else
                {
                    // Without a local version an install is always attempted. A null online
                    // version compares as 0.0.0, so embedded is chosen unless online is strictly
                    // newer; equal versions also choose embedded.
                    int embeddedComparison = VersionCompare(embeddedVersion.Version, onlineVersion?.Version);
                    if (embeddedComparison < 0)
                    {
                        // Online Version is Newer
                        _log.Event(LogEventLevel.Info, "Extracting online " + componentName + " version " + onlineVersion?.Version + ".");
                        await LoadOnlineVersion(componentDirectory, assetDirectory, componentName, localJsonFilePath, componentClient, onlineVersion, fileSystem, _log);
                        return;
                    }

                    _log.Event(LogEventLevel.Info, "Extracting embedded " + componentName + " version " + embeddedVersion.Version + ".");
                    await LoadEmbeddedVersion(componentNameInSolution, componentName, componentDirectory, assetDirectory, resourceLoader, compressedFileExtractor, fileSystem);
                    return;

                }
            }
            catch (System.Exception e)
            {
                // Failed downloads and extractions end here, so callers always get a completed
                // task.
                _log.Exception(e, "An error occurred: ");
            }
        }

        /// <summary>
        /// Returns a negative value if the first version is older. Null, blank or unparsable
        /// strings count as 0.0.0, and so does "2", because System.Version needs at least
        /// major.minor.
        /// </summary>
        private static int VersionCompare(string version1Str, string version2Str)
        {
            if (string.IsNullOrWhiteSpace(version1Str) || !System.Version.TryParse(version1Str, out var version1))
            {
                version1 = new System.Version("0.0.0");
            }

            if (string.IsNullOrWhiteSpace(version2Str) || !System.Version.TryParse(version2Str, out var version2))
            {
                version2 = new System.Version("0.0.0");
            }

            // A missing component ranks below zero, so "1.2" compares older than "1.2.0".
            return version1.CompareTo(version2);
        }

        /// <summary>
        /// The embedded zip is extracted into both directories with overwrite on. The embedded
        /// version JSON is then copied byte for byte into both directories under its unprefixed
        /// name.
        /// </summary>
        private static async Task LoadEmbeddedVersion(string componentNameInSolution, string componentName, string outputDir, string assetDirectory, IResourceLoader resourceLoader, ICompressedFileExtractor compressedFileExtractor, IAsyncFileSystem fileSystem)
        {
            using (Stream stream = await resourceLoader.GetResourceAsync(GetEmbeddedZipFilename(componentNameInSolution, componentName)))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    await stream.CopyToAsync(ms); // Use the asynchronous Stream.CopyToAsync method

                    // Each ToArray call returns a new copy of the buffered bytes, so both
                    // extractions get the same input.
                    await compressedFileExtractor.ExtractCompressedFileToAsync(ms.ToArray(), outputDir, true); // Pass the byte array to the extraction method
                    await compressedFileExtractor.ExtractCompressedFileToAsync(ms.ToArray(), assetDirectory, true); // Pass the byte array to the extraction method
                }
            }


            // This runs only after both extractions succeed, so a failed extraction leaves the
            // previously recorded version in place.
            using (Stream stream = await resourceLoader.GetResourceAsync(GetEmbeddedVersionFilename(componentNameInSolution, componentName)))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    await stream.CopyToAsync(ms);
                    await fileSystem.File.WriteAllBytesAsync(fileSystem.Path.Combine(outputDir, GetEmbeddedVersionFilenameWithoutNamespace(componentName)), ms.ToArray());
                    await fileSystem.File.WriteAllBytesAsync(fileSystem.Path.Combine(assetDirectory, GetEmbeddedVersionFilenameWithoutNamespace(componentName)), ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Records onlineVersion only in localJsonFilePath; unlike LoadEmbeddedVersion, no version
        /// file goes to the asset directory.
        /// </summary>
        private static async Task LoadOnlineVersion(string componentDirectory, string assetDirectory, string componentName, string localJsonFilePath, IComponentClient componentClient, ComponentVersionInfo onlineVersion, IAsyncFileSystem fileSystem, ILog log)
        {
            // An exception here propagates before the version file is written, so the old recorded
            // version stays in place.
            await componentClient.GetZipAsync(componentName, componentDirectory, assetDirectory);
            // The file holds the re-serialized Name and Version, not the server's raw text.
            var json = JsonConvert.SerializeObject(onlineVersion, Formatting.Indented); // Serialize it back to the JSON file
            await fileSystem.File.WriteAllTextAsync(localJsonFilePath, json, Encoding.Default);
            log.Event(LogEventLevel.Info, "Updated " + componentName + " to version: " + onlineVersion.Version);
        }

        private static async Task<string> LoadEmbeddedJson(string resourcePath, IResourceLoader resourceLoader)
        {
            using (Stream stream = await resourceLoader.GetResourceAsync(resourcePath))
            {
                // A missing resource becomes an ArgumentException instead of a null stream.
                if (stream == null)
                    throw new System.ArgumentException($"Resource not found: {resourcePath}");
                using (StreamReader reader = new StreamReader(stream))
                {
                    return await reader.ReadToEndAsync(); // Use the asynchronous StreamReader.ReadToEndAsync method
                }
            }
        }

        /// <summary>
        /// Embedded names carry the solution prefix: "MyApp.Resources" and "Viewer" give
        /// "MyApp.Resources.Viewer.version.json".
        /// </summary>
        private static string GetEmbeddedVersionFilename(string componentNameInSolution, string componentName)
        {
            return componentNameInSolution + "." + componentName + ".version.json";
        }

        private static string GetEmbeddedVersionFilenameWithoutNamespace(string componentName)
        {
            return componentName + ".version.json";
        }

        private static string GetEmbeddedZipFilename(string componentNameInSolution, string componentName)
        {
            return componentNameInSolution + "." + componentName + ".zip";
        }
    }
}
