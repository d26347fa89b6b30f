/*
 * Unpacks compressed bytes into a directory, optionally replacing existing files.
 */
using System.Threading.Tasks;

namespace BaseComponent
{
    public interface ICompressedFileExtractor
    {
        Task ExtractCompressedFileToAsync(byte[] data, string destinationDirectory, bool overwrite = false);
    }
}
