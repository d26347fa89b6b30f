using System;
using System.Net.Http;
using System.Threading.Tasks;
using Sellevan.Core.Utils;
using Sellevan.Logging.Abstractions;
using Newtonsoft.Json;

namespace BaseComponent
{
	public sealed class ComponentClient : IComponentClient
	{
		public const string COMPONENT_URL_DEFAULT = "https://components.example/updates/";
		private readonly string _componentUrl;

		private readonly IHttpClient _httpClient;
		private readonly ILog _log;
		private readonly ICompressedFileExtractor _compressedFileExtractor;

		public ComponentClient(IHttpClient httpClient, string componentUrl, ICompressedFileExtractor compressedFileExtractor, ILog log)
		{
			_httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
			_log = log ?? throw new ArgumentNullException(nameof(log));
			_compressedFileExtractor = compressedFileExtractor ?? throw new ArgumentNullException(nameof(compressedFileExtractor));
			_componentUrl = componentUrl?.TrimEnd('/'); // the URLs below add the "/"
		}
        /// <summary>
        /// Asynchronously retrieves the version information from a component update.
        /// </summary>
        /// <param name="componentName">The name of the component used to construct the URL for the version information.</param>
        /// <returns>The version information of the online component update, or null if it could not be retrieved.</returns>
        public async Task<ComponentVersionInfo> GetVersionAsync(string componentName)
		{
			var url = _componentUrl + "/" + componentName + ".version.json";
			try
            {
				using (var request = new HttpRequestMessage { RequestUri = new Uri(url), Method = HttpMethod.Get })
				using (var response = await _httpClient.SendAsync(request))
				{
					if (!response.IsSuccessStatusCode)
					{
						return null;
					}

					var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false); // Asynchronously read the response content as a string
					return JsonConvert.DeserializeObject<ComponentVersionInfo>(content); // Deserialize the JSON content into the ComponentVersionInfo object
				}
			}
			catch (Exception e)
			{
				_log.Exception(e, "Error on running " + nameof(GetVersionAsync) + ".");
                return null;
			}
		}

        /// <summary>
        /// Asynchronously downloads the compressed component file from the URL and extracts it to the storage and asset locations.
        /// </summary>
        /// <param name="componentName">Name of the component used to construct the URL</param>
        /// <param name="storageLocation">the storage location used to store component</param>
        /// <param name="assetLocation">the asset location used to store component</param>
        /// <returns></returns>
        public async Task GetZipAsync(string componentName, string storageLocation, string assetLocation)
		{
			var url = _componentUrl + "/" + componentName + ".zip";

			try
			{
                // Asynchronously get a stream from the URL.
                using (var stream = await _httpClient.GetStreamAsync(url))
				{
                    // Use a MemoryStream to copy the stream from the asynchronous operation.
					using (var memoryStream = new System.IO.MemoryStream())
                    {
						await stream.CopyToAsync(memoryStream);
                        await _compressedFileExtractor.ExtractCompressedFileToAsync(memoryStream.ToArray(), storageLocation, true); // Pass the memory stream array of the downloaded compressed file and the storage location to the compressedFileExtractor
						await _compressedFileExtractor.ExtractCompressedFileToAsync(memoryStream.ToArray(), assetLocation, true); // Pass the memory stream array of the downloaded compressed file and the asset location to the compressedFileExtractor
					}
				}
			}
			catch (Exception e)
			{
                _log.Exception(e, "Error on running " + nameof(GetZipAsync) + ".");
				throw; // the caller must not record the version as installed
			}
		}
	}

}
