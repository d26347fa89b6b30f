/*
 * Gives a directory API whose operations are all virtual and all fail with NotImplementedException
 * until a derived class replaces them. The only state is the file system passed to the
 * constructor, kept in a get-only property. No method here calls another, so each overload and
 * each local or UTC variant must be overridden on its own. A derived class that replaces one
 * GetFiles overload still throws from the other two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Security.AccessControl;

namespace Sellevan.FileSystem.Core;

/// <summary>
/// Base implementation of IDirectory in which every member throws NotImplementedException.
/// Subclasses override only the members they support.
/// </summary>
public class DirectoryBase : IDirectory
{
    /// <summary>
    /// The file system is stored as given and not checked for null.
    /// </summary>
    public DirectoryBase(IFileSystem fileSystem)
    {
        // Assigned once here; the property has no setter, so this reference stays fixed for the
        // object's lifetime and derived classes read it but cannot replace it.
        FileSystem = fileSystem;
    }

    /// <summary>
    /// Exposes the file system handed to the constructor, which lets a derived class reach its
    /// sibling file and path operations.
    /// </summary>
    public IFileSystem FileSystem { get; }

    /// <summary>
    /// The security-taking overload below does not forward here, so overriding this one leaves that
    /// one throwing.
    /// </summary>
    public virtual IDirectoryInfo CreateDirectory(string path)
    {
        throw new NotImplementedException();
    }

    public virtual IDirectoryInfo CreateDirectory(string path, DirectorySecurity directorySecurity)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Calls to the one-argument form do not reach the recursive form, so both need their own
    /// override.
    /// </summary>
    public virtual void Delete(string path)
    {
        throw new NotImplementedException();
    }

    public virtual void Delete(string path, bool recursive)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Throws rather than returning false when not overridden, so a caller probing for a directory
    /// gets an exception instead of an answer.
    /// </summary>
    public virtual bool Exists(string path)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Each access-control overload is independent; overriding one leaves the other throwing.
    /// </summary>
    public virtual DirectorySecurity GetAccessControl(string path)
    {
        throw new NotImplementedException();
    }

    public virtual DirectorySecurity GetAccessControl(string path, AccessControlSections includeSections)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The local and UTC getters are separate, so a derived class that supplies only UTC times
    /// still throws here.
    /// </summary>
    public virtual DateTime GetCreationTime(string path)
    {
        throw new NotImplementedException();
    }

    public virtual DateTime GetCreationTimeUtc(string path)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Paired with SetCurrentDirectory; a derived class that tracks a current directory needs to
    /// override both.
    /// </summary>
    public virtual string GetCurrentDirectory()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The three GetDirectories overloads do not share a body, so supplying defaults for the
    /// pattern or search option is up to each override.
    /// </summary>
    public virtual string[] GetDirectories(string path)
    {
        throw new NotImplementedException();
    }

    public virtual string[] GetDirectories(string path, string searchPattern)
    {
        throw new NotImplementedException();
    }

    public virtual string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }

    public virtual string GetDirectoryRoot(string path)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Same rule as GetDirectories: each of the three overloads throws until overridden separately.
    /// </summary>
    public virtual string[] GetFiles(string path)
    {
        throw new NotImplementedException();
    }

    public virtual string[] GetFiles(string path, string searchPattern)
    {
        throw new NotImplementedException();
    }

    public virtual string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The three overloads are separate from GetFiles and GetDirectories, so no combined result is
    /// built from them.
    /// </summary>
    public virtual string[] GetFileSystemEntries(string path)
    {
        throw new NotImplementedException();
    }

    public virtual string[] GetFileSystemEntries(string path, string searchPattern)
    {
        throw new NotImplementedException();
    }

    public virtual string[] GetFileSystemEntries(string path, string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Access and write time getters follow the same split: each local and UTC form must be
    /// overridden on its own.
    /// </summary>
    public virtual DateTime GetLastAccessTime(string path)
    {
        throw new NotImplementedException();
    }

    public virtual DateTime GetLastAccessTimeUtc(string path)
    {
        throw new NotImplementedException();
    }

    public virtual DateTime GetLastWriteTime(string path)
    {
        throw new NotImplementedException();
    }

    public virtual DateTime GetLastWriteTimeUtc(string path)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Takes no path, so an override decides the list from its own state rather than from an
    /// argument.
    /// </summary>
    public virtual string[] GetLogicalDrives()
    {
        throw new NotImplementedException();
    }

    public virtual IDirectoryInfo GetParent(string path)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Takes a source and a destination name; nothing here checks either before the throw.
    /// </summary>
    public virtual void Move(string sourceDirName, string destDirName)
    {
        throw new NotImplementedException();
    }

    public virtual void SetAccessControl(string path, DirectorySecurity directorySecurity)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Each setter throws independently of its matching getter, so overriding one side leaves the
    /// other failing.
    /// </summary>
    public virtual void SetCreationTime(string path, DateTime creationTime)
    {
        throw new NotImplementedException();
    }

    public virtual void SetCreationTimeUtc(string path, DateTime creationTimeUtc)
    {
        throw new NotImplementedException();
    }

    public virtual void SetCurrentDirectory(string path)
    {
        throw new NotImplementedException();
    }

    public virtual void SetLastAccessTime(string path, DateTime lastAccessTime)
    {
        throw new NotImplementedException();
    }

    public virtual void SetLastAccessTimeUtc(string path, DateTime lastAccessTimeUtc)
    {
        throw new NotImplementedException();
    }

    public virtual void SetLastWriteTime(string path, DateTime lastWriteTime)
    {
        throw new NotImplementedException();
    }

    public virtual void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The body has no yield, so the exception is raised at the call itself, not when the sequence
    /// is first enumerated.
    /// </summary>
    public virtual IEnumerable<string> EnumerateDirectories(string path)
    {
        throw new NotImplementedException();
    }

    public virtual IEnumerable<string> EnumerateDirectories(string path, string searchPattern)
    {
        throw new NotImplementedException();
    }

    public virtual IEnumerable<string> EnumerateDirectories(string path, string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Raised at the call, as with EnumerateDirectories; these overloads are not linked to
    /// GetFiles.
    /// </summary>
    public virtual IEnumerable<string> EnumerateFiles(string path)
    {
        throw new NotImplementedException();
    }

    public virtual IEnumerable<string> EnumerateFiles(string path, string searchPattern)
    {
        throw new NotImplementedException();
    }

    public virtual IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Every overload of this last group throws on call until a derived class replaces it.
    /// </summary>
    public virtual IEnumerable<string> EnumerateFileSystemEntries(string path)
    {
        throw new NotImplementedException();
    }

    public virtual IEnumerable<string> EnumerateFileSystemEntries(string path, string searchPattern)
    {
        throw new NotImplementedException();
    }

    public virtual IEnumerable<string> EnumerateFileSystemEntries(string path, string searchPattern, SearchOption searchOption)
    {
        throw new NotImplementedException();
    }
}
