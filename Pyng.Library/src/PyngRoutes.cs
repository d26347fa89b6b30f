/*
 * Builds absolute request URLs and the scene-recall write route.
 */
using System.Globalization;

namespace Pyng.Library
{
    /// <summary>The API's routes, relative to the base path.</summary>
    public static class PyngRoutes
    {
        /// <summary>scheme://host/basePath/route; a null scheme is https.</summary>
        public static string Url(string route, string host, string scheme, string basePath)
        {
            string path = string.IsNullOrEmpty(basePath) ? string.Empty : basePath.Trim('/') + "/";
            return (scheme ?? "https") + "://" + host.TrimEnd('/') + "/" + path + (route ?? string.Empty).TrimStart('/');
        }

        public static class Writes
        {
            public static string RecallScene(int sceneId)
            {
                // Scene 7 gives "scenes/recall/7".
                return "scenes/recall/" + sceneId.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
