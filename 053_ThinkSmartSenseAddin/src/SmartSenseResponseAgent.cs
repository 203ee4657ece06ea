using System;
using System.IO.Pipes;
using Microsoft.Win32;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin
{
    /// <summary>
    /// Capabilities and states behind Get-Capability: what the intelligent cooling service (LITSSVC) publishes
    /// under its IC key (machine generation, DYTC version, and one subkey per feature with its Capability), the
    /// smart sense service's Parameters key, the drivers' service keys, and whether the cooling service answers
    /// on its settings pipe.
    /// </summary>
    public class SmartSenseResponseAgent
    {
        private const string ITS_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\";
        private const string SMART_SENSE_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\SmartSense\Parameters";
        private const string SERVICES_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\";
        private const string PM_DRIVER_SERVICE = "PMDriver";
        private const string EM_DRIVER_SERVICE = "EnergyDrv";
        private const string ITS_PIPE_NAME = "com.evritra.its.pipe.setting";

        private static int ReadInt(string path, string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(path, false))
                {
                    return key == null ? 0 : Convert.ToInt32(key.GetValue(name, 0));
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static bool KeyExists(string path)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(path, false))
                {
                    return key != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool FeatureCapability(string feature)
        {
            return ReadInt(ITS_REGISTRY_PATH + feature, "Capability") != 0;
        }

        public string GetSmartSenseCapability()
        {
            return (ReadInt(SMART_SENSE_REGISTRY_PATH, "Capability") == 1).ToString();
        }

        public string GetKeyboardBacklightCapability()
        {
            return (ReadInt(SMART_SENSE_REGISTRY_PATH, SmartSenseContractConstants.Get.szAutoKeyboardBacklightControl) == 1).ToString();
        }

        /// <summary>
        /// The presence detection of the first interface (Version below 2), whose Capability is 1 or 0.
        /// </summary>
        public string GetLegacyHPDCapability()
        {
            string hpdPath = SMART_SENSE_REGISTRY_PATH + @"\HPD";
            return (ReadInt(hpdPath, SmartSenseContractConstants.Get.szVersion) < 2 && ReadInt(hpdPath, "Capability") == 1).ToString();
        }

        public int GetMachineGen()
        {
            return ReadInt(ITS_REGISTRY_PATH, SmartSenseContractConstants.Get.String_MachineGen);
        }

        public int GetDYTCVersion()
        {
            return ReadInt(ITS_REGISTRY_PATH, SmartSenseContractConstants.Get.szDYTCVersion);
        }

        public bool GetPMDriverState()
        {
            return KeyExists(SERVICES_REGISTRY_PATH + PM_DRIVER_SERVICE);
        }

        public bool GetEMDriverState()
        {
            return KeyExists(SERVICES_REGISTRY_PATH + EM_DRIVER_SERVICE);
        }

        /// <summary>
        /// The cooling service runs when it accepts a connection on its settings pipe.
        /// </summary>
        public bool GetITSSvcState()
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", ITS_PIPE_NAME, PipeDirection.InOut))
                {
                    pipe.Connect(1000);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool GetCQLCapability()
        {
            return FeatureCapability(SmartSenseContractConstants.Get.szCQL);
        }

        public bool GetTIOCapability()
        {
            return FeatureCapability(SmartSenseContractConstants.Get.szTIO);
        }

        public bool GetFHPCapability()
        {
            return FeatureCapability(SmartSenseContractConstants.Get.szFHP);
        }

        /// <summary>
        /// The MMC key's Capability has a bit a mode: 1 cool, 2 optimized, 3 performance.
        /// </summary>
        public bool GetMMCCapability(int mode)
        {
            return (ReadInt(ITS_REGISTRY_PATH + SmartSenseContractConstants.Get.szMMC, "Capability") & (1 << (mode - 1))) != 0;
        }

        public bool GetAMTCapability()
        {
            return FeatureCapability(SmartSenseContractConstants.Get.szAMT);
        }

        public bool GetMWSCapability()
        {
            return FeatureCapability(SmartSenseContractConstants.Get.szMWS);
        }

        public bool GetDGPUOFFCapability()
        {
            return FeatureCapability(SmartSenseContractConstants.Get.szDGPUOFF);
        }

        /// <summary>
        /// The power modes the PSC key offers, as the same hex form the power mode setting uses.
        /// </summary>
        public string GetPowerModeCapability()
        {
            return "0x" + ((uint)ReadInt(ITS_REGISTRY_PATH + SmartSenseContractConstants.Get.szPSC, "Capability")).ToString("x8");
        }
    }
}
