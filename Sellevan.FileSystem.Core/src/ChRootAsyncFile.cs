/*
 * Wraps a file service so that every path argument is translated by a mapping function before it
 * reaches the wrapped service. Each method maps its path arguments and forwards everything else
 * unchanged: contents, bytes, encoding, the overwrite flag and the cancellation token. The result,
 * or the task, comes straight from the target. Methods that take two paths map each one
 * separately, so both must be accepted by the mapping function.
 */
using Sellevan.FileSystem.Abstractions;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.FileSystem.Core;

public class ChRootAsyncFile : IAsyncFile
{
    private readonly Func<string, string> _pathProvider;
    private readonly IAsyncFile _target;

    public ChRootAsyncFile(IAsyncFileSystem fileSystem, IAsyncFile target, Func<string, string> pathProvider)
    {
        FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _pathProvider = pathProvider ?? throw new ArgumentNullException(nameof(pathProvider));
    }

    public IAsyncFileSystem FileSystem { get; }

    /// <summary>
    /// None of these methods is async, so an exception from the mapping function is thrown directly
    /// to the caller instead of being stored in the returned task. For example, an escaping path
    /// throws here rather than returning a task that completes with false.
    /// </summary>
    public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        return _target.ExistsAsync(_pathProvider(path), cancellationToken);
    }

    public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default)
    {
        return _target.ReadAllBytesAsync(_pathProvider(path), cancellationToken);
    }

    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default)
    {
        return _target.ReadAllTextAsync(_pathProvider(path), cancellationToken);
    }

    public Task<IEnumerable<string>> ReadLinesAsync(string path, CancellationToken cancellationToken = default)
    {
        return _target.ReadLinesAsync(_pathProvider(path), cancellationToken);
    }

    public Task DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        return _target.DeleteAsync(_pathProvider(path), cancellationToken);
    }

    public Task WriteAllTextAsync(string path, string contents, Encoding encoding, CancellationToken cancellationToken = default)
    {
        return _target.WriteAllTextAsync(_pathProvider(path), contents, encoding, cancellationToken);
    }

    public Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
    {
        return _target.WriteAllBytesAsync(_pathProvider(path), bytes, cancellationToken);
    }

    /// <summary>
    /// The source is mapped before the destination. If either mapping throws, the target's move is
    /// never called, so no partial move can start from this method.
    /// </summary>
    public Task MoveAsync(string sourceFileName, string destFileName, bool overwrite, CancellationToken cancellationToken = default)
    {
        return _target.MoveAsync(_pathProvider(sourceFileName), _pathProvider(destFileName), overwrite, cancellationToken);
    }

    /// <summary>
    /// Follows the same mapping rules as MoveAsync. Both ends of the copy must resolve inside the
    /// mapped area before the target is asked to copy.
    /// </summary>
    public Task CopyAsync(string sourceFileName, string destFileName, bool overwrite, CancellationToken cancellationToken = default)
    {
        return _target.CopyAsync(_pathProvider(sourceFileName), _pathProvider(destFileName), overwrite, cancellationToken);
    }
}
