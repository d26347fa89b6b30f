using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace Sellevan.Core.IO;

/// <summary>
/// Reads zip data. Entry names are the archive's full names ("dir/" for a folder); an entry's
/// contents come back in a memory stream, so it outlives the archive.
/// </summary>
public class ZipFileReader : ICompressedFileReader
{
    public Task<IEnumerable<string>> GetEntryFileNamesAsync(byte[] data)
    {
        using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
        {
            return Task.FromResult<IEnumerable<string>>(zip.Entries.Select(e => e.FullName).ToList());
        }
    }

    public async Task<Stream> GetDecompressedStreamAsync(byte[] data, string entryName)
    {
        using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
        using (var entryStream = zip.GetEntry(entryName).Open())
        {
            var result = new MemoryStream();
            await entryStream.CopyToAsync(result);
            result.Position = 0;
            return result;
        }
    }
}
