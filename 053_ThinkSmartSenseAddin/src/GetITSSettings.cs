/*
 * Gathers intelligent-cooling and power-feature state from LITSSVC registry keys under HKLM, plus
 * some per-user preferences under HKCU, and packs each into a Setting whose Value is a boolean
 * string, a mode name or a hex-style flag string. Each getter opens its own keys, reads DWORDs
 * with 0 as the fallback and closes the keys in finally, so the calls are independent and share no
 * fields. getPowerControllerStatus first calls GetEfficiencyOptimzierVersion to choose between the
 * two private encoders. Failures are swallowed, and the preset or catch value is returned instead
 * of an exception. Some HKCU reads use CreateSubKey, so a query can create keys and, for
 * brightness control, write a preference value.
 */
using Microsoft.Win32;
using System;
using System.Text.RegularExpressions;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin
{
    public class GetITSSettings
    {
        private const string BIOS_REGISTRY_PATH = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string ITS_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\";
        private const string ITS_REGISTRY_PATH_PSC = @"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\PSC";
        private const string INTEL_REGISTRY_PATH_SS = @"SOFTWARE\Intel\SS";


        /// <summary>
        /// Returns "True" when the CQL key's CurrentSetting is 1. Only when no CQL key exists does
        /// it fall back to the TIO key, so CQL wins when both are present. With neither key, the
        /// preset "false" remains.
        /// </summary>
        public Setting getToggleStateForCQLorTIO()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szAutomatic;
            value.Value = "false";
            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + SmartSenseContractConstants.Get.szCQL, false);
                if (registryKey != null)
                {
                    value.Value = (((int)registryKey.GetValue("CurrentSetting", 0)) == 0x1).ToString();
                    registryKey.Close();
                    return value;
                }
                else
                {
                    registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + SmartSenseContractConstants.Get.szTIO, false);
                    if (registryKey != null)
                    {
                        value.Value = (((int)registryKey.GetValue("CurrentSetting", 0)) == 0x1).ToString();
                        registryKey.Close();
                        return value;
                    }
                }
            }
	        catch(System.Exception)
	        {

	        }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }
            return value;

        }

        /// <summary>
        /// This always reports "False" and never touches the registry.
        /// </summary>
        public Setting getFHPState()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szFHP;
            value.Value = false.ToString();
            return value;
        }
        
        public Setting getMMCState()
        {
            RegistryKey registryKey = null;
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szMMC;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + SmartSenseContractConstants.Get.szMMC, false);
                // A missing MMC key is reported as "NoCapability", which is distinct from the
                // values the switch produces.
                if (registryKey == null)
                {
                    value.Value = "NoCapability";
                    return value;
                }

                // The values 1, 2 and 3 select the three named modes. Any other number, including
                // a missing value read as 0, gives "Error".
                switch ((int)registryKey.GetValue("CurrentSetting", 0))
                {
                    case 1:
                        value.Value = SmartSenseContractConstants.Get.szCool;
                        break;
                    case 2:
                        value.Value = SmartSenseContractConstants.Get.szOptimized;
                        break;
                    case 3:
                        value.Value = SmartSenseContractConstants.Get.szPerformance;
                        break;
                    default:
                        value.Value = "Error";
                        break;
                }
                registryKey.Close();
            }
            catch (System.Exception)
            {
                // An exception, such as a non-DWORD CurrentSetting that fails the int cast, gives
                // "unknown".
                value.Value = "unknown";
                
            }
            finally
            {
                if(registryKey != null)
                    registryKey.Close();
            }
            return value;
        }

        /// <summary>
        /// Returns the raw PSC CurrentSetting as a decimal string. The preset "10" stays when the
        /// key is absent, and "20" replaces it when an exception is thrown.
        /// </summary>
        public Setting getPSCState()
        {
            RegistryKey registryKey = null;
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szPSC;
            value.Value = 10.ToString();
            try
            {
                 registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + SmartSenseContractConstants.Get.szPSC, false);

                if (registryKey != null)
                {
                    value.Value = ((int)registryKey.GetValue("CurrentSetting", 0)).ToString();
                    registryKey.Close();
                }

                return value;
            }
	        catch(System.Exception)
	        {
                value.Value = 20.ToString();

            }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }


            return value;
        }

        /// <summary>
        /// Toast is read from the IC key itself rather than from a subkey. Only 3 counts as enabled
        /// here, whereas getCapablityUltraPerformanceToast requires Toast to be 2.
        /// </summary>
        public Setting getToastState()
        {
            RegistryKey registryKey = null;
            Setting value = new Setting();
            value.Key = "Toast";
            value.Value = false.ToString();
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH, false);

                if (registryKey == null)
                {
                    return value;
                }

                value.Value = (((int)registryKey.GetValue("Toast", 0)) == 0x3).ToString();
            }
	        catch (System.Exception)
	        {

	        }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }

            return value;
        }

        public Setting getAMTValue()
        {
            RegistryKey registryKey = null;
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szAMT;
            value.Value = false.ToString();
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + SmartSenseContractConstants.Get.szAMT, false);

                if (registryKey == null)
                {
                    return value;
                }

                // AMT is reported as on only when its CurrentSetting equals 2; 0, 1 or any other
                // number gives "False".
                value.Value = (((int)registryKey.GetValue("CurrentSetting", 0)) == 0x2).ToString();
            }
	        catch (System.Exception)
	        {

	        }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }

            return value;
        }

        /// <summary>
        /// Decides whether the ultra-performance toast may be shown by passing a chain of gates in
        /// order. The first gate that fails returns false.
        /// </summary>
        public bool getCapablityUltraPerformanceToast()
        {
            bool result = false;
            RegistryKey registryKey = null;
            RegistryKey registryKeyAC = null;
            RegistryKey registryKeyITS = null;
            RegistryKey _RegCUHelper = null;
            try
            {
                // CreateSubKey opens or creates these per-user keys with write access, so this
                // check can create them on its first call.
                _RegCUHelper = Registry.CurrentUser.CreateSubKey(SmartSenseContractConstants.Get.registry_path_addin_data);
                if(_RegCUHelper == null)
                {
                    return false;
                }

                registryKeyITS = Registry.CurrentUser.CreateSubKey(SmartSenseContractConstants.Get.regPathSmartSensePlugin);
                if(registryKeyITS == null)
                {
                    return false;
                }

                // The check continues only when DisableByAddin holds a nonzero value. A missing
                // value reads as 0 and stops the check here.
                if(((int)registryKeyITS.GetValue("DisableByAddin", 0) == 0))
                {
                    return false;
                }

                // A per-user DisableUPToast of 1 suppresses the toast regardless of the machine
                // state checked below.
                if (((int)_RegCUHelper.GetValue("DisableUPToast", 0) == 0x1))
                {
                    return false;
                }

                registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH, false);
                registryKeyAC = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH_PSC, false);
                if ((registryKey == null) || (registryKeyAC == null))
                {
                    return result;
                }

                // All four conditions must hold. For example, Gen 6, Toast 2, WorkStation 2 and
                // PSC CurrentSetting 7 give true, while Gen 5 or CurrentSetting 6 gives false.
                result = (((int)registryKey.GetValue("Gen", 0) >= 0x6)
                       && ((int)registryKey.GetValue("Toast", 0) == 0x2) 
                       && ((int)registryKey.GetValue("WorkStation", 0) == 0x2) 
                       && ((int)registryKeyAC.GetValue("CurrentSetting", 0) >= 0x7));
                       
            }
	        catch (System.Exception)
	        {

	        }
            finally
            {
                // Each of the four keys is closed on its own null check, so an early return after
                // only some keys were opened still releases those keys.
                if (registryKeyITS != null)
                    registryKeyITS.Close();
                if (_RegCUHelper != null)
                    _RegCUHelper.Close();
                if (registryKey != null)
                    registryKey.Close();
                if (registryKeyAC != null)
                    registryKeyAC.Close();
            }

            return result;
        }

        public Setting getITSVantageDescriptionType()
        {
            RegistryKey registryKey = null;
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szITSDescriptionType;
            value.Value = "0x0";
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH, false);
                if (registryKey != null)
                {
                    // InterfaceType is formatted as eight uppercase hex digits, so 0x1A becomes
                    // "0x0000001A". A missing key keeps the shorter preset "0x0".
                    value.Value = @"0x" + Convert.ToUInt32(registryKey.GetValue("InterfaceType", 0)).ToString("X8");
                }
            }
	        catch(System.Exception)

	        {

	        }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }

            return value;
        }

        public uint GetEfficiencyOptimzierVersion()
        {
            RegistryKey registryKey = null;
            uint version = 0;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + "SS", false);
                if (registryKey != null)
                {
                    // Convert.ToUInt32 throws on a negative int, so a DWORD with bit 31 set lands
                    // in the catch and reports version 0. A missing key or value also reports 0.
                    version = Convert.ToUInt32(registryKey.GetValue("Version", 0));
                }
            }
            catch (Exception)
            {
                version = 0;
            }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }
            return version;
        }
        /// <summary>
        /// Builds the version-1 power-controller flag string in three steps: a BIOS gate, then the
        /// capability from two machine keys, then the user's state from HKCU.
        /// </summary>
        private Setting GetEfficiencyOptimzierV1Setting()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szPowerControllerSetting;
            value.Value = "0x00000000";

            RegistryKey registryKeyIS = null;
            RegistryKey registryKeyIntel = null;
            RegistryKey useLocalRegistryKEY = null;
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(BIOS_REGISTRY_PATH, false);
                // A BIOS version that does not start with N4B or N4M returns "0x00000000", and a
                // missing BIOS key returns "0x80000000". A missing BIOSVersion value makes
                // ToString throw, and the catch also turns that into "0x80000000".
                if (registryKey != null)
                {
                    Regex regex = new Regex(@"^N4B.*|^N4M.*", RegexOptions.Compiled);
                    String biosVersion = registryKey.GetValue("BIOSVersion").ToString();
                    registryKey.Close();
                    if (regex.IsMatch(biosVersion) == false)
                    {
                        return value;
                    }
                }
                else
                {
                    value.Value = "0x80000000";
                    return value;
                }

                UInt32 isCapability = 0;
                UInt32 intelCapability = 0;
                registryKeyIS = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\SS", false);
                if (registryKeyIS != null)
                {
                    isCapability = Convert.ToUInt32(registryKeyIS.GetValue("Capability", 0));
                }

                registryKeyIntel = Registry.LocalMachine.OpenSubKey(INTEL_REGISTRY_PATH_SS, false);
                if (registryKeyIntel != null)
                {
                    intelCapability = Convert.ToUInt32(registryKeyIntel.GetValue("Capability", 0));
                }

                String capabilitystr;
                String stateStr;
                // Capability is "0002" only when both the LITSSVC key and the Intel key report 2.
                // Any other combination, including absent keys, reports "0001".
                if (isCapability == 2 && intelCapability == 2)
                {
                    capabilitystr = @"0002";
                }
                else
                {
                    capabilitystr = @"0001";
                }

                stateStr = @"0000";

                // Get the current preference from preference storage (non admin)
                useLocalRegistryKEY = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin\ITS\PowerChecker", true);
                if (useLocalRegistryKEY != null)
                {
                    object preference = useLocalRegistryKEY.GetValue("CurrentSetting");
                    if (preference != null)
                    {
                        // The stored preference becomes four uppercase hex digits placed ahead of
                        // the capability, so preference 3 with both capabilities at 2 yields
                        // "0x00030002". Without a stored preference, the state stays "0000".
                        stateStr = ((int)preference).ToString("X4");
                    }
                }

                value.Value = @"0x" + stateStr + capabilitystr;
            }
            catch
            {
                // A failed cast, for example a preference stored as a string, turns the whole
                // result into "0x80000000".
                value.Value = "0x80000000";
            }
            finally
            {
                if (registryKeyIS != null)
                    registryKeyIS.Close();

                if (useLocalRegistryKEY != null)
                    useLocalRegistryKEY.Close();

                if (registryKeyIntel != null)
                    registryKeyIntel.Close();
            }
            return value;

        }

        /// <summary>
        /// The version-2 encoding reads both halves from the IC\SS key: Config fills the upper four
        /// hex digits and Capability the lower four, in lowercase.
        /// </summary>
        private Setting GetEfficiencyOptimizerV2Setting()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szPowerControllerSetting;
            value.Value = "0x00000000";

            RegistryKey registryKey = null;
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + "SS", false);
                if (registryKey == null)
                {
                    return value;
                }
                String capabilitystr = Convert.ToUInt32(registryKey.GetValue("Capability", 0)).ToString("x4");
                String configStr = Convert.ToUInt32(registryKey.GetValue("Config", 0)).ToString("x4");

                // For example, Config 1 and Capability 2 give "0x00010002". A value above 0xFFFF
                // needs more than four digits and lengthens the string.
                value.Value = @"0x" + configStr + capabilitystr;
            }
            catch
            {
                value.Value = "0x00000000";
            }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }
            return value;
        }

        public Setting getPowerControllerStatus()
        {
            // Version 2 selects the V2 encoder. Any other version, including 0 from a missing key
            // or a failed read, falls back to V1.
            if (GetEfficiencyOptimzierVersion() == 2)
            {
                return GetEfficiencyOptimizerV2Setting();
            }
            return GetEfficiencyOptimzierV1Setting();

        }

        //Only N4B/N4M BIOS versions support this feature.
        //flag[0]: capbility
        //flag[1]: currrentsetting
        public Setting getDisplayBrightnessControlStatus()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szDisplayBrightnessControlSetting;
            value.Value = "0x00000000";

            RegistryKey registryKey = null;
            RegistryKey useLocalRegistryKEY = null;

            try
            {
                RegistryKey biosReKey = Registry.LocalMachine.OpenSubKey(BIOS_REGISTRY_PATH, false);
                // This uses the same BIOS gate as the version-1 power controller: a non-matching
                // BIOS gives "0x00000000" and a missing BIOS key gives "0x80000000". Here,
                // however, an exception keeps "0x00000000" because the catch sets nothing.
                if (biosReKey != null)
                {
                    Regex regex = new Regex(@"^N4B.*|^N4M.*", RegexOptions.Compiled);
                    String biosVersion = biosReKey.GetValue("BIOSVersion").ToString();
                    biosReKey.Close();
                    if (regex.IsMatch(biosVersion) == false)
                    {
                        return value;
                    }
                }
                else
                {
                    value.Value = "0x80000000";
                    return value;
                }

                String registryV2 = "0";
                String settingStr = "0";
                String stateStr = "000000";
                registryKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\BrightnessControl", false);
                if (registryKey != null)
                {
                    // Capability is written as a decimal string, so it fits in the last character
                    // only while the value is below 10.
                    registryV2 = Convert.ToUInt32(registryKey.GetValue("Capability", 0)).ToString();
                }

                useLocalRegistryKEY = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin\ITS\BrightnessControl", true);
                if (useLocalRegistryKEY != null)
                {
                    object preference = useLocalRegistryKEY.GetValue("CurrentSetting");
                    if (preference == null)
                    {
                        // Reading has a side effect: when a user has no stored preference,
                        // CurrentSetting 1 is written, and that 1 is what gets reported.
                        useLocalRegistryKEY.SetValue("CurrentSetting", 1);
                        preference = 1;
                    }

                    settingStr = Convert.ToUInt32(preference).ToString();
                }

                // The layout is six zeros, then the setting digit, then the capability digit, so
                // setting 1 with capability 1 gives "0x00000011". If the user key cannot be
                // opened, the setting digit stays "0".
                value.Value = @"0x" + stateStr + settingStr + registryV2;

            }
            catch
            {
            }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();

                if (useLocalRegistryKEY != null)
                    useLocalRegistryKEY.Close();
            }

            return value;
        }

        //Read Gen from ITS in HKLM LITSSVC; for Gen 8 read PSC\CurrentSetting
        //            If state is balanced (5 or 6), value is 0x1
        //            If state is !balanced, value is 0x2
        public Setting getBalancedModeState()
        {
            RegistryKey registryKey = null;
            RegistryKey registryKeyBM = null;
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szBalancedModeState;
            value.Value = "0x0";
            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH, false);
                if (registryKey == null)
                {
                    return value;
                }
                int gen = (int)registryKey.GetValue("Gen", 0);
                // Only generation 8 consults PSC. Every other Gen value, and a missing PSC key,
                // leave "0x0".
                if(gen == 8)
                {
                    registryKeyBM = Registry.LocalMachine.OpenSubKey($"{ITS_REGISTRY_PATH}{SmartSenseContractConstants.Get.szPSC}", false);
                    if (registryKeyBM != null)
                    {
                        // A missing CurrentSetting reads as 0, so it reports "0x2" rather than
                        // "0x0". For example, 5 gives "0x1" and 7 gives "0x2".
                        bool balanced = ((int)registryKeyBM.GetValue("CurrentSetting", 0) == 5 || (int)registryKeyBM.GetValue("CurrentSetting", 0) == 6);
                        value.Value = balanced?@"0x1":@"0x2";
                        registryKeyBM.Close();
                    }
                }
                registryKey.Close();
            }
            catch (Exception)
            {
                value.Value = "0x0";
            }
            finally
            {
                if (registryKeyBM != null)
                    registryKeyBM.Close();
                if (registryKey != null)
                    registryKey.Close();
            }
            return value;
        }

        //Read Dispatcher/Interface in "SYSTEM\CurrentControlSet\Services\LITSSVC\IC\Dispatcher" 
        //            if support, Interface is value 1, CurrentSetting is value 0;
        //            else Interface is value 0, CurrentSetting is value 0;
        public Setting getDynamicAppTuningInfo()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szDispatcher;
            value.Value = "0x00000000";

            RegistryKey registryKeyDAT = null;
            try
            {
                String interfaceStr = @"0";
                String capabilityStr = @"0";
                String stateStr = @"000000";
                registryKeyDAT = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\Dispatcher", false);
                if (registryKeyDAT != null)
                {
                    interfaceStr = Convert.ToUInt32(registryKeyDAT.GetValue("Interface", 0)).ToString();
                    // Interface fills the last character and CurrentSetting the one before it,
                    // both as decimal strings, so Interface 1 with CurrentSetting 0 gives
                    // "0x00000001". A missing key yields "0x00000000" through the same
                    // concatenation.
                    capabilityStr = Convert.ToUInt32(registryKeyDAT.GetValue("CurrentSetting", 0)).ToString();
                }
                value.Value = @"0x" + stateStr + capabilityStr + interfaceStr;
            }
            catch
            {
                //do nothing
            }
            finally
            {
                if (registryKeyDAT != null)
                    registryKeyDAT.Close();
            }
            return value;
        }

        //Read value in "SYSTEM\CurrentControlSet\Services\LITSSVC\IC\PSC", Setting (multiple bit mask)
        //Setting value is in bit0-1(), bit2-3(), bit4-5(), bit6-7(), bit8-9(0 regular, 1 battery saver, 2 super battery saver)
        public Setting getPowerModeSetting()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szPowerMode;
            value.Value = "0x00000000";
            RegistryKey registryKeyPSC = null;

            try
            {
                registryKeyPSC = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH_PSC, false);
                if (registryKeyPSC == null)
                {
                    return value;
                }
                UInt32 version = Convert.ToUInt32(registryKeyPSC.GetValue("Version", 0));
                // PSC versions below 2, including a missing Version read as 0, keep the preset
                // "0x00000000" instead of exposing the mask.
                if (version < 2)
                {
                    return value;
                }
                // A DWORD reads as an int: a mask with bit 31 (AC) set is negative, so it is taken bit for bit.
                value.Value = @"0x" + unchecked((uint)Convert.ToInt32(registryKeyPSC.GetValue("Setting", 0))).ToString("x8");
            }
            catch (Exception)
            {
                //do nothing
            }
            finally
            {
                if (registryKeyPSC != null)
                    registryKeyPSC.Close();
            }
            return value;
        }

        //Read value from registry HKLM/LITSSVC/IC/BGPR/Capability, CurrentSetting
        //Setting value in bit0-1(capablitity, 1 is support, 0 is not support)
        //Setting value in bit2-3(current setting, 1 is enable, 0 is disable)
        public Setting getBackgroundPowerReductionSetting()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szBGPR;
            value.Value = "0x00000000";

            RegistryKey registryKeySetting = null;
            try
            {
                String capabilityStr = @"0";
                String settingStr = @"0";
                String stateStr = @"000000";
                registryKeySetting = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\BGPR", false);

                if (registryKeySetting != null)
                {
                    capabilityStr = Convert.ToUInt32(registryKeySetting.GetValue("Capability", 0)).ToString();
                    // Only CurrentSetting 2 becomes "1"; 0, 1 or any other number gives "0", so
                    // the setting part is always a single character.
                    settingStr = Convert.ToUInt32(registryKeySetting.GetValue("CurrentSetting", 0)) == 2?@"1":@"0";
                }
                // For example, Capability 1 with CurrentSetting 2 gives "0x00000011". Without the
                // BGPR key, the result is "0x00000000".
                value.Value = @"0x" + stateStr + settingStr + capabilityStr;
            }
            catch
            {
                //do nothing
            }
            finally
            {
                if (registryKeySetting != null)
                    registryKeySetting.Close();
            }
            return value;
        }

        public Setting getEnergySaverSetting()
        {
            Setting value = new Setting();
            value.Key = SmartSenseContractConstants.Get.szEnergySaver;
            value.Value = false.ToString();

            RegistryKey registryKeyGen = null;
            RegistryKey registryKeyPSC = null;

            try
            {
                registryKeyGen = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH, false);
                // Both the IC key and the PSC key must exist; otherwise the preset "False" is
                // returned.
                if (registryKeyGen == null)
                {
                    return value;
                }
                UInt32 gen = Convert.ToUInt32(registryKeyGen.GetValue("Gen", 0));

                registryKeyPSC = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\\PSC", false);
                if (registryKeyPSC == null)
                {
                    return value;
                }
                UInt32 currentSetting = Convert.ToUInt32(registryKeyPSC.GetValue("CurrentSetting", 0));

                // Generation 9 treats PSC CurrentSetting 1 as energy saver. Every other
                // generation, including a missing Gen read as 0, requires 2.
                if (gen == 9)
                {
                    value.Value = (currentSetting == 1).ToString();
                }
                else
                {
                    value.Value = (currentSetting == 2).ToString();
                }
                
            }
            catch
            {
                //do nothing
            }
            finally
            {
                if (registryKeyGen != null)
                    registryKeyGen.Close();
                if (registryKeyPSC != null)
                    registryKeyPSC.Close();
            }

            return value;
        }
    }
}
