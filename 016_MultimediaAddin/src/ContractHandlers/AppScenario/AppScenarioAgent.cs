using System;
using Evritra.VantageService.Utilities;

namespace MultimediaAddin.ContractHandlers.AppScenario
{
    /// <summary>
    /// The app-scenario feature (the audio profile follows the app in use): its on/off status, kept per user;
    /// while it is on the addin asks to be kept alive.
    /// </summary>
    public class AppScenarioAgent
    {
        private const string RegPath = @"Software\Evritra\VantageService\AddinData\MultimediaAddin\AppScenario";

        private static readonly Lazy<AppScenarioAgent> _instance = new Lazy<AppScenarioAgent>(() => new AppScenarioAgent());

        private static bool _running;

        private AppScenarioAgent()
        {
            _running = IsFeatureEnabled();
            CommonRequest.RequestKeepAlive();
        }

        public static AppScenarioAgent GetInstance() => _instance.Value;

        /// <summary>
        /// Whether the addin must stay loaded: the feature is on and the agent runs.
        /// </summary>
        public static bool GetAliveStatus() => _running;

        public bool IsFeatureEnabled() => CommonRequest.ReadRegBool(RegPath, "FeatureStatus");

        public void SetFeatureStatus(bool enabled)
        {
            CommonRequest.WriteRegBool(RegPath, "FeatureStatus", enabled);
            _running = enabled;
            CommonRequest.RequestKeepAlive();
        }

        /// <summary>
        /// Stops the agent: on uninstall or unload (0) the feature is also turned off, on exit (1) its status
        /// stays for the next start.
        /// </summary>
        public void RestoreStatus(int reason)
        {
            LogUtil.Logger.Info("AppScenario: restore status, reason " + reason);
            if (reason == 0)
            {
                CommonRequest.WriteRegBool(RegPath, "FeatureStatus", false);
            }

            _running = false;
            CommonRequest.RequestKeepAlive();
        }
    }
}
