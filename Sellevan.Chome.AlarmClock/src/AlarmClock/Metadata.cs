/*
 * Shared constants for the alarm clock driver: product id, log prefix, storage folder, state file
 * name and store link, plus building each instance's folder.
 */
namespace Sellevan.Chome.AlarmClock
{
    public static class Metadata
    {
        public const string ProductId  = "CHALARMCLOCK";
        public const string LogPrefix  = "[AlarmClock] ";
        public const string DataFolder = "/user/Data/ThirdParty/SELLEVAN/CHALARMCLOCK";
        public const string StateFileName = "state.json";
        public const string StoreUrl = "https://shop.example/products/CHALARMCLOCK";

        /// <summary>
        /// Each instance id gets its own subfolder of DataFolder, so an id of "7" yields DataFolder
        /// followed by "/7".
        /// </summary>
        public static string StateFolder(string instanceId)
        {
            return DataFolder + "/" + instanceId;
        }
    }
}
