/*
 * Confines a wrapped file system to a root folder. Each path given to its directory, file and
 * stream views is first normalised into a relative path and then combined with the root. Every
 * property access builds a fresh wrapper around the target's matching member, and all the wrappers
 * share one mapping lambda.
 */
using Sellevan.FileSystem.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;

namespace Sellevan.FileSystem.Core;

public class ChRootAsyncFileSystem : IAsyncFileSystem
{
    private readonly Func<string, string> _getRootPath;
    private readonly IAsyncFileSystem _target;

    public ChRootAsyncFileSystem(IAsyncFileSystem target, string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException($"'{nameof(rootPath)}' cannot be null or whitespace.", nameof(rootPath));

        _target = target ?? throw new ArgumentNullException(nameof(target));
        // Example: with root "/data" and path "a/./b/../c.txt", the segments reduce to "a" and
        // "c.txt", giving "/data/a/c.txt". An empty path maps to the root itself.
        _getRootPath = path => Path.Combine(rootPath, NormalizeRelativePath(path));
    }

    private string NormalizeRelativePath(string path)
    {
        if (path == null)
            throw new ArgumentNullException(nameof(path));

        var segments = new List<string>();
        foreach (var segment in path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
                continue;

            if (segment == "..")
            {
                // A ".." segment with nothing left to remove would leave the root, so it throws.
                // For example, "a/../../x" fails on its second "..".
                if (segments.Count == 0)
                    throw new UnauthorizedAccessException($"Path '{path}' is outside of the root folder.");

                segments.RemoveAt(segments.Count - 1);
                continue;
            }

            segments.Add(segment);
        }

        var relativePath = string.Join(Path.DirectorySeparatorChar.ToString(), segments);
        // The split has already removed leading separators, so this catches what remains, such as
        // a drive-qualified first segment like "C:" on Windows.
        if (System.IO.Path.IsPathRooted(relativePath))
            throw new UnauthorizedAccessException($"Path '{path}' is outside of the root folder.");

        return relativePath;
    }

    public IAsyncDirectory Directory => new ChRootAsyncDirectory(this, _target.Directory, _getRootPath);

    public IAsyncDirectoryInfoFactory DirectoryInfo => throw new NotImplementedException();

    public IAsyncFile File => new ChRootAsyncFile(this, _target.File, _getRootPath);

    public System.IO.Abstractions.IFileStreamFactory FileStream => new ChRootFileStreamFactory(_target.FileStream, _getRootPath);

    /// <summary>
    /// Path is not wrapped, so its results are in the target's terms.
    /// </summary>
    public System.IO.Abstractions.IPath Path => _target.Path;
}
