/*
 * Tests EmbeddedResources against the products component's real assembly and against a fake
 * assembly that hands out a built zip. It checks single-file extraction, zip extraction, JSON
 * conversion of a resource, and zips whose files sit in folders with no entry of their own.
 */
using System.IO;
using System.Reflection;
using BaseComponent;
using SELLEVAN.ProductsComponent;
using Xunit;

namespace AlarmClock.Tests.BaseComponent
{
    public class EmbeddedResourcesTests
    {
        [Fact]
        public void ExtractsAnEmbeddedFileAndAnEmbeddedZip()
        {
            var dir = TestFiles.TempDir();
            var assembly = typeof(ProductsComponentLoader).Assembly;
            const string prefix = "SELLEVAN.ProductsComponent.WebComponent";

            // The single-file extractor takes the prefix and the file name separately, while the
            // zip extractor and ConvertJson take the full resource name.
            EmbeddedResources.ExtractEmbeddedResource(assembly, prefix, "SELLEVAN.ProductsComponent.version.json", dir);
            EmbeddedResources.ExtractZipEmbeddedResource(assembly, prefix + ".SELLEVAN.ProductsComponent.zip", dir);

            Assert.Equal("SELLEVAN.ProductsComponent",
                EmbeddedResources.ConvertJson<ComponentVersionInfo>(assembly, prefix + ".SELLEVAN.ProductsComponent.version.json").Name);
            Assert.Contains("\"Version\"", File.ReadAllText(Path.Combine(dir, "SELLEVAN.ProductsComponent.version.json")));
            Assert.Contains("SELLEVAN Products", File.ReadAllText(Path.Combine(dir, "index.html")));
        }

        /// <summary>Test double: an assembly whose every resource is the given zip.</summary>
        private sealed class ZipAssembly : Assembly
        {
            private readonly byte[] _zip;
            public ZipAssembly(byte[] zip) { _zip = zip; }
            /// <summary>
            /// Any name gives a fresh stream over the same bytes, so the resource name passed in
            /// does not matter.
            /// </summary>
            public override Stream GetManifestResourceStream(string name) => new MemoryStream(_zip);
        }

        [Fact]
        public void ExtractsZipFilesInFoldersWithoutTheirOwnEntryAndEmptyFiles()
        {
            var dir = TestFiles.TempDir();

            // There is no "sub/" entry, so the folder must be made from the file's path; empty.txt
            // holds zero bytes.
            EmbeddedResources.ExtractZipEmbeddedResource(new ZipAssembly(TestFiles.Zip("sub/a.txt", "a", "empty.txt", "")), "c.zip", dir);

            Assert.Equal("a", File.ReadAllText(Path.Combine(dir, "sub", "a.txt")));
            Assert.Equal("", File.ReadAllText(Path.Combine(dir, "empty.txt")));
        }
    }
}
