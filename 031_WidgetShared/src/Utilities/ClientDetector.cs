using System;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json.Linq;

namespace WidgetShared.Utilities
{
    /// <summary>
    /// Tells the client from the installed apps: Baiying when its app is installed and no Vantage app is, else Vantage.
    /// </summary>
    public static class ClientDetector
    {
        private const string VantageFilter = "{\"or\": [{\"InstalledApps.Any\": \"E046963F.EvritraCompanion_k1h2ywk1493x8\"}, {\"InstalledApps.Any\": \"E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8\"}]}";

        private const string BaiyingFilter = "{\"InstalledApps.Any\": \"ElbeVo\"}";

        public static ClientType GetClientType()
        {
            var type = !IsInstalled(VantageFilter) && IsInstalled(BaiyingFilter) ? ClientType.Baiying : ClientType.Vantage;
            Logger.Info("Client type detected: " + type);
            return type;
        }

        private static bool IsInstalled(string filter)
        {
            try
            {
                return new LogicProcessor().Evaluate(JToken.Parse(filter), new DefaultFilterDataDict()).IsTruthy();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to evaluate filter " + filter + ": " + ex.Message);
                return false;
            }
        }
    }
}
