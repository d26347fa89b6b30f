using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Sellevan.Core.IO;

/// <summary>
/// Reads a compressed file held in memory: the names of its entries, and each entry's contents.
/// </summary>
public interface ICompressedFileReader
{
    Task<IEnumerable<string>> GetEntryFileNamesAsync(byte[] data);

    Task<Stream> GetDecompressedStreamAsync(byte[] data, string entryName);
}
