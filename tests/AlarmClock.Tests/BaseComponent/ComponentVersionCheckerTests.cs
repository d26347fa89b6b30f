/*
 * Tests how ComponentVersionChecker chooses between three sources: the version embedded as a
 * resource, the version file already in the component folder, and the version an update client
 * offers. Also tests that ComponentClient reads an online version and unpacks its zip. Each source
 * writes a different index.html text: "embedded" from the resource zip and "online" from the
 * update side. So each assertion can tell which copy landed in the component and asset folders.
 * Every test runs in a fresh temporary folder with the real local file system and zip extractor.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BaseComponent;
using Newtonsoft.Json;
using Sellevan.Core.IO;
using Sellevan.Core.Utils;
using Sellevan.FileSystem.Crestron.Core;
using Xunit;

namespace AlarmClock.Tests.BaseComponent
{
    public class ComponentVersionCheckerTests
    {
        private const string Name = "Test.Component";
        private const string Prefix = "Test.WebComponent";

        /// <summary>Test double: serves an embedded version 1.0.0 and its zip.</summary>
        private sealed class Resources : IResourceLoader
        {
            /// <summary>
            /// Only the two resource names built from Prefix and Name, the version JSON and the
            /// zip, give a stream. Any other name yields null.
            /// </summary>
            public Task<Stream> GetResourceAsync(string resourceName) => Task.FromResult<Stream>(
                resourceName == Prefix + "." + Name + ".version.json" ? new MemoryStream(Encoding.UTF8.GetBytes("{\"Version\":\"1.0.0\"}"))
                : resourceName == Prefix + "." + Name + ".zip" ? new MemoryStream(TestFiles.Zip("index.html", "embedded"))
                : null);
        }

        /// <summary>Test double: the update server, offering the given version (or none) and writing its page.</summary>
        private sealed class Online : IComponentClient
        {
            private readonly string _version;
            public Online(string version) { _version = version; }

            /// <summary>
            /// A null version stands for an update server that offers nothing, so the answer is
            /// null instead of version info.
            /// </summary>
            public Task<ComponentVersionInfo> GetVersionAsync(string componentName) =>
                Task.FromResult(_version == null ? null : new ComponentVersionInfo { Name = componentName, Version = _version });

            /// <summary>
            /// Writes the page straight into both folders without any zip. That is enough for the
            /// checker tests to see that the online copy was chosen.
            /// </summary>
            public Task GetZipAsync(string componentName, string storageLocation, string assetLocation)
            {
                File.WriteAllText(Path.Combine(storageLocation, "index.html"), "online");
                File.WriteAllText(Path.Combine(assetLocation, "index.html"), "online");
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Rows are (local version file, online version, expected page, expected version in the
        /// file). With nothing local or online, the embedded 1.0.0 is written. An online 0.9 or a
        /// local 0.9.0 loses to it. A local 1.0.0 or 1.5.0 with nothing newer leaves the folders
        /// without a page. An online 1.6.0 beats a local 1.5.0.
        /// </summary>
        [Theory]
        [InlineData(null, null, "embedded", "1.0.0")]
        [InlineData(null, "0.9", "embedded", "1.0.0")]
        [InlineData(null, "2.0.0", "online", "2.0.0")]
        [InlineData("0.9.0", null, "embedded", "1.0.0")]
        [InlineData("1.0.0", null, null, "1.0.0")]
        [InlineData("1.5.0", "1.5.0", null, "1.5.0")]
        [InlineData("1.5.0", "1.6.0", "online", "1.6.0")]
        public async Task ChoosesEmbeddedLocalOrOnlineVersion(string local, string online, string expectedPage, string expectedVersion)
        {
            var dir = TestFiles.TempDir();
            string component = Path.Combine(dir, "component"), assets = Path.Combine(dir, "assets");
            Directory.CreateDirectory(component);
            Directory.CreateDirectory(assets);
            var versionFile = Path.Combine(component, Name + ".version.json");
            // A null local version leaves the component folder with no version file, so the
            // checker sees no installed copy.
            if (local != null)
                File.WriteAllText(versionFile, "{\"Version\":\"" + local + "\"}");
            var fs = new LocalFileSystemFactory().CreateAsyncFileSystem();
            var log = new ListLog();

            await ComponentVersionChecker.CheckAndUpdateVersionAsync(Prefix, component, assets, Name, new Resources(), new Online(online),
                fs, new ZipCompressedFileExtractor(new ZipFileReader(), fs, log), log);

            foreach (var folder in new[] { component, assets })
            {
                var page = Path.Combine(folder, "index.html");
                // A missing page reads as null, matching the rows where nothing is extracted.
                Assert.Equal(expectedPage, File.Exists(page) ? File.ReadAllText(page) : null);
            }
            // The file is read after the run; where nothing was updated it is still the one
            // written above.
            Assert.Equal(expectedVersion, JsonConvert.DeserializeObject<ComponentVersionInfo>(File.ReadAllText(versionFile)).Version);
        }

        /// <summary>Test double: an update server at https://updates.test/c/ holding version 2.0.0 and its zip.</summary>
        private sealed class UpdateServer : IHttpClient
        {
            private readonly bool _zip;
            public UpdateServer(bool zip = true) { _zip = zip; }

            /// <summary>
            /// Only the exact version URL under the base address answers 200 with 2.0.0; every
            /// other request gets 404.
            /// </summary>
            public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => Task.FromResult(
                request.RequestUri.ToString() == "https://updates.test/c/" + Name + ".version.json"
                    ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"Version\":\"2.0.0\"}") }
                    : new HttpResponseMessage(HttpStatusCode.NotFound));

            /// <summary>
            /// With zip false, or for any other URL, the download throws HttpRequestException.
            /// </summary>
            public Task<Stream> GetStreamAsync(string requestUri) =>
                _zip && requestUri == "https://updates.test/c/" + Name + ".zip" ? Task.FromResult<Stream>(new MemoryStream(TestFiles.Zip("index.html", "online")))
                : throw new HttpRequestException("404 " + requestUri);

            public void Dispose() { }
        }

        [Fact]
        public async Task ComponentClientReadsTheOnlineVersionAndExtractsItsZipIntoBothFolders()
        {
            var dir = TestFiles.TempDir();
            var log = new ListLog();
            // The folders a and b are not created beforehand, so GetZipAsync is expected to create
            // them.
            var client = new ComponentClient(new UpdateServer(), "https://updates.test/c/",
                new ZipCompressedFileExtractor(new ZipFileReader(), new LocalFileSystemFactory().CreateAsyncFileSystem(), log), log);

            Assert.Equal("2.0.0", (await client.GetVersionAsync(Name)).Version);
            await client.GetZipAsync(Name, Path.Combine(dir, "a"), Path.Combine(dir, "b"));

            Assert.Equal("online", File.ReadAllText(Path.Combine(dir, "a", "index.html")));
            Assert.Equal("online", File.ReadAllText(Path.Combine(dir, "b", "index.html")));
        }

        [Fact]
        public async Task AFailedDownloadWritesNoVersionFileSoTheUpdateIsTriedAgain()
        {
            var component = TestFiles.TempDir();
            var fs = new LocalFileSystemFactory().CreateAsyncFileSystem();
            var log = new ListLog();
            var extractor = new ZipCompressedFileExtractor(new ZipFileReader(), fs, log);

            // The online 2.0.0 is newer than the embedded 1.0.0, so the checker goes for the
            // download, which throws. The call itself must still complete without an exception.
            await ComponentVersionChecker.CheckAndUpdateVersionAsync(Prefix, component, TestFiles.TempDir(), Name, new Resources(),
                new ComponentClient(new UpdateServer(zip: false), "https://updates.test/c/", extractor, log), fs, extractor, log);

            Assert.False(File.Exists(Path.Combine(component, Name + ".version.json")));
        }
    }
}
