/*
 * Lets code written against IAsyncFileSystem use any synchronous IFileSystem. The constructor
 * builds one directory wrapper and one file wrapper over the wrapped system's own Directory and
 * File, and the adapter keeps them for its lifetime. Each task-returning call hands the matching
 * synchronous call to Task.Run, so it executes on a pool thread and any exception it throws
 * surfaces when the task is awaited. The listing methods, FileStream and Path reach the wrapped
 * system directly, on the caller's thread.
 */
using Sellevan.FileSystem.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.FileSystem.Core;

/// <summary>
/// Gives a synchronous System.IO.Abstractions file system the async interface. Each directory or
/// file call runs the synchronous call on the thread pool; listings, streams and paths pass through.
/// </summary>
public class SyncToAsyncFileSystemAdapter : IAsyncFileSystem
{
    private readonly IFileSystem _fileSystem;

    public SyncToAsyncFileSystemAdapter(IFileSystem fileSystem)
    {
        // A null file system fails here, before its Directory and File are read below.
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        // Directory and File are captured once; FileStream and Path below are read from the
        // wrapped system on each access.
        Directory = new AsyncDirectory(fileSystem.Directory);
        File = new AsyncFile(fileSystem.File);
    }

    public IAsyncDirectory Directory { get; }

    public IAsyncFile File { get; }

    public IFileStreamFactory FileStream => _fileSystem.FileStream;

    public IPath Path => _fileSystem.Path;

    private class AsyncDirectory : IAsyncDirectory
    {
        private readonly IDirectory _directory;

        public AsyncDirectory(IDirectory directory)
        {
            _directory = directory;
        }

        /// <summary>
        /// The wrapped call's directory info is reduced to its full path, so callers never hold the
        /// synchronous info object.
        /// </summary>
        public Task<IAsyncDirectoryInfo> CreateDirectoryAsync(string path, CancellationToken cancellationToken = default) =>
            Task.Run(() => (IAsyncDirectoryInfo)new AsyncDirectoryInfo(_directory.CreateDirectory(path).FullName), cancellationToken);

        /// <summary>
        /// As with every Task.Run call here, the token cancels the task only if it is signalled
        /// before the work starts; a Delete already running goes on to completion.
        /// </summary>
        public Task DeleteAsync(string path, bool recursive, CancellationToken cancellationToken = default) =>
            Task.Run(() => _directory.Delete(path, recursive), cancellationToken);

        public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default) =>
            Task.Run(() => _directory.Exists(path), cancellationToken);

        /// <summary>
        /// Listings run on the calling thread and ignore the token; the wrapped call's array is
        /// returned as the sequence.
        /// </summary>
        public IEnumerable<string> GetFiles(string path, CancellationToken cancellationToken = default) => _directory.GetFiles(path);

        public IEnumerable<string> GetFiles(string path, string pattern, CancellationToken cancellationToken = default) => _directory.GetFiles(path, pattern);

        public IEnumerable<string> GetFiles(string path, string pattern, SearchOption searchOption, CancellationToken cancellationToken = default) =>
            _directory.GetFiles(path, pattern, searchOption);

        public IEnumerable<string> GetDirectories(string path, CancellationToken cancellationToken = default) => _directory.GetDirectories(path);

        public IEnumerable<string> GetDirectories(string path, string pattern, CancellationToken cancellationToken = default) => _directory.GetDirectories(path, pattern);

        public IEnumerable<string> GetDirectories(string path, string pattern, SearchOption searchOption, CancellationToken cancellationToken = default) =>
            _directory.GetDirectories(path, pattern, searchOption);
    }

    private class AsyncFile : IAsyncFile
    {
        private readonly IFile _file;

        public AsyncFile(IFile file)
        {
            _file = file;
        }

        public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default) =>
            Task.Run(() => _file.Exists(path), cancellationToken);

        public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default) =>
            Task.Run(() => _file.ReadAllBytes(path), cancellationToken);

        public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default) =>
            Task.Run(() => _file.ReadAllText(path), cancellationToken);

        /// <summary>
        /// ReadAllLines reads the whole file before the task completes, so all lines are in memory
        /// at once rather than read as they are enumerated.
        /// </summary>
        public Task<IEnumerable<string>> ReadLinesAsync(string path, CancellationToken cancellationToken = default) =>
            Task.Run(() => (IEnumerable<string>)_file.ReadAllLines(path), cancellationToken);

        public Task DeleteAsync(string path, CancellationToken cancellationToken = default) =>
            Task.Run(() => _file.Delete(path), cancellationToken);

        public Task WriteAllTextAsync(string path, string contents, Encoding encoding, CancellationToken cancellationToken = default) =>
            Task.Run(() => _file.WriteAllText(path, contents, encoding), cancellationToken);

        public Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default) =>
            Task.Run(() => _file.WriteAllBytes(path, bytes), cancellationToken);

        /// <summary>
        /// File.Move on .NET Framework cannot overwrite, so an existing destination is deleted first
        /// when overwrite is set.
        /// </summary>
        public Task MoveAsync(string sourceFileName, string destFileName, bool overwrite, CancellationToken cancellationToken = default) =>
            Task.Run(() =>
            {
                // Example: moving a.txt onto an existing b.txt with overwrite true deletes b.txt
                // first and then moves; with overwrite false nothing is deleted and the wrapped
                // Move meets b.txt as it would on its own.
                if (overwrite && _file.Exists(destFileName))
                    _file.Delete(destFileName);
                _file.Move(sourceFileName, destFileName);
            }, cancellationToken);

        /// <summary>
        /// Copy takes overwrite itself, so no delete step is needed here.
        /// </summary>
        public Task CopyAsync(string sourceFileName, string destFileName, bool overwrite, CancellationToken cancellationToken = default) =>
            Task.Run(() => _file.Copy(sourceFileName, destFileName, overwrite), cancellationToken);
    }
}
