/*
 * Fetches a component's online version record and installs its archive into two locations.
 */
using System.Threading.Tasks;

namespace BaseComponent
{
	public interface IComponentClient
	{
		Task GetZipAsync(string componentName, string storageLocation, string assetLocation);
		Task<ComponentVersionInfo> GetVersionAsync(string componentName);
	}

}
