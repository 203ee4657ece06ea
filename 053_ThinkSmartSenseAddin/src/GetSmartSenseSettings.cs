using System;
using Microsoft.Win32;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin
{
    /// <summary>
    /// Reads the smart sense settings that the smart sense service keeps under its Parameters key, as set through
    /// its settings pipe (<see cref="IntelligentSensingPipe"/>): the feature switch (SST), the modes by their mode
    /// id (Mode2 browsing, Mode3 facedown, Mode5 walking), the browsing time in seconds and the screen lock (HPD).
    /// </summary>
    public class GetSmartSenseSettings
    {
        private const string SMART_SENSE_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\SmartSense\Parameters";

        private static readonly object RegistryLock = new object();

        /// <summary>
        /// The getters run in parallel, and Mono's registry answers defaults when one key is opened and closed from
        /// several threads at once: the key is read by one getter at a time.
        /// </summary>
        private static Setting Read(string key, string valueName, Func<int, string> format)
        {
            Setting setting = new Setting();
            setting.Key = key;
            lock (RegistryLock)
            {
                using (var registryKey = Registry.LocalMachine.OpenSubKey(SMART_SENSE_REGISTRY_PATH, false))
                {
                    setting.Value = format(registryKey == null ? 0 : Convert.ToInt32(registryKey.GetValue(valueName, 0)));
                }
            }
            return setting;
        }

        private static Setting ReadSwitch(string key, string valueName)
        {
            return Read(key, valueName, value => (value == 1).ToString());
        }

        public Setting getInterfaceVersion()
        {
            return new GetHPDSettings().getInterfaceVersion();
        }

        /// <summary>
        /// True when the display never turns off on battery (a DC display timeout of 0).
        /// </summary>
        public Setting isDcDisplayTimerNever()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szNeverMode;
            setting.Value = (new GetHPDSettings().getDisplayTimerDC().Value == "0").ToString();
            return setting;
        }

        public Setting getSmartSenseFeatureSetting()
        {
            return ReadSwitch(SmartSenseContractConstants.Get.szIsSmartSenseEnabled, "SST");
        }

        public Setting getWalkingModeSetting()
        {
            return ReadSwitch(SmartSenseContractConstants.Get.szWalkingMode, "Mode5");
        }

        public Setting getBrowsingModeSetting()
        {
            return ReadSwitch(SmartSenseContractConstants.Get.szBrowsingMode, "Mode2");
        }

        /// <summary>
        /// In minutes, as Set-SmartSenseSetting takes it.
        /// </summary>
        public Setting getBrowsingModeTime()
        {
            return Read(SmartSenseContractConstants.Get.szBrowsingModeTime, "BrowsingTime", seconds => (seconds / 60).ToString());
        }

        public Setting getFacedownModeSetting()
        {
            return ReadSwitch(SmartSenseContractConstants.Get.szFacedownMode, "Mode3");
        }

        public Setting getIRHPDSetting()
        {
            return ReadSwitch(SmartSenseContractConstants.Get.szHPD, "ScreenLock");
        }
    }
}
