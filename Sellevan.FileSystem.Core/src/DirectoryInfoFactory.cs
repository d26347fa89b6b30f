/*
 * Creates DirectoryInfo objects tied to the file system given at construction. The DirectoryInfo
 * constructor rejects null or blank names.
 */
using System;
using System.IO.Abstractions;

namespace Sellevan.FileSystem.Core;

public class DirectoryInfoFactory : IDirectoryInfoFactory
{
    private readonly IFileSystem _fileSystem;

    public DirectoryInfoFactory(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
    }

    public IDirectoryInfo FromDirectoryName(string directoryName)
    {
        // A new object is created on each call, and nothing touches the disk until one of its
        // members is used.
        return new DirectoryInfo(_fileSystem, directoryName);
    }
}
