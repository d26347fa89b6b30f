/*
 * Fetches a named resource as a stream, through an asynchronous call.
 */
using System.IO;
using System.Threading.Tasks;

namespace BaseComponent
{
    public interface IResourceLoader
    {
        Task<Stream> GetResourceAsync(string resourceName);
    }
}
