/*
 * Runs the real zip extractor over a local folder. It checks overwrite behavior and that entries
 * whose paths climb out of the target are not written above it.
 */
using System.IO;
using System.Threading.Tasks;
using BaseComponent;
using Sellevan.Core.IO;
using Sellevan.FileSystem.Crestron.Core;
using Xunit;

namespace AlarmClock.Tests.BaseComponent
{
    public class ZipCompressedFileExtractorTests
    {
        [Fact]
        public async Task ExtractsEntriesAndSkipsOnesOutsideTheTarget()
        {
            var dir = TestFiles.TempDir();
            var target = Path.Combine(dir, "target");
            Directory.CreateDirectory(Path.Combine(target, "sub"));
            // The old text is longer than "new", so the later check also shows that overwriting
            // replaces the whole file, not just its start.
            File.WriteAllText(Path.Combine(target, "sub", "ok.txt"), "an older and longer text");
            var extractor = new ZipCompressedFileExtractor(new ZipFileReader(), new LocalFileSystemFactory().CreateAsyncFileSystem(), new ListLog());

            // Once their ".." parts are applied, both evil entries resolve to dir, one level above
            // target.
            await extractor.ExtractCompressedFileToAsync(
                TestFiles.Zip("index.html", "<p>hi</p>", "sub/", "", "sub/ok.txt", "new", "../evil.txt", "bad", "sub/../../evil2.txt", "bad"),
                target, true);

            Assert.Equal("<p>hi</p>", File.ReadAllText(Path.Combine(target, "index.html")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "sub", "ok.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "evil2.txt")));

            // Without overwrite an existing file is kept whole, a new one is written.
            await extractor.ExtractCompressedFileToAsync(TestFiles.Zip("sub/ok.txt", "x", "sub/more.txt", "more"), target);

            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "sub", "ok.txt")));
            Assert.Equal("more", File.ReadAllText(Path.Combine(target, "sub", "more.txt")));
        }
    }
}
