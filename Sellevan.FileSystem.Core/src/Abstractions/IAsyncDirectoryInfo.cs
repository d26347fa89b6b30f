namespace Sellevan.FileSystem.Abstractions;

public interface IAsyncDirectoryInfo
{
    string FullName { get; }
}

/// <summary>
/// The type of ChRootAsyncFileSystem.DirectoryInfo. Nothing calls a member of it yet, so it has none.
/// </summary>
public interface IAsyncDirectoryInfoFactory
{
}
