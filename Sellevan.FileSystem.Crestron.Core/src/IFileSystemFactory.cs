/*
 * Declares how callers obtain synchronous and asynchronous file system instances without choosing
 * the implementation.
 */
using Sellevan.FileSystem.Abstractions;
using System.IO.Abstractions;

namespace Sellevan.FileSystem.Crestron.Core
{
	public interface IFileSystemFactory
	{
		IFileSystem CreateFileSystem();
		IAsyncFileSystem CreateAsyncFileSystem();
	}
}
