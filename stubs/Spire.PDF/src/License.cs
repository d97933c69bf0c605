// Stand-in for Spire.License: the licence key calls the app makes at start-up. The stand-in has no licensed
// features to unlock; it only keeps the key it was given.
namespace Spire.License
{
    public static class LicenseProvider
    {
        internal static string Key { get; private set; }

        public static void SetLicenseKey(string key)
        {
            Key = key;
        }

        public static void LoadLicense()
        {
        }
    }
}
