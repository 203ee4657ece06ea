/*
 * Reads one cloud setting by id from the add-in environment. If the lookup throws, it logs the
 * error and returns an empty string, so callers only need to test for empty.
 */
namespace UsageReminder.Services
{
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities.LogUtil;

    public class AddinSettingsAgent
    {
        public AddinSettingsAgent()
        {
        }

        public static string GetSettings(string settingId)
        {
            string settingsValue = string.Empty;

            try
            {
                settingsValue = AddinEnvironment.CloudSettings[settingId];
            }
            catch (System.Exception ex)
            {
                Logger.Log(Logger.Level.Error, $"Notification: AddinSettingsAgent-GetSettings failed, exception is {ex.Message}.");
            }
            
            return settingsValue;
        }
    }
}
