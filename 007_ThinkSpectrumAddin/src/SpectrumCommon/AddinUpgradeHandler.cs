using Evritra.VantageService.Utilities.Addin;

namespace SpectrumCommon
{
    /// <summary>
    /// Runs at session logon and unlock, before the capability check: the first time another version of the addin
    /// runs for the user, the capability an earlier version cached is dropped, so that the display core is asked again.
    /// </summary>
    public static class AddinUpgradeHandler
    {
        private const string KeyAddinVersion = "OLEDSettings-AddinVersion";

        private const string KeyCapableSetting = "OLEDSettings-Capable";

        public static void Handle()
        {
            string version = typeof(AddinUpgradeHandler).Assembly.GetName().Version.ToString();
            if (AddinSetting.CurrentUser.Read(KeyAddinVersion) != version)
            {
                AddinSetting.CurrentUser.Write(KeyCapableSetting, string.Empty);
                AddinSetting.CurrentUser.Write(KeyAddinVersion, version);
            }
        }
    }
}
