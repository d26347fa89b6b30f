/*
 * Checks that constructing the products component loader installs the component bundled with it
 * when the update server offers nothing. The component goes into both the web folder and an assets
 * folder, and a top-level page is written that redirects to it. All of the work happens inside the
 * constructor; the test only inspects the files afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using AlarmClock.Tests.BaseComponent;
using Sellevan.Core.Utils;
using Sellevan.FileSystem.Crestron.Core;
using SELLEVAN.ProductsComponent;
using Xunit;

namespace AlarmClock.Tests.SELLEVAN.ProductsComponent
{
    public class ProductsComponentLoaderTests
    {
        /// <summary>Test double: an update server that has no version to offer.</summary>
        private sealed class NoUpdates : IHttpClient
        {
            /// <summary>
            /// Every request answers 404 and every stream download throws, so no downloaded version
            /// is available to install.
            /// </summary>
            public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            public Task<Stream> GetStreamAsync(string requestUri) => throw new HttpRequestException("404");
            public void Dispose() { }
        }

        [Fact]
        public void InstallsTheEmbeddedComponentAndWritesTheRedirectPage()
        {
            var dir = TestFiles.TempDir();
            string html = Path.Combine(dir, "html"), assets = Path.Combine(dir, "user");
            // Only the html folder exists beforehand, yet files are expected under the assets path
            // as well.
            Directory.CreateDirectory(html);

            new ProductsComponentLoader(new ListLog(), html, html, new LocalFileSystemFactory(), new NoUpdates(), assets);

            // The top-level index.html redirects to the component's own page under Components.
            Assert.Contains("url=Components/SELLEVAN.ProductsComponent/index.html", File.ReadAllText(Path.Combine(html, "index.html")));
            Assert.True(File.Exists(Path.Combine(assets, "assets", "SELLEVAN.ProductsComponent", "SELLEVAN.ProductsComponent.version.json")));
            Assert.Contains("SELLEVAN Products", File.ReadAllText(Path.Combine(html, "Components", "SELLEVAN.ProductsComponent", "index.html")));
            Assert.Contains("SELLEVAN Products", File.ReadAllText(Path.Combine(assets, "assets", "SELLEVAN.ProductsComponent", "index.html")));
        }
    }
}
