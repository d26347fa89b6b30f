/*
 * Describes one directory by its full path and answers questions by asking an IFileSystem. Create,
 * CreateSubdirectory, Delete(bool), Exists and the pattern-based GetFiles forward to that file
 * system's Directory service. Path joins and file info objects also come from the file system. The
 * only state the object keeps is FullName, plus the attribute and creation-time properties. Those
 * properties simply store whatever is assigned and are not read from or written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Security.AccessControl;

namespace Sellevan.FileSystem.Core;

public class DirectoryInfo : DirectoryInfoBase
{
    public DirectoryInfo(IFileSystem fileSystem, string directoryName) : base(fileSystem)
    {
        if (string.IsNullOrWhiteSpace(directoryName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(directoryName));

        FullName = directoryName;
    }

    /// <summary>
    /// These auto-properties hold default values until they are set, and setting them changes
    /// nothing on disk.
    /// </summary>
    public override FileAttributes Attributes { get; set; }

    public override DateTime CreationTime { get; set; }

    public override DateTime CreationTimeUtc { get; set; }

    /// <summary>
    /// The file system is queried on every read, so the answer always reflects the current disk
    /// state.
    /// </summary>
    public override bool Exists => FileSystem.Directory.Exists(FullName);

    public override string Extension => throw new NotImplementedException();

    public override string FullName { get; }

    public override DateTime LastAccessTime { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

    public override DateTime LastAccessTimeUtc { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

    public override DateTime LastWriteTime { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

    public override DateTime LastWriteTimeUtc { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

    /// <summary>
    /// Splits on the primary separator only and takes the last piece. For example, "/a/b" gives
    /// "b". A trailing separator, as in "/a/b/", gives an empty string.
    /// </summary>
    public override string Name => FullName.Split(FileSystem.Path.DirectorySeparatorChar).LastOrDefault();

    public override IDirectoryInfo? Parent => throw new NotImplementedException();

    public override IDirectoryInfo Root => throw new NotImplementedException();

    public override void Create()
    {
        // Forwards FullName unchanged. Whether an existing directory is an error depends on the
        // file system's CreateDirectory.
        FileSystem.Directory.CreateDirectory(FullName);
    }

    public override void Create(DirectorySecurity directorySecurity)
    {
        throw new NotImplementedException();
    }

    public override IDirectoryInfo CreateSubdirectory(string path)
    {
        // The subdirectory path is joined to FullName by the file system's Path service. The
        // returned info object comes from the file system, not from this class.
        return FileSystem.Directory.CreateDirectory(FileSystem.Path.Combine(FullName, path));
    }

    public override void Delete()
    {
        throw new NotImplementedException();
    }

    public override void Delete(bool recursive)
    {
        // Forwards FullName and the recursive flag unchanged, so the file system decides what
        // happens with a non-empty directory.
        FileSystem.Directory.Delete(FullName, recursive);
    }

    public override IEnumerable<IDirectoryInfo> EnumerateDirectories()
    {
        throw new NotImplementedException();
    }

    public override IEnumerable<IDirectoryInfo> EnumerateDirectories(string searchPattern)
    {
        throw new NotImplementedException();
    }

    public override IEnumerable<IDirectoryInfo> EnumerateDirectories(string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }

    public override IEnumerable<IFileInfo> EnumerateFiles()
    {
        throw new NotImplementedException();
    }

    public override IEnumerable<IFileInfo> EnumerateFiles(string searchPattern)
    {
        throw new NotImplementedException();
    }

    public override IEnumerable<IFileInfo> EnumerateFiles(string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }

    public override IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos()
    {
        throw new NotImplementedException();
    }

    public override IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos(string searchPattern)
    {
        throw new NotImplementedException();
    }

    public override IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos(string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }

    public override DirectorySecurity GetAccessControl()
    {
        throw new NotImplementedException();
    }

    public override DirectorySecurity GetAccessControl(AccessControlSections includeSections)
    {
        throw new NotImplementedException();
    }

    public override IDirectoryInfo[] GetDirectories()
    {
        throw new NotImplementedException();
    }

    public override IDirectoryInfo[] GetDirectories(string searchPattern)
    {
        throw new NotImplementedException();
    }

    public override IDirectoryInfo[] GetDirectories(string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }

    public override IFileInfo[] GetFiles()
    {
        throw new NotImplementedException();
    }

    public override IFileInfo[] GetFiles(string searchPattern)
    {
        // Gets the matching path strings, turns each one into a file info object through the file
        // system's factory, and materialises the whole result into an array before returning.
        return FileSystem.Directory.GetFiles(FullName, searchPattern).Select(FileSystem.FileInfo.FromFileName).ToArray();
    }

    public override IFileInfo[] GetFiles(string searchPattern, SearchOption searchOption)
    {
        // Same as the overload above, with the search option forwarded so the file system decides
        // whether subdirectories are searched.
        return FileSystem.Directory.GetFiles(FullName, searchPattern, searchOption).Select(FileSystem.FileInfo.FromFileName).ToArray();
    }

    public override IFileSystemInfo[] GetFileSystemInfos()
    {
        throw new NotImplementedException();
    }

    public override IFileSystemInfo[] GetFileSystemInfos(string searchPattern)
    {
        throw new NotImplementedException();
    }

    public override IFileSystemInfo[] GetFileSystemInfos(string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }

    public override void MoveTo(string destDirName)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Nothing is cached here: Exists re-queries on each read, and the stored properties are not
    /// disk snapshots. Refresh therefore has nothing to reload.
    /// </summary>
    public override void Refresh()
    {
    }

    public override void SetAccessControl(DirectorySecurity directorySecurity)
    {
        throw new NotImplementedException();
    }
}
