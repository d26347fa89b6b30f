using System.IO.Abstractions;

namespace Sellevan.FileSystem.Abstractions;

/// <summary>
/// A file system whose directory and file calls return tasks. Streams and path work stay
/// synchronous, as in System.IO.Abstractions.
/// </summary>
public interface IAsyncFileSystem
{
    IAsyncDirectory Directory { get; }

    IAsyncFile File { get; }

    IFileStreamFactory FileStream { get; }

    IPath Path { get; }
}
