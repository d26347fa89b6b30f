/*
 * Wraps a directory service so that each path argument is first passed through a mapping function
 * and only then handed to the wrapped service. Every member follows the same pattern: map the
 * path, call the same member on the target with the other arguments unchanged, and return its
 * result. Search patterns and search options are passed through without mapping. Paths returned by
 * the enumerations are not mapped back, so they come out in the target's terms rather than the
 * caller's.
 */
using Sellevan.FileSystem.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.FileSystem.Core;

internal class ChRootAsyncDirectory : IAsyncDirectory
{
    /// <summary>
    /// Maps a caller path to a target path. When the rooted file system supplies it, this function
    /// can throw UnauthorizedAccessException for paths that climb above the root, before the target
    /// is touched.
    /// </summary>
    private readonly Func<string, string> _pathProvider;
    private readonly IAsyncDirectory _target;

    public ChRootAsyncDirectory(IAsyncFileSystem fileSystem, IAsyncDirectory target, Func<string, string> pathProvider)
    {
        FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _pathProvider = pathProvider ?? throw new ArgumentNullException(nameof(pathProvider));
    }

    public IAsyncFileSystem FileSystem { get; }

    /// <summary>
    /// Awaits the target's creation first, so a failed create never yields an info object.
    /// </summary>
    public async Task<IAsyncDirectoryInfo> CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        await _target.CreateDirectoryAsync(_pathProvider(path), cancellationToken);
        // The info object holds the path the caller passed, not the mapped path that was actually
        // created.
        return new AsyncDirectoryInfo(path);
    }

    public Task DeleteAsync(string path, bool recursive, CancellationToken cancellationToken = default)
    {
        return _target.DeleteAsync(_pathProvider(path), recursive, cancellationToken);
    }

    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        return _target.ExistsAsync(_pathProvider(path), cancellationToken);
    }

    /// <summary>
    /// These methods are not iterators, so the path is mapped when the method is called. A mapping
    /// exception is therefore thrown immediately rather than on first enumeration, and the target
    /// controls when the enumeration itself runs.
    /// </summary>
    public IEnumerable<string> GetFiles(string path, CancellationToken cancellationToken = default)
    {
        return _target.GetFiles(_pathProvider(path), cancellationToken);
    }

    public IEnumerable<string> GetFiles(string path, string pattern, CancellationToken cancellationToken = default)
    {
        return _target.GetFiles(_pathProvider(path), pattern, cancellationToken);
    }

    public IEnumerable<string> GetFiles(string path, string pattern, SearchOption searchOption, CancellationToken cancellationToken = default)
    {
        return _target.GetFiles(_pathProvider(path), pattern, searchOption, cancellationToken);
    }

    public IEnumerable<string> GetDirectories(string path, CancellationToken cancellationToken = default)
    {
        return _target.GetDirectories(_pathProvider(path), cancellationToken);
    }

    public IEnumerable<string> GetDirectories(string path, string pattern, CancellationToken cancellationToken = default)
    {
        return _target.GetDirectories(_pathProvider(path), pattern, cancellationToken);
    }

    public IEnumerable<string> GetDirectories(string path, string pattern, SearchOption searchOption, CancellationToken cancellationToken = default)
    {
        return _target.GetDirectories(_pathProvider(path), pattern, searchOption, cancellationToken);
    }
}
