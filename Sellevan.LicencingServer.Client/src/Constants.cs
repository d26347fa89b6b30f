/*
 * Supplies three fixed key strings, which the licensing client maps to HMAC key numbers one to
 * three.
 */
namespace Sellevan.LicencingServer.Client
{
    public static class Constants
    {
        public static string SecretKey1 => "SECRET_KEY_1_PLACEHOLDER";

        public static string SecretKey2 => "SECRET_KEY_2_PLACEHOLDER";

        public static string SecretKey3 => "SECRET_KEY_3_PLACEHOLDER";
    }
}
