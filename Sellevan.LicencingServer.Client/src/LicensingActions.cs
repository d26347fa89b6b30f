/*
 * Holds the fixed string names for three licensing actions: activate, deactivate and status check.
 */
namespace Sellevan.LicencingServer.Client {
    public static class LicensingActions {
        public const string DEACTIVATE = "deactivate";
        public const string ACTIVATE   = "activate";
        public const string STATUS_CHECK = "status-check";
    }
}
