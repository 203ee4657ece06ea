/*
 * Static checks that decide whether the smart gesture features apply on this machine.
 * IsDeviceMatch matches the SMBIOS family name and MT code against four lists from the
 * SmartGesture cloud setting, and reports touchpad, touchscreen and Tof support as 0/1 flags.
 * UIInstallCheck tells whether a qualifying app package, or else a registry install location, is
 * present. The IsYB9, IsDuet and IsEINKBook family tests let the agent force some default statuses
 * off. Each method catches its own exceptions and returns false, or leaves its outputs as they
 * were set so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Evritra.VantageService.Utilities.LogUtil;
using Windows.Management.Deployment;
using Windows.ApplicationModel;
using Newtonsoft.Json;
using Evritra.ImController.Contracts.SystemManagement.SmartGesture;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using System.Text.RegularExpressions;
using Microsoft.Win32;


namespace SmartInteractAddin.ContractHandlers.SmartGesture
{
    public class SmartGestureHelper
    {
        /// <summary>
        /// Implicit numbering from 0 in the Win32 WTS_INFO_CLASS order, so each member's value
        /// equals the native constant.
        /// </summary>
        enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSSessionInfoEx,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession
        }

        /// <summary>
        /// Starts at 1 so the values line up with the native SID_NAME_USE constants.
        /// </summary>
        enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        #region User info
        /// <summary>
        /// Restricts the DLL search for this import to System32.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")]

        private static extern uint WTSGetActiveConsoleSessionId();
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]

        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]

        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]

        [DllImport("advapi32.dll", EntryPoint = "LookupAccountName", SetLastError = true)]
        private static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            [MarshalAs(UnmanagedType.LPArray)]
            byte[] sid,
            ref uint cbSid,
            StringBuilder referencedDomainName,
            ref uint cchReferencedDomainName,
            out SID_NAME_USE peUse);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]

        [DllImport("wtsapi32.dll", ExactSpelling = true)]
        private static extern void WTSFreeMemory(IntPtr memory);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid([MarshalAs(UnmanagedType.LPArray)] byte[] pSID, out IntPtr ptrSid);
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]

        [DllImport("kernel32.dll")]

        private static extern IntPtr LocalFree(IntPtr hMem);
        #endregion

        /// <summary>
        /// Win32 error codes: success, ERROR_INSUFFICIENT_BUFFER and ERROR_INVALID_FLAGS.
        /// </summary>
        private const int NOERROR = 0;
        private const int ERRORINSUFFICIENTBUFFER = 122;
        private const int ERRORINVALIDFLAGS = 1004;

        /// <summary>
        /// Family name that UIInstallCheck compares against to pick its version rule; public,
        /// static and not readonly, so it can be reassigned.
        /// </summary>
        public static string VantageFamilyName = "E046963F.EvritraCompanion_k1h2ywk1493x8";

        
        /// <summary>
        /// Walks the packages of the given family installed for the user and checks their versions;
        /// when none qualifies, it falls back to a registry install marker. Any exception gives
        /// false.
        /// </summary>
        public static bool UIInstallCheck(string packageName)
        {
            try
            {
                var pkgMngr = new PackageManager();
                IEnumerable<Package> list = pkgMngr.FindPackagesForUser(String.Empty, packageName);
                foreach (var p in list)
                {
                    // Packages whose status does not verify as OK are skipped.
                    if (p.Status.VerifyIsOK())
                    {
                        LogUtil.Logger.Info(string.Format("Current UI version: {0}.{1}.{2}", p.Id.Version.Major, p.Id.Version.Minor, p.Id.Version.Build));
                        if (string.Compare(packageName, VantageFamilyName)==0)
                        {
                            var mis = p.Id.Version.Major;
                            var mnr = p.Id.Version.Minor;
                            // Example: version 10.2203 is accepted; 10.2101 or 21.x is not, and
                            // the loop moves to the next package of the family.
                            if (mis >= 10 && mis <= 20&&mnr>=2202)
                            {
                                return true;
                            }
                            // Version 0.0.0 is accepted as well.
                            if (mis==0&&mnr==0&&p.Id.Version.Build==0)
                            {
                                return true;
                            }
                            continue;
                        }
                        else
                        {
                            // For any other family name, the first package that verifies OK is
                            // enough.
                            return true;
                        }
                        
                    }
                }

                // Fallback on the 32-bit view of HKLM: a non-empty installLocation string under
                // the fixed subkey counts as installed. A non-string value makes the cast throw,
                // which the catch turns into false.
                using (var xK86 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    if (xK86 != null)
                    {
                        using (RegistryKey vkey1 = xK86.OpenSubKey(@"SOFTWARE\Evritra\Baiying"))
                        {
                            if (vkey1 != null)
                            {
                                string val1 = (string)vkey1.GetValue("installLocation", string.Empty);
                                if(val1!=string.Empty)
                                {
                                    vkey1.Close();
                                    xK86.Close();
                                    LogUtil.Logger.Info("baiying is installed");
                                    return true;
                                }
                               
                                vkey1.Close();

                            }
                        }
                        xK86.Close();
                    }
                }
                
                return false;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("UIInstallCheck failed:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive match of the SMBIOS family against two listed strings.
        /// </summary>
        public static bool IsYB9()
        {
            try
            {
                string family = Device.Smbios.Family;
                string[] yb9 = new[]
                {
                    "Yoga Book 9 13IRU8",
                    "Yoga Book 9 13IMU9",
                };

                return yb9.Contains(family);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("is yb9: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive comparison with one family string.
        /// </summary>
        public static bool IsEINKBook()
        {
            try
            {
                string family = Device.Smbios.Family;
                return string.Equals("ThinkBook Plus G4 IRU", family);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("is eink book: " + ex.Message);
            }
            return false;
        }

        public static bool IsDuet()
        {
            try
            {
                string family = Device.Smbios.Family;
                // Substring test: true when the family occurs anywhere in the comma-separated
                // text. Exceptions are swallowed without logging.
                return "IdeaPad Duet 3 11IAN8,IdeaPad Duet 5 12IRU8".Contains(family);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only ever writes 0 or 1 and never resets its outputs first, so a flag no list touches
        /// keeps the caller's value; the agent passes fields that start at 0.
        /// </summary>
        public static void IsDeviceMatch(ref int touchpadsupport, ref int touchscreensupport, ref int tofsupport)
        {
            try
            {
                string familyName = Device.Smbios.Family;
                string mtcode = Device.Smbios.Mt;
                LogUtil.Logger.Info("Family name is " + familyName + ", mtcode: " + mtcode);
                
                // The cloud setting is JSON; a list missing from it is skipped. A failure anywhere
                // stops the matching, and the flags keep what was set before it.
                var whitelist = JsonConvert.DeserializeObject<SGWhiteList>(AddinEnvironment.CloudSettings["SmartGesture"]);

                if (whitelist.TouchCommonList != null)
                {
                    // Items are taken in order, and the order matters because MTCode and BlackList
                    // hits end the loop.
                    foreach (var item in whitelist.TouchCommonList)
                    {
                        if (item.Filter == "FamilyName")
                        {
                            // FamilyName entries are regexes, matched ignoring case and culture,
                            // and null entries are skipped; a match does not end the loop, so a
                            // later BlackList item can still clear the flags.
                            if (item.Set.AsEnumerable().Any(regex =>{ if(regex != null){string v = regex;Regex newregex = new Regex(v,RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); return newregex.IsMatch(familyName);}else {return false;}})) 
                            {

                                touchpadsupport = 1;
                                touchscreensupport = 1;
                                LogUtil.Logger.Info("family name matched");
                            }
                            else
                            {
                                LogUtil.Logger.Info("family name not matched");
                            }
                        }
                        else if (item.Filter == "MTCode")
                        {
                            // MT codes are matched exactly, ignoring case; a hit ends the common
                            // list, so BlackList items after it are never checked.
                            if (item.Set.Contains(mtcode, StringComparer.CurrentCultureIgnoreCase))
                            {
                                touchpadsupport = 1;
                                touchscreensupport = 1;
                                LogUtil.Logger.Info("mt code matched");
                                break;
                            }
                        }
                        else if (item.Filter == "BlackList")
                        {
                            // Clears both touch flags and stops; the touchpad-only and
                            // touchscreen-only lists below can still set them back to 1.
                            if (item.Set.Contains(mtcode, StringComparer.CurrentCultureIgnoreCase))
                            {
                                touchpadsupport = 0;
                                touchscreensupport = 0;
                                LogUtil.Logger.Info("mt code is in black list");
                                break;
                            }
                        }
                    }
                }

                // Exact, case-insensitive match on family or MT code; the first hit ends the list.
                // This list can only raise the flag.
                if (whitelist.TouchpadOnlyList != null)
                {
                    foreach (var item in whitelist.TouchpadOnlyList)
                    {
                        if (item.Filter == "FamilyName")
                        {
                            if (item.Set.Contains(familyName, StringComparer.CurrentCultureIgnoreCase))
                            {
                                touchpadsupport = 1;
                                LogUtil.Logger.Info("touchpad only family name matched");
                                break;
                            }
                        }
                        else if (item.Filter == "MTCode")
                        {
                            if (item.Set.Contains(mtcode, StringComparer.CurrentCultureIgnoreCase))
                            {
                                touchpadsupport = 1;
                                LogUtil.Logger.Info("touchpad only mtcode matched");
                                break;
                            }
                        }
                    }
                }

                // Same rule as the touchpad-only list, applied to the touchscreen flag.
                if (whitelist.TouchscreenOnlyList != null)
                {
                    foreach (var item in whitelist.TouchscreenOnlyList)
                    {
                        if (item.Filter == "FamilyName")
                        {
                            if (item.Set.Contains(familyName, StringComparer.CurrentCultureIgnoreCase))
                            {
                                touchscreensupport = 1;
                                LogUtil.Logger.Info("touchscreen only family name matched");
                                break;
                            }
                        }
                        else if (item.Filter == "MTCode")
                        {
                            if (item.Set.Contains(mtcode, StringComparer.CurrentCultureIgnoreCase))
                            {
                                touchscreensupport = 1;
                                LogUtil.Logger.Info("touchscreen only mt code matched");
                                break;
                            }
                        }
                    }
                }

                // The only list that sets tofsupport; with no hit it keeps the caller's value.
                if (whitelist.TofWhiteList != null)
                {
                    foreach (var item in whitelist.TofWhiteList)
                    {
                        if (item.Filter == "FamilyName")
                        {
                            if (item.Set.Contains(familyName, StringComparer.CurrentCultureIgnoreCase))
                            {
                                tofsupport = 1;
                                LogUtil.Logger.Info("tof family name matched");
                                break;
                            }
                        }
                        else if (item.Filter == "MTCode")
                        {
                            if (item.Set.Contains(mtcode, StringComparer.CurrentCultureIgnoreCase))
                            {
                                tofsupport = 1;
                                LogUtil.Logger.Info("tof mt code matched");
                                break;
                            }
                        }
                    }
                }
                

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("IsDeviceMatch failed:" + ex.Message);
            }
        }
    }
}
