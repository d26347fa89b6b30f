using System.IO;
using BaseComponent;
using SELLEVAN.ProductsComponent;
using Xunit;

namespace AlarmClock.Tests.P005
{
    public class EmbeddedResourcesTests
    {
        [Fact]
        public void ExtractsAnEmbeddedFileAndAnEmbeddedZip()
        {
            var dir = TestFiles.TempDir();
            var assembly = typeof(ProductsComponentLoader).Assembly;
            const string prefix = "SELLEVAN.ProductsComponent.WebComponent";

            EmbeddedResources.ExtractEmbeddedResource(assembly, prefix, "SELLEVAN.ProductsComponent.version.json", dir);
            EmbeddedResources.ExtractZipEmbeddedResource(assembly, prefix + ".SELLEVAN.ProductsComponent.zip", dir);

            Assert.Equal("SELLEVAN.ProductsComponent",
                EmbeddedResources.ConvertJson<ComponentVersionInfo>(assembly, prefix + ".SELLEVAN.ProductsComponent.version.json").Name);
            Assert.Contains("\"Version\"", File.ReadAllText(Path.Combine(dir, "SELLEVAN.ProductsComponent.version.json")));
            Assert.Contains("SELLEVAN Products", File.ReadAllText(Path.Combine(dir, "index.html")));
        }
    }
}
