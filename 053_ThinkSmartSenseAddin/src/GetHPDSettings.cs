/*
 * Reads presence-detection configuration from the local-machine registry, and the display-off
 * timeout of the active Windows power plan, and returns each as a Setting of key and value
 * strings. Each public method stands alone. It builds a Setting with a fixed key and a default
 * value, opens its own registry key or queries the power API, and overwrites the value on success.
 * It closes what it opened in a finally block before returning. Most registry readers first read a
 * version DWORD from the same key and use it to choose a hexadecimal format or a legacy boolean or
 * decimal format. The only shared state is the two static GUID structures passed to the power API.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin
{
    public class GetHPDSettings
    {

        #region Defines for getting the HPD settings it self from the registry and actual Win PowerPlan settings

        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE. The non-elliptic readers open it read-only through
        /// Registry.LocalMachine, which uses the default registry view for the process's bitness.
        /// </summary>
        private const string LISS_HPD_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\SmartSense\Parameters\HPD";

        /// <summary>
        /// Returns "0x0" when the key is missing or any read throws. At or above the version
        /// threshold, the DWORD is shown as eight padded hex digits: Capability 5 gives
        /// "0x00000005". Below the threshold, 1 gives "True" and any other number gives "False".
        /// </summary>
        public Setting getCapability()
        {
            Setting setting = new Setting();
            setting.Key = "Capability";
            setting.Value = "0x0";
            // Starts as null so the finally block can tell whether a handle was opened before an
            // exception or an early return.
            RegistryKey LISS_HPD_Key = null;
            try
            {
                // Passing false opens the key read-only. OpenSubKey returns null rather than
                // throwing when the key is absent, hence the null test.
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;

                //Version greater than "0x02000100" implies that capability is hex
                //while earlier version(2.1) is boolean
                int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                // A missing version value defaults to 0, so such machines take the legacy boolean
                // branch. If the value is not a DWORD, the (int) cast throws and the empty catch
                // leaves Value at "0x0".
                if (iVersion >= 0x02000100)//2.1
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue("Capability", 0)).ToString("X8");
                else
                    setting.Value = ((int)LISS_HPD_Key.GetValue("Capability", 0)==1).ToString();
            }
            catch
            { }
            finally
            {
                // Closing in finally releases the handle on the normal path, the early return and
                // the exception path alike.
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }

            return setting;
        }

        /// <summary>
        /// This method has no catch. An exception from opening the key, or from casting a non-DWORD
        /// value, reaches the caller after the finally block closes the key.
        /// </summary>
        public Setting getInterfaceVersion()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szVersion;
            setting.Value = "0x00000000";
            RegistryKey LISS_HPD_Key = null;

            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key != null)
                {
                    int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                    // X8 always pads to eight digits: version 0x02000100 gives "0x02000100". A
                    // missing value gives "0x00000000", the same as the default.
                    setting.Value= "0x" + iVersion.ToString("X8");
                }
            }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Returns "True" only when the OnBattery and PluggedIn subkeys both exist and
        /// ServiceStatus holds DeviceCompatibility 1 and EnabledInBios 1. If anything throws, the
        /// flags keep whatever was set before the throw, and the result is still computed from them
        /// after the finally block.
        /// </summary>
        public Setting getEllipticCapability()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szEllipticHPDSupported;
            setting.Value = bool.FalseString;

            bool bv = false;
            bool bprefEn = false;
            bool bBatteryEn = false;
            bool bPluggedEn = false;
            RegistryKey baseKey = null;
            RegistryKey subKeyPluggedIn = null;
            RegistryKey subKeyBattery = null;
            RegistryKey StatusKey = null;

            try
            {
                // The explicit 64-bit view makes a 32-bit process on 64-bit Windows see the same
                // keys as a 64-bit one, unlike the Registry.LocalMachine reads elsewhere in this
                // class.
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                string subkey = SmartSenseContractConstants.Get.szRegPathEllipticHpdConfigUnderSystemKey;
                // The system-key location is tried first. If OnBattery exists there, subkey keeps
                // the system path for the PluggedIn and ServiceStatus lookups below.
                subKeyBattery = baseKey.OpenSubKey(subkey + "\\UserSettings\\OnBattery");
                if (subKeyBattery != null)
                    bBatteryEn = true;
                else
                {
                    // Reassigning subkey here makes the PluggedIn and ServiceStatus lookups use
                    // the software path too, so all three subkeys come from the same root.
                    // subKeyBattery was null, so no handle is lost by overwriting it.
                    subkey = SmartSenseContractConstants.Get.szRegPathEllipticHpdConfigUnderSoftwareKey;
                    subKeyBattery = baseKey.OpenSubKey(subkey + "\\UserSettings\\OnBattery");
                    bBatteryEn = subKeyBattery != null;
                }

                subKeyPluggedIn = baseKey.OpenSubKey(subkey + "\\UserSettings\\PluggedIn");
                bPluggedEn = (subKeyPluggedIn != null);

                // If ServiceStatus is missing, bv stays false and the result is "False" even when
                // both user-setting subkeys exist.
                StatusKey = baseKey.OpenSubKey(subkey + "\\ServiceStatus");
                if (StatusKey != null)
                {
                    // DeviceCompatibility defaults to 0, so it must be present and equal to 1.
                    // Convert.ToUInt32 accepts DWORD or numeric string values, but a negative
                    // DWORD makes it throw, and the catch then leaves bv false.
                    bv = (Convert.ToUInt32(StatusKey.GetValue("DeviceCompatibility", 0)) == 1); //bv = Device Compatible ?
                    // EnabledInBios defaults to 1 when absent, so only an explicit value other
                    // than 1 clears bprefEn.
                    bprefEn = (Convert.ToUInt32(StatusKey.GetValue("EnabledInBios", 1)) == 1);   //bprefEn
                }
            }
            catch { }
            finally
            {
                if (subKeyPluggedIn != null) subKeyPluggedIn.Close();
                if (subKeyBattery != null) subKeyBattery.Close();
                if (StatusKey != null) StatusKey.Close();
                if (baseKey != null) baseKey.Close();
            }
            // All four flags must be true. For example, if everything is present except PluggedIn,
            // the result is "False".
            setting.Value = (bv & bprefEn & bPluggedEn & bBatteryEn).ToString();
            return setting;
        }

        /// <summary>
        /// Reads Enable only from OnBattery, checking the system path first and then the software
        /// path. A value of 1 gives "True". Any other number, or the absence of both keys, leaves
        /// "False". Exceptions are swallowed, leaving whatever Value held.
        /// </summary>
        public Setting isEllipticHPDEnabled()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szEllipticHPDSetting;
            setting.Value = bool.FalseString;
            RegistryKey baseKey = null;
            RegistryKey subKey = null;

            try
            {
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                string subkey = SmartSenseContractConstants.Get.szRegPathEllipticHpdConfigUnderSystemKey;
                subKey = baseKey.OpenSubKey(subkey + "\\UserSettings\\OnBattery");
                if (subKey != null)
                    setting.Value = (Convert.ToUInt32(subKey.GetValue("Enable", 0)) == 1).ToString();
                else
                {
                    subkey = SmartSenseContractConstants.Get.szRegPathEllipticHpdConfigUnderSoftwareKey;
                    subKey = baseKey.OpenSubKey(subkey + "\\UserSettings\\OnBattery");
                    if (subKey != null)
                        setting.Value = (Convert.ToUInt32(subKey.GetValue("Enable", 0)) == 1).ToString();
                }
            }
            catch { }
            finally
            {
                if (subKey != null) subKey.Close();
                if (baseKey != null) baseKey.Close();
            }

            return setting;
        }

        /// <summary>
        /// Has no catch, so failures propagate after the key is closed. Uses unpadded hex: 1 gives
        /// "0x1", and a missing value gives "0x0".
        /// </summary>
        public Setting getHPDGlobalSwitchSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szGlobal;
            setting.Value = "0x0";
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key != null)
                {
                    int val = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szGlobal, 0);
                    setting.Value = "0x" + val.ToString("X");
                }
            }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Same shape as the global-switch reader. There is no catch, so a non-DWORD value throws
        /// to the caller, and the hex is unpadded: 12 gives "0xC".
        /// </summary>
        public Setting getSiteSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szSite;
            setting.Value = "0x0";
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key != null)
                {
                    int val = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szSite, 0);
                    setting.Value = "0x" + val.ToString("X");
                }
            }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// The default is "False". On newer versions the value is unpadded hex, e.g. 1 gives "0x1".
        /// On older versions only 1 gives "True".
        /// </summary>
        public Setting getApproachSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szApproach;
            setting.Value = (false).ToString();
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;

                //Version greater than "0x02000100" implies that capability is hex
                //while earlier version(2.1) is boolean
                int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                if (iVersion >= 0x02000100)//2.1
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szApproach, 0)).ToString("X");
                else
                    setting.Value = ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szApproach, 0) == 1).ToString();
            }
            catch { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// The older branch reduces the distance to a boolean, so a stored 1 gives "True" and 5
        /// gives "False". Newer versions show 5 as "0x5".
        /// </summary>
        public Setting getApproachDistance()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szApproachDistance;
            setting.Value = bool.FalseString;
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;

                int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                if (iVersion >= 0x02000100)//2.1
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szApproachDistance, 0)).ToString("X");
                else
                    setting.Value = ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szApproachDistance, 0) == 1).ToString();
            }
            catch
            { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Follows the same version split as the approach reader. A missing key leaves "False"; a
        /// present key with no value gives "0x0" on newer versions or "False" on older ones.
        /// </summary>
        public Setting getLeaveSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szPresentLeave;
            setting.Value = bool.FalseString;
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;

                int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                if (iVersion >= 0x02000100)//2.1
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szPresentLeave, 0)).ToString("X");
                else
                    setting.Value = ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szPresentLeave, 0) == 1).ToString();
            }
            catch { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Unlike the boolean readers, the older branch returns the number in decimal. A wait of 30
        /// gives "30" on older versions and "0x1E" on newer ones.
        /// </summary>
        public Setting getLeaveWaitSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szLeaveWait;
            setting.Value = (0).ToString();
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;
                int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                if (iVersion >= 0x02000100)//2.1
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szLeaveWait, 0)).ToString("X");
                else
                    setting.Value = (((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szLeaveWait, 0))).ToString();
            }
            catch
            { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Chooses between the battery and plugged-in timeout of the active plan according to the
        /// current power source. Returns "-1" if anything throws.
        /// </summary>
        public Setting getCurrentDisplayTimerSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szDisplayTimer;
            setting.Value = (0).ToString();
            try
            {
                SYSTEM_POWER_STATUS powerstatus;
                // The return value is not checked. The call fills ACLineStatus, which is tested
                // below.
                NativeMethods.GetSystemPowerStatus(out powerstatus);
                
                //determine if system is running on AC or DC
                IntPtr scheme = IntPtr.Zero;
                // PowerGetActiveScheme returns 0 on success and writes into scheme a pointer to
                // the active scheme GUID, which is then passed to the read calls.
                if ((NativeMethods.PowerGetActiveScheme(IntPtr.Zero, ref scheme) != 0) && (scheme != IntPtr.Zero))
                    return setting;

                // uint.MaxValue is the sentinel for when neither read runs. With ACLineStatus 255
                // (unknown), neither branch matches and Value becomes "4294967295".
                uint timeout = uint.MaxValue;
                if (powerstatus.ACLineStatus == 0)
                    NativeMethods.PowerReadDCValueIndex(IntPtr.Zero, scheme, ref GUID_VIDEO_SUBGROUP, ref GUID_VIDEO_POWERDOWN_TIMEOUT, ref timeout);
                else if (powerstatus.ACLineStatus == 1)
                    NativeMethods.PowerReadACValueIndex(IntPtr.Zero, scheme, ref GUID_VIDEO_SUBGROUP, ref GUID_VIDEO_POWERDOWN_TIMEOUT, ref timeout);

                // Windows stores this timeout in seconds, and 0 means the display is never turned
                // off.
                setting.Value = timeout.ToString();
            }
            catch
            {
                // Any exception, such as a failure to load powrprof.dll, yields "-1", which
                // differs from the "0" default.
                setting.Value = "-1";
            }
            return setting;
        }

        /// <summary>
        /// Reads the plugged-in timeout whatever the current power source. It uses the same scheme
        /// lookup as the current-timer reader.
        /// </summary>
        public Setting getDisplayTimerAC()
        {

            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.keyName_DisplayTimer_AC;
            setting.Value = "0";
            try
            {
                IntPtr scheme = IntPtr.Zero;
                if ((NativeMethods.PowerGetActiveScheme(IntPtr.Zero, ref scheme) != 0) && (scheme != IntPtr.Zero))
                    return setting;

                uint timeout = uint.MaxValue;
                NativeMethods.PowerReadACValueIndex(IntPtr.Zero, scheme, ref GUID_VIDEO_SUBGROUP, ref GUID_VIDEO_POWERDOWN_TIMEOUT, ref timeout);
                setting.Value = timeout.ToString();
            }
            catch
            {
                setting.Value = "-1";
            }
            return setting;
        }

        /// <summary>
        /// Battery counterpart of the AC reader. It reads the DC index of the same video setting.
        /// </summary>
        public Setting getDisplayTimerDC()
        {

            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.keyName_DisplayTimer_DC;
            setting.Value = "0";
            try
            {
                IntPtr scheme = IntPtr.Zero;
                if ((NativeMethods.PowerGetActiveScheme(IntPtr.Zero, ref scheme) != 0) && (scheme != IntPtr.Zero))
                    return setting;

                uint timeout = uint.MaxValue;
                NativeMethods.PowerReadDCValueIndex(IntPtr.Zero, scheme, ref GUID_VIDEO_SUBGROUP, ref GUID_VIDEO_POWERDOWN_TIMEOUT, ref timeout);
                setting.Value = timeout.ToString();
            }
            catch
            {
                setting.Value = "-1";
            }
            return setting;
        }

        /// <summary>
        /// Older versions always report "0". An exception yields the fixed value "0x3000" instead
        /// of the default, for example when the distance or version value is not a DWORD.
        /// </summary>
        public Setting getLeaveDistance()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szLeaveDistance;
            setting.Value = (0).ToString();
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;

                int version = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                if (version >= 0x02000100)//2.1
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szLeaveDistance, 0)).ToString("X");
                else
                    setting.Value = "0";
            }
            catch
            {
                setting.Value = "0x3000";
            }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// The default is lowercase "false", while the legacy branch produces "True" or "False"
        /// from bool.ToString. A caller comparing strings must allow for both casings.
        /// </summary>
        public Setting getFacialFeatureRegisteredSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szFacialFeatureRegistered;
            setting.Value = "false";
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;
                
                int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                if (iVersion >= 0x02000100)//2.1
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szFacialFeatureRegistered, 0)).ToString("X");
                else
                    setting.Value = ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szFacialFeatureRegistered, 0) == 1).ToString();
            }
            catch
            { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// There is no version check and the output is decimal. A stored 2 gives "2", a present key
        /// with no value gives "0", and only a missing key leaves "false".
        /// </summary>
        public Setting getAutoAdjustDistanceSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szAutoAdjustDistance;
            setting.Value = "false";
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key != null)
                {
                    setting.Value = ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szAutoAdjustDistance, 0)).ToString();
                }
            }
            catch
            { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Before the version threshold, Value stays "0" without reading the sensor-type value. On
        /// newer versions, a stored 3 gives "0x3".
        /// </summary>
        public Setting getSensorType()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szSensorType;
            setting.Value = (0).ToString();
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;

                int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                if (iVersion >= 0x02000100)//2.1
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szSensorType, 0)).ToString("X");
                else
                    setting.Value = "0"; //Do not support multiple sensor types
            }
            catch 
            { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Below the threshold there is no else branch, so Value keeps its "0" default.
        /// </summary>
        public Setting getSensorVersion()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szSensorVersion;
            setting.Value = (0).ToString();
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;

                int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                if(iVersion >= 0x02000100)//2.1
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szSensorVersion, 0)).ToString("X");
            }
            catch
            { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Uses a higher threshold than the other readers. Older versions report "0x1" without
        /// reading the value: version 0x02000100 gives "0x1", while 0x02000300 reads the stored
        /// value.
        /// </summary>
        public Setting getCameraAssistSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szCameraAssist;
            setting.Value = "0x0";
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;

                int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                if (iVersion >= 0x02000300)//2.3
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szCameraAssist, 0)).ToString("X");
                else
                    setting.Value = "0x1";
            }
            catch
            {}
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Same threshold and fallback as the camera-assist reader. Below it, the result is the
        /// fixed "0x1".
        /// </summary>
        public Setting getOverrideWindowsTimerSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szOverrideWindowsTimer;
            setting.Value = "0x0";
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;

                int iVersion = (int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szVersion, 0);
                if (iVersion >= 0x02000300)//2.3
                    setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue(SmartSenseContractConstants.Get.szOverrideWindowsTimer, 0)).ToString("X");
                else
                    setting.Value = "0x1";
            }
            catch
            { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Reads the literal value name AT_setting, with no version check. A missing value gives
        /// "0x0".
        /// </summary>
        public Setting getAttentionTrackingSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szAttentionTracking;
            setting.Value = "0x0";
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;
                setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue("AT_setting", 0)).ToString("X");
            }
            catch
            { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// Reads the literal value name AdvancedSetting, with no version check. The hex is
        /// unpadded, so 16 gives "0x10".
        /// </summary>
        public Setting getAdvancedAttentionTrackingSetting()
        {
            Setting setting = new Setting();
            setting.Key = SmartSenseContractConstants.Get.szAdvancedAttentionTrackingSetting;
            setting.Value = "0x0";
            RegistryKey LISS_HPD_Key = null;
            try
            {
                LISS_HPD_Key = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (LISS_HPD_Key == null)
                    return setting;
                setting.Value = "0x" + ((int)LISS_HPD_Key.GetValue("AdvancedSetting", 0)).ToString("X");
            }
            catch
            { }
            finally
            {
                if (LISS_HPD_Key != null) LISS_HPD_Key.Close();
            }
            return setting;
        }

        /// <summary>
        /// DefaultDllImportSearchPaths with System32 restricts loading of both libraries to the
        /// system directory. SetLastError is false, so Marshal.GetLastWin32Error carries nothing
        /// from these calls.
        /// </summary>
        internal static class NativeMethods
        {
            /// <summary>
            /// The first argument is passed as IntPtr.Zero here. The function returns 0 on success.
            /// </summary>
            [DllImport("powrprof.dll", SetLastError = false, EntryPoint = "PowerGetActiveScheme")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            public static extern uint PowerGetActiveScheme(IntPtr UserRootPowerKey, ref IntPtr ActivePolicyGuid);

            /// <summary>
            /// Writes the plugged-in value index of one setting, in the given scheme, into value.
            /// Both GUIDs travel by reference.
            /// </summary>
            [DllImport(@"powrprof.dll", SetLastError = false, EntryPoint = "PowerReadACValueIndex")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            public static extern uint PowerReadACValueIndex(IntPtr RootPowerKey, IntPtr SchemeGuid, ref GUID SubGroupOfPowerSettingGuid, ref GUID PowerSettingGuid, ref uint value);

            [DllImport(@"powrprof.dll", SetLastError = false, EntryPoint = "PowerReadDCValueIndex")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            public static extern uint PowerReadDCValueIndex(IntPtr RootPowerKey, IntPtr SchemeGuid, ref GUID SubGroupOfPowerSettingGuid, ref GUID PowerSettingGuid, ref uint value);

            /// <summary>
            /// Fills the SYSTEM_POWER_STATUS structure and returns false on failure.
            /// </summary>
            [DllImport(@"kernel32.dll", SetLastError = false, EntryPoint = "GetSystemPowerStatus")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            public static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS lpSystemPowerStatus);
        }

        /// <summary>
        /// The field order of int, ushort, ushort and an inline 8-byte array gives the 16-byte
        /// layout that native GUID parameters expect.
        /// </summary>
        public struct GUID
        {
            public int guid_data1;
            public ushort guid_data2;
            public ushort guid_data3;
            /// <summary>
            /// ByValArray with SizeConst 8 makes the array marshal inline as eight bytes rather
            /// than as a pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] guid_data4;
        }

        /// <summary>
        /// Built once as static fields and passed by reference as the subgroup and setting
        /// identifiers to both value-index reads.
        /// </summary>
        private static GUID GUID_VIDEO_SUBGROUP = new GUID { guid_data1 = 0x7516b95f, guid_data2 = 0xf776, guid_data3 = 0x4464, guid_data4 = new byte[] { 0x8c, 0x53, 0x06, 0x16, 0x7f, 0x40, 0xcc, 0x99 } };
        private static GUID GUID_VIDEO_POWERDOWN_TIMEOUT = new GUID { guid_data1 = 0x3c0bc021, guid_data2 = 0xc8a8, guid_data3 = 0x4e07, guid_data4 = new byte[] { 0xa9, 0x73, 0x6b, 0x14, 0xcb, 0xcb, 0x2b, 0x7e } };

        /// <summary>
        /// Field order and sizes must follow the native structure, four bytes followed by two ints,
        /// for the out marshaling to fill ACLineStatus correctly.
        /// </summary>
        public struct SYSTEM_POWER_STATUS
        {
            /// <summary>
            /// 0 means running on battery, 1 means plugged in, and 255 means unknown. Only 0 and 1
            /// select a read above.
            /// </summary>
            public byte ACLineStatus;

            public byte BatteryFlag;

            public byte BatteryLifePercent;

            public byte Reserved1;

            /// <summary>
            /// Windows reports this in seconds, or -1 when unknown. Neither battery-time field is
            /// read in this class.
            /// </summary>
            public int BatteryLifeTime;

            public int BatteryFullLifeTime;
        }
        #endregion
    }
}
