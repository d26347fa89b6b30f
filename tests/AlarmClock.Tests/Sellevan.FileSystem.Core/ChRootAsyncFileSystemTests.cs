/*
 * Checks that ChRootAsyncFileSystem, wrapped around the local file system, resolves paths under a
 * root directory. Relative paths, leading-slash paths, and '.' and '..' that stay inside the root
 * all map to files under it. A path that climbs above the root throws UnauthorizedAccessException
 * from the file, directory and stream calls.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using AlarmClock.Tests.BaseComponent;
using Sellevan.FileSystem.Core;
using Sellevan.FileSystem.Crestron.Core;
using Xunit;

namespace AlarmClock.Tests.Sellevan.FileSystem.Core
{
    public class ChRootAsyncFileSystemTests
    {
        [Fact]
        public async Task ReadsAndWritesInsideTheRootThroughTheLocalFileSystem()
        {
            var root = TestFiles.TempDir();
            var fs = new ChRootAsyncFileSystem(new LocalFileSystemFactory().CreateAsyncFileSystem(), root);

            var info = await fs.Directory.CreateDirectoryAsync("/sub");
            // sub/../sub/a.txt resolves to /sub/a.txt inside the root.
            await fs.File.WriteAllTextAsync("sub/../sub/a.txt", "hello", Encoding.UTF8);

            // FullName is the path as seen inside the root, not the path on disk.
            Assert.Equal("/sub", info.FullName);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "sub", "a.txt")));
            Assert.Equal("hello", await fs.File.ReadAllTextAsync("/sub/./a.txt"));
            // The using body is empty: the stream is only opened and closed, which creates the
            // file.
            using (var stream = fs.FileStream.Create("sub/b.txt", FileMode.Create)) { }
            Assert.True(File.Exists(Path.Combine(root, "sub", "b.txt")));
        }

        [Theory]
        [InlineData("..")]
        [InlineData("../outside.txt")]
        [InlineData("a/../../outside.txt")]
        [InlineData("/../outside.txt")]
        public async Task RefusesPathsAboveTheRoot(string path)
        {
            // The root is a child of a temp directory, so outside.txt would land in a real parent
            // directory where its absence can be checked.
            var root = Path.Combine(TestFiles.TempDir(), "root");
            Directory.CreateDirectory(root);
            var fs = new ChRootAsyncFileSystem(new LocalFileSystemFactory().CreateAsyncFileSystem(), root);

            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => fs.File.WriteAllTextAsync(path, "x", Encoding.UTF8));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => fs.Directory.CreateDirectoryAsync(path));
            Assert.Throws<UnauthorizedAccessException>(() => fs.FileStream.Create(path, FileMode.Create));
            // None of the refused calls wrote anything above the root.
            Assert.False(File.Exists(Path.Combine(root, "..", "outside.txt")));
        }
    }
}
