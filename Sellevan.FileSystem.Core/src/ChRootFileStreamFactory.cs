/*
 * Opens streams through a wrapped stream factory, but only by path. Each path-based overload maps
 * its path through the root function and forwards the mode, access, share, buffer size and options
 * unchanged. Each overload that takes a SafeFileHandle or IntPtr throws NotSupportedException,
 * because a handle carries no path that the root function could check.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.IO.Abstractions;

namespace Sellevan.FileSystem.Core;

internal class ChRootFileStreamFactory : IFileStreamFactory
{
    /// <summary>
    /// Supplied by the rooted file system. It normalises the path and combines it with the root,
    /// and it throws UnauthorizedAccessException when the path would leave the root.
    /// </summary>
    private readonly Func<string, string> _getRootPath;
    private readonly IFileStreamFactory _target;

    public ChRootFileStreamFactory(IFileStreamFactory target, Func<string, string> getRootPath)
    {
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _getRootPath = getRootPath ?? throw new ArgumentNullException(nameof(getRootPath));
    }

    /// <summary>
    /// The path is mapped before the target is called, so a rejected path throws without any stream
    /// being opened. The target opens the file and owns its lifetime, and the returned stream goes
    /// back to the caller unwrapped.
    /// </summary>
    public Stream Create(string path, FileMode mode)
    {
        return _target.Create(_getRootPath(path), mode);
    }

    public Stream Create(string path, FileMode mode, FileAccess access)
    {
        return _target.Create(_getRootPath(path), mode, access);
    }

    public Stream Create(string path, FileMode mode, FileAccess access, FileShare share)
    {
        return _target.Create(_getRootPath(path), mode, access, share);
    }

    public Stream Create(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
    {
        return _target.Create(_getRootPath(path), mode, access, share, bufferSize);
    }

    public Stream Create(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
    {
        return _target.Create(_getRootPath(path), mode, access, share, bufferSize, options);
    }

    /// <summary>
    /// The useAsync flag is passed straight through, just as the options value is in the previous
    /// overload.
    /// </summary>
    public Stream Create(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, bool useAsync)
    {
        return _target.Create(_getRootPath(path), mode, access, share, bufferSize, useAsync);
    }

    /// <summary>
    /// This and the other handle-based overloads reject their input whatever the arguments, without
    /// calling the target. A caller holding a handle must reopen the file by a path under the root.
    /// </summary>
    public Stream Create(SafeFileHandle handle, FileAccess access)
    {
        throw new NotSupportedException("File handles are not supported for rooted filesystem. Use path instead.");
    }

    public Stream Create(SafeFileHandle handle, FileAccess access, int bufferSize)
    {
        throw new NotSupportedException("File handles are not supported for rooted filesystem. Use path instead.");
    }

    public Stream Create(SafeFileHandle handle, FileAccess access, int bufferSize, bool isAsync)
    {
        throw new NotSupportedException("File handles are not supported for rooted filesystem. Use path instead.");
    }

    public Stream Create(IntPtr handle, FileAccess access)
    {
        throw new NotSupportedException("File handles are not supported for rooted filesystem. Use path instead.");
    }

    public Stream Create(IntPtr handle, FileAccess access, bool ownsHandle)
    {
        throw new NotSupportedException("File handles are not supported for rooted filesystem. Use path instead.");
    }

    public Stream Create(IntPtr handle, FileAccess access, bool ownsHandle, int bufferSize)
    {
        throw new NotSupportedException("File handles are not supported for rooted filesystem. Use path instead.");
    }

    public Stream Create(IntPtr handle, FileAccess access, bool ownsHandle, int bufferSize, bool isAsync)
    {
        throw new NotSupportedException("File handles are not supported for rooted filesystem. Use path instead.");
    }
}
