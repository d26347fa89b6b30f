/*
 * Holds a component's name and version string, read from JSON.
 */
namespace BaseComponent
{
	public class ComponentVersionInfo
	{
		public string Name { get; set ; }
        public string Version { get; set; }
	}

}
