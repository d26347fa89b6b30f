/*
 * Serves manifest resources from one assembly. The lookup runs synchronously and is wrapped in a
 * completed task, so an unknown name yields a null stream.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace BaseComponent
{
    public class ManifestResourceLoader : IResourceLoader
    {
        private readonly Assembly _targetAssembly;

        public ManifestResourceLoader(Assembly targetAssembly)
        {
            _targetAssembly = targetAssembly;
        }

        public Task<Stream> GetResourceAsync(string resourceName)
        {
            return Task.FromResult(_targetAssembly.GetManifestResourceStream(resourceName));
        }
    }
}
