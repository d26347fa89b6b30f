using System;
using Sellevan.Core.IO;
using Sellevan.FileSystem.Abstractions;
using Sellevan.Logging.Abstractions;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace BaseComponent
{
    /// <summary>
    /// This class is used to extract a compressed file to a destination directory.
    /// </summary>
    public class ZipCompressedFileExtractor : ICompressedFileExtractor
    {
        private readonly ICompressedFileReader _compressedFileReader;
        private readonly IAsyncFileSystem _fileSystem;
        private readonly ILog _log;

        public ZipCompressedFileExtractor(ICompressedFileReader compressedFileReader, IAsyncFileSystem fileSystem, ILog log)
        {
            _compressedFileReader = compressedFileReader ?? throw new ArgumentNullException(nameof(compressedFileReader));
            _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// This method is used to extract a compressed file to a destination directory.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="destinationDirectory"></param>
        /// <param name="overwrite"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public async Task ExtractCompressedFileToAsync(byte[] data, string destinationDirectory, bool overwrite = false)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (string.IsNullOrEmpty(destinationDirectory))
            {
                throw new ArgumentException(destinationDirectory + " cannot be null or empty.");
            }

            // Get the list of entries in the zip file.
            IEnumerable<string> entryFileNames = await _compressedFileReader.GetEntryFileNamesAsync(data);

            foreach (string entry in entryFileNames)
            {
                if (!string.IsNullOrWhiteSpace(entry))
                {
                    string entryFullPath = _fileSystem.Path.Combine(destinationDirectory, entry); // Create the full path for the entry file.
                    if (!IsWithinDirectory(entryFullPath, destinationDirectory))
                    {
                        _log.Event(LogEventLevel.Debug, "Entry '{0}' lies outside the destination directory. Skipping.", entry);
                        continue;
                    }
                    string directoryPath = _fileSystem.Path.GetDirectoryName(entryFullPath); // The directory path for the entry file to be created.
                    await _fileSystem.Directory.CreateDirectoryAsync(directoryPath); // Creates the directory for the entries AND any subdirectory.

                    if (!entry.EndsWith("/")) // If the entry is a file and not a directory.
                    {
                        if (overwrite && await _fileSystem.File.ExistsAsync(entryFullPath)) // If the file already exists, check if we should overwrite it.
                        {
                            _log.Event(LogEventLevel.Debug, "File '{0}' already exists. Overwriting.", entryFullPath); // Log the event.
                            await _fileSystem.File.DeleteAsync(entryFullPath); // Delete the file.
                        }
                        else if (!overwrite && await _fileSystem.File.ExistsAsync(entryFullPath)) // Without overwrite an existing file is kept.
                        {
                            _log.Event(LogEventLevel.Debug, "File '{0}' already exists. Skipping.", entryFullPath);
                            continue;
                        }

                        // Get the decompressed stream of the entry from the zip
                        using (Stream entryStream = await _compressedFileReader.GetDecompressedStreamAsync(data, entry))
                        {
                            using (Stream fileStream = _fileSystem.FileStream.Create(entryFullPath, FileMode.OpenOrCreate, FileAccess.Write)) // Create a file stream to write to the directory
                            {
                                await entryStream.CopyToAsync(fileStream); // Copy the decompressed file to the file stream
                            }
                        }
                    }
                }
            }
        }

        private static bool IsWithinDirectory(string path, string directory)
        {
            string root = System.IO.Path.GetFullPath(directory).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
