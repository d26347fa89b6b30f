/*
 * Creates file systems backed by the real local disk through System.IO.Abstractions.
 */
using Sellevan.FileSystem.Abstractions;
using Sellevan.FileSystem.Core;
using System.IO.Abstractions;

namespace Sellevan.FileSystem.Crestron.Core
{
	public class LocalFileSystemFactory : IFileSystemFactory
	{
		public IFileSystem CreateFileSystem()
		{
			return new System.IO.Abstractions.FileSystem();
		}

		public IAsyncFileSystem CreateAsyncFileSystem()
		{
			// Each call wraps a newly created synchronous file system, so no instance is shared
			// between calls.
			return new SyncToAsyncFileSystemAdapter(CreateFileSystem());
		}
	}
}
