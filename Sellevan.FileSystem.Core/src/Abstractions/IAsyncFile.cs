/*
 * Declares the file operations of an async file system: existence checks, whole-file reads and
 * writes, delete, move and copy, each returning a task and taking an optional cancellation token.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.FileSystem.Abstractions;

public interface IAsyncFile
{
    Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default);

    Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default);

    Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default);

    Task<IEnumerable<string>> ReadLinesAsync(string path, CancellationToken cancellationToken = default);

    Task DeleteAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller always picks the encoding; there is no overload without one.
    /// </summary>
    Task WriteAllTextAsync(string path, string contents, Encoding encoding, CancellationToken cancellationToken = default);

    Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default);

    /// <summary>
    /// overwrite decides whether an existing destination may be replaced.
    /// </summary>
    Task MoveAsync(string sourceFileName, string destFileName, bool overwrite, CancellationToken cancellationToken = default);

    Task CopyAsync(string sourceFileName, string destFileName, bool overwrite, CancellationToken cancellationToken = default);
}
