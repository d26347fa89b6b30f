/*
 * Holds a directory path that must not be blank; the rooted directory wrapper returns one carrying
 * the caller's unmapped path.
 */
using System;

namespace Sellevan.FileSystem.Core;

public class AsyncDirectoryInfo : Abstractions.IAsyncDirectoryInfo
{
    public AsyncDirectoryInfo(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(fullName));

        FullName = fullName;
    }

    public string FullName { get; }
}
