/*
 * Declares directory operations for an async file system. Creating, deleting and checking a
 * directory return tasks, while file and subdirectory listings return their paths directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.FileSystem.Abstractions;

public interface IAsyncDirectory
{
    Task<IAsyncDirectoryInfo> CreateDirectoryAsync(string path, CancellationToken cancellationToken = default);

    Task DeleteAsync(string path, bool recursive, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// The overloads add a search pattern and then a SearchOption, and return their paths at once
    /// rather than a task.
    /// </summary>
    IEnumerable<string> GetFiles(string path, CancellationToken cancellationToken = default);

    IEnumerable<string> GetFiles(string path, string pattern, CancellationToken cancellationToken = default);

    IEnumerable<string> GetFiles(string path, string pattern, SearchOption searchOption, CancellationToken cancellationToken = default);

    IEnumerable<string> GetDirectories(string path, CancellationToken cancellationToken = default);

    IEnumerable<string> GetDirectories(string path, string pattern, CancellationToken cancellationToken = default);

    IEnumerable<string> GetDirectories(string path, string pattern, SearchOption searchOption, CancellationToken cancellationToken = default);
}
