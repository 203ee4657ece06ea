/*
 * Reads version strings for files, registry values, device drivers and firmware, appending each
 * result to a caller-supplied StringBuilder and returning a success flag. Registry reads use raw
 * Advapi32 calls so the caller can pick the 64-bit view or the redirected 32-bit one.
 * GetVersionByReg splits the root name from the path, maps it to a predefined handle and decodes
 * the value as UTF-16 text. File lookups choose a 32- or 64-bit strategy by OS bitness and may
 * switch off WOW64 file-system redirection around FileVersionInfo. Driver and firmware lookups
 * search the collected Egather lists by hardware ID and copy the first match's values.
 */
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Tvsu.Egather;
using Tvsu.Egather.EgatherParser;
using Tvt.Util;

namespace Tvsu.Util
{
    public class VersionUtilities
    {
        /// <summary>
        /// Win32 predefined root-key handle values, passed to RegOpenKeyEx in place of an opened
        /// handle.
        /// </summary>
        private static readonly UIntPtr HKEY_CLASSES_ROOT = (UIntPtr)0x80000000u;
        private static readonly UIntPtr HKEY_CURRENT_USER = (UIntPtr)0x80000001u;
        private static readonly UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002u;
        private static readonly UIntPtr HKEY_USERS = (UIntPtr)0x80000003u;
        private static readonly UIntPtr HKEY_CURRENT_CONFIG = (UIntPtr)0x80000005u;

        /// <summary>
        /// Win32 access flags; KEY_WOW64_64KEY makes a 32-bit process open the 64-bit registry view
        /// instead of the redirected one.
        /// </summary>
        private static readonly int KEY_QUERY_VALUE = 0x0001;
        private static readonly int KEY_WOW64_64KEY = 0x0100;

        /// <summary>
        /// A return of 0 means success, and only then does phkResult hold a handle that must later
        /// go to RegCloseKey.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern UInt32 RegOpenKeyEx(
             UIntPtr hKey,
             string lpSubKey,
             UInt32 ulOptions,
              int samDesired,
             out IntPtr phkResult);

        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern UInt32 RegCloseKey(
            IntPtr hKey);


        /// <summary>
        /// lpType is filled with the value's actual type. lpcbData goes in as the buffer capacity
        /// in bytes and comes back as the number of bytes written.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern UInt32 RegQueryValueEx(
            IntPtr hKey,
            string lpValueName,
            UInt32 lpReserved,
            ref UInt32 lpType,
            byte[] lpData,
            ref int lpcbData);

        /// <summary>
        /// The pointer filled here must be handed back to Wow64RevertWow64FsRedirection on the same
        /// thread to restore redirection.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        /// <summary>
        /// The match is case-sensitive and exact; any other name, null included, falls through to
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        private static UIntPtr TransferKeyName(string keyName)
        {
            switch (keyName)
            {
                case "HKEY_CLASSES_ROOT":
                    return HKEY_CLASSES_ROOT;

                case "HKEY_CURRENT_USER":
                    return HKEY_CURRENT_USER;

                case "HKEY_LOCAL_MACHINE":
                    return HKEY_LOCAL_MACHINE;

                case "HKEY_USERS":
                    return HKEY_USERS;

                case "HKEY_CURRENT_CONFIG":
                    return HKEY_CURRENT_CONFIG;

                default:
                    return HKEY_LOCAL_MACHINE;
            }
        }

        /// <summary>
        /// Numeric values match the Win32 registry types REG_SZ, REG_BINARY, REG_DWORD and
        /// REG_MULTI_SZ; UNKNOWN is the result whenever the type could not be read.
        /// </summary>
        private enum RegType
        {
            STRING = 1,
            BYTEARRAY = 3,
            INT32 = 4,
            STRINGARRAY = 7,
            UNKNOWN = 1000
        }

        /// <summary>
        /// Opens the key, queries only the type of one value and closes the key again. A missing
        /// key or value, or a query failure, yields UNKNOWN.
        /// </summary>
        private static RegType GetRegValueType(string keyName, string subKeyName, String valueName, bool wowRedirection)
        {
            byte[] valueBuff = new byte[256];
            UInt32 type = 0;
            int valueSize = valueBuff.Length;
            UIntPtr hKey = TransferKeyName(keyName);
            IntPtr regKey = IntPtr.Zero;
            int samDesired = KEY_QUERY_VALUE;
            LogUtil.Logger.Info("samDesired: KEY_QUERY_VALUE");

            // When wowRedirection is false, the 64-bit view is requested, except on systems that
            // the Windows 2000 check covers.
            if (!wowRedirection && !EnvironmentUtilities.IsWindows2KorPrevious)
            {
                samDesired = KEY_QUERY_VALUE | KEY_WOW64_64KEY;
                LogUtil.Logger.Info("samDesired: KEY_QUERY_VALUE | KEY_WOW64_64KEY");
            }

            if (RegOpenKeyEx(hKey, subKeyName, 0, samDesired, out regKey) == 0)
            {
                try
                {
                    // A value larger than 256 bytes makes the call return a non-zero code, so the
                    // method falls back to UNKNOWN.
                    uint result = RegQueryValueEx(regKey, valueName, 0, ref type, valueBuff, ref valueSize);

                    if (result == 0)
                    {
                        // The numeric type code is parsed by its string form, so 4 becomes INT32.
                        RegType regValueType = (RegType)Enum.Parse(typeof(RegType), type.ToString(), true);
                        LogUtil.Logger.Warn("Registry value type: " + type.ToString());
                        return regValueType;
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("RegQueryValueExA exception: " + e.Message);
                }
                finally
                {
                    // Runs on every path after a successful open, including the early return
                    // above.
                    RegCloseKey(regKey);
                }
            }
            return RegType.UNKNOWN;
        }

        /// <summary>
        /// Reads one registry value as text. keyName is a full path that starts with a root name.
        /// On success the text is appended to result, which is not cleared first, and true is
        /// returned; any failure returns false and leaves result unchanged.
        /// </summary>
        public static bool GetVersionByReg(string keyName, string valueName, bool wowRedirection, StringBuilder result)
        {
            if (keyName == null || keyName.Length == 0)
            {
                return false;
            }
            string subKeyName = null;
            byte[] valueBuff = new byte[0];
            byte[] byteBuffer = new byte[256];
            int valueSize = byteBuffer.Length;

            bool ret = false;
            // For example, "HKEY_LOCAL_MACHINE\SOFTWARE\App" splits so that the root is
            // "HKEY_LOCAL_MACHINE" and subKeyName is "SOFTWARE\App". A path with no backslash
            // leaves subKeyName null, and the root key itself is queried.
            string[] keyNames = keyName.Trim().Split(new char[] { '\\' });

            if (keyNames.Length > 1)
                subKeyName = keyName.Substring(keyNames[0].Length + 1, keyName.Length - keyNames[0].Length - 1);

            keyName = keyNames[0];

            UIntPtr hKey = TransferKeyName(keyName);
            IntPtr regKey = IntPtr.Zero;
            int samDesired = KEY_QUERY_VALUE;

            LogUtil.Logger.Info("samDesired: KEY_QUERY_VALUE");
            if (!wowRedirection && !EnvironmentUtilities.IsWindows2KorPrevious)
            {
                samDesired = KEY_QUERY_VALUE | KEY_WOW64_64KEY;
                LogUtil.Logger.Info("samDesired: KEY_QUERY_VALUE | KEY_WOW64_64KEY");
            }

            // The type found here only seeds the ref argument below, which RegQueryValueEx
            // overwrites with the value's real type.
            UInt32 type = (UInt32)GetRegValueType(keyName, subKeyName, valueName, wowRedirection);
            LogUtil.Logger.Info("Registry value type: " + type.ToString());

            if (RegOpenKeyEx(hKey, subKeyName, 0, samDesired, out regKey) == 0)
            {
                try
                {
                    // The name holds the Win32 status code, not a byte count; the byte count comes
                    // back in valueSize.
                    uint byteCount = RegQueryValueEx(regKey, valueName, 0, ref type, byteBuffer, ref valueSize);

                    if (byteCount == 0)
                    {
                        // Only the bytes actually written are copied, so stale buffer contents
                        // beyond valueSize never reach the decoder.
                        valueBuff = new byte[valueSize];
                        Array.Copy(byteBuffer, 0, valueBuff, 0, valueSize);

                        // The data is decoded as UTF-16 whatever its registry type. A REG_SZ "1.2"
                        // arrives as 8 bytes, "1.2" plus a terminating NUL, and the Trim removes
                        // that NUL.
                        result.Append(Encoding.Unicode.GetString(valueBuff).Trim(char.MinValue));
                        ret = true;
                    }
                    else
                    {
                        valueBuff = null;
                    }
                }
                catch (Exception e)
                {
                    ret = false;
                    LogUtil.Logger.Warn("RegQueryValueExA exception: " + e.Message);
                }
                finally
                {
                    RegCloseKey(regKey);
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the four-part file version, choosing the view with wowRedirection: true keeps
        /// normal WOW64 redirection, false disables it for the read. The version is appended only
        /// after GetVersionInfo succeeds, so a failed call leaves version untouched, which lets
        /// callers retry another path.
        /// </summary>
        public static bool GetVersionByFile64(bool wowRedirection, string fileName, StringBuilder version)
        {
            LogUtil.Logger.Info(String.Format("GetVersionByFile64: {0} with wowRedirection as {1}", fileName, wowRedirection));
            bool ret = true;
            IntPtr ptr = IntPtr.Zero;
            bool wowChanged = false;
            try
            {
                // With redirection on, the process's own Program Files folder is used. With it
                // off, PROGRAMW6432 supplies the 64-bit Program Files folder.
                if (fileName.StartsWith("%PROGRAMFILES%"))
                {
                    string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    string programFiles64 = Environment.GetEnvironmentVariable("PROGRAMW6432");
                    string realProgramFiles = wowRedirection ? programFiles : programFiles64;
                    fileName = fileName.Replace("%PROGRAMFILES%", realProgramFiles);
                }

                // With redirection disabled, System32 paths in a 32-bit process reach the real
                // 64-bit folder rather than SysWOW64.
                if (!wowRedirection)
                {
                    Wow64DisableWow64FsRedirection(ref ptr);
                    wowChanged = true;
                }

                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fileName);
                // Builds major.minor.build.private, for example "10.0.19041.1".
                string versionString = fileVersionInfo.FileMajorPart.ToString() + "." + fileVersionInfo.FileMinorPart.ToString() + "." + fileVersionInfo.FileBuildPart.ToString() + "." + fileVersionInfo.FilePrivatePart.ToString();
                version.Append(versionString);

                if (wowChanged)
                {
                    Wow64RevertWow64FsRedirection(ptr);
                    wowChanged = false;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("GetVersionByFile64 failed , e:" + ex.Message);
                ret = false;
            }
            finally
            {
                // Covers the exception path. The success path has already reverted and cleared
                // wowChanged, so redirection is restored at most once.
                if (wowChanged) Wow64RevertWow64FsRedirection(ptr);
            }
            return ret;
        }

        /// <summary>
        /// Expands %PROGRAMFILES% from the environment and reads the file version in the normal
        /// way. On any failure it retries through the 64-bit overload with the already expanded
        /// name.
        /// </summary>
        public static bool GetVersionByFile32(string fileName, StringBuilder version)
        {
            LogUtil.Logger.Info("GetVersionByFile32: " + fileName);
            bool ret = false;

            if (fileName.StartsWith("%PROGRAMFILES%"))
            {
                fileName = fileName.Replace("%PROGRAMFILES%", Environment.GetEnvironmentVariable("PROGRAMFILES"));
            }

            try
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(fileName);
                string versionString = fileVersionInfo.FileMajorPart.ToString() + "." + fileVersionInfo.FileMinorPart.ToString() + "." + fileVersionInfo.FileBuildPart.ToString() + "." + fileVersionInfo.FilePrivatePart.ToString();
                version.Append(versionString);
                ret = true;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("GetVersionByFile32 failed, e:" + ex.Message);
            }

            //Some driver files store in realteks32win7 folder for 32bit OS.
            //hence add logic here,to check if it is 64bit file.
            if (!ret)
            {
                ret = GetVersionByFile64(fileName, version);
            }

            return ret;
        }

        /// <summary>
        /// Dispatches on OS bitness, not process bitness. A 64-bit OS goes straight to the 64-bit
        /// strategy.
        /// </summary>
        public static bool GetVersionByFile(string fileName, StringBuilder version)
        {
            bool retVal;

            if (Environment.Is64BitOperatingSystem)
            {
                retVal = GetVersionByFile64(fileName, version);
            }
            else
            {
                retVal = GetVersionByFile32(fileName, version);
            }
            return retVal;
        }

        /// <summary>
        /// Tries two locations in turn; the second attempt runs only if the first appended nothing.
        /// </summary>
        public static bool GetVersionByFile64(string fileName, StringBuilder version)
        {
            bool ret = false;
            string systemFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\";
            if (System.Environment.Is64BitProcess && fileName.ToUpper().StartsWith(systemFolder.ToUpper()))
            {
                // For example, "C:\Windows\System32\drivers\a.sys" also yields
                // "C:\WINDOWS\SYSWOW64\drivers\a.sys". Because the prefix matched
                // case-insensitively, its length can be cut directly from fileName.
                string file64bitName = System.IO.Path.Combine(systemFolder.ToUpper().Replace("\\SYSTEM32", "\\SYSWOW64"), fileName.Substring(systemFolder.Length));
                ret = GetVersionByFile64(true, fileName, version);
                if (!ret)//try whether we can find it in \syswow64\...
                {
                    ret = GetVersionByFile64(true, file64bitName, version);
                }
            }
            else
            {
                // First try the 64-bit view with redirection off, then fall back to the normal
                // redirected view.
                ret = GetVersionByFile64(false, fileName, version);
                if (!ret)//if one 32 bit process cannot find 64 bit file, try normal searching
                {
                    ret = GetVersionByFile64(true, fileName, version);
                }
            }
            return ret;
        }

        /// <summary>
        /// A comma-separated ID means every part must appear in any order. For example,
        /// "ven_8086,dev_1234" becomes "(?=.*?ven_8086)(?=.*?dev_1234)". Backslashes in the parts
        /// are matched literally; other regex metacharacters in them take effect.
        /// </summary>
        public static bool GetVersionAndDateByPnPID(string pnpID,
                                                    StringBuilder version,
                                                    StringBuilder date,
                                                    ref bool isInboxDriver,
                                                    DeviceInformation[] ignoredDrivers = null)
        {
            // Returns false at once for a null or empty ID, without reading any list.
            if (pnpID == null || pnpID == System.String.Empty)
            {
                return false;
            }

            bool isRegExp = false;
            Regex reg = null;
            if (pnpID.Contains(","))
            {
                isRegExp = true;
                string strRegexp = String.Empty;
                string[] pnpIDs = pnpID.Split(new char[] { ',' });
                foreach (string item in pnpIDs)
                {
                    // Empty parts, as in "a,,b", add no lookahead. If every part is empty, the
                    // pattern is empty and matches every candidate.
                    if (item != String.Empty)
                    {
                        strRegexp += "(?=.*?" + item.ToLower().Replace("\\", "\\\\") + ")";
                    }
                }
                reg = new Regex(strRegexp);
            }

            CultureInfo cultureInformation = new CultureInfo("en-US", false);
            // With no ignoredDrivers, candidates come from the Egather PnP ID list and are
            // resolved against its device list. Otherwise the hardware IDs of the given devices
            // are flattened and resolved against those same devices.
            string[] strPnpIDList = ignoredDrivers == null ? EgatherManager.Egather.PnPIDs : ignoredDrivers.SelectMany(d => d.HardwareIds).ToArray();
            string strPnpID = pnpID.ToLower(cultureInformation).Trim();
            for (int index = 0; index < strPnpIDList.Length; ++index)
            {
                if (isRegExp)
                {
                    if (!reg.IsMatch(strPnpIDList[index].ToLower(cultureInformation).Trim()))
                    {
                        continue;
                    }
                    // The loop stops only at a candidate whose lookup leaves a non-empty version.
                    // A match with an empty version lets later candidates overwrite version and
                    // date.
                    if (GetVersionAndDateByFullPnPID(strPnpIDList[index], ignoredDrivers == null ? EgatherManager.Egather.DeviceInformationList : ignoredDrivers, version, date, ref isInboxDriver)
                        && version.Length > 0)
                    {
                        break;
                    }
                }
                else
                {
                    // A plain ID matches any candidate containing it as a substring, compared
                    // case-insensitively under en-US lowercasing.
                    if (strPnpIDList[index].ToLower(cultureInformation).Trim().Contains(strPnpID))
                    {
                        if (GetVersionAndDateByFullPnPID(strPnpIDList[index], ignoredDrivers == null ? EgatherManager.Egather.DeviceInformationList : ignoredDrivers, version, date, ref isInboxDriver)
                            && version.Length > 0)
                        {
                            break;
                        }
                    }
                }
            }

            // Success is judged by what version holds after the loop, not by whether any candidate
            // matched.
            if (version.Length > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the driver version and date of the first device whose hardware ID list contains
        /// pnpID. isInboxDriver is set only on a match, true when the provider is "MICROSOFT" in
        /// any case. A null provider counts as not inbox.
        /// </summary>
        public static bool GetVersionAndDateByFullPnPID(string pnpID,
                                                        DeviceInformation[] deviceInformationList,
                                                        StringBuilder version,
                                                        StringBuilder date,
                                                        ref bool isInboxDriver)
        {
            bool ret = false;
            if (String.IsNullOrWhiteSpace(pnpID))
            {
                return false;
            }

            if (deviceInformationList == null || deviceInformationList.Length == 0)
            {
                return false;
            }

            foreach (DeviceInformation item in deviceInformationList)
            {
                if (item.IsHardwareIdInList(pnpID))
                {
                    if (item.ProviderName?.ToUpper(CultureInfo.InvariantCulture) == "MICROSOFT")
                    {
                        isInboxDriver = true;
                    }
                    else
                    {
                        isInboxDriver = false;
                    }

                    // "unknown" is normalized to empty on the shared DeviceInformation object
                    // itself, so later readers of the same item also see an empty string.
                    if (string.Compare(item.DriverDate, "unknown", true) == 0)
                    {
                        item.DriverDate = String.Empty;
                    }

                    if (string.Compare(item.DriverVersion, "unknown", true) == 0)
                    {
                        item.DriverVersion = String.Empty;
                    }
                    // Both builders are cleared before the copy, so a match replaces, rather than
                    // extends, anything left by an earlier candidate.
                    date.Remove(0, date.Length);
                    date.Append(item.DriverDate);
                    version.Remove(0, version.Length);
                    version.Append(item.DriverVersion);
                    // True is returned even when the copied version is empty, which is why
                    // GetVersionAndDateByPnPID also checks version.Length.
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Replaces version with the firmware version of the first matching Egather entry. The
        /// result is true only if version ends up non-empty, so a match whose version is "unknown"
        /// or empty gives false.
        /// </summary>
        public static bool GetFirmwareVersionByHardwareIDs(string hardwareId, StringBuilder version)
        {
            if (string.IsNullOrWhiteSpace(hardwareId))
            {
                return false;
            }

            FirmwareInformation[] firmwareInformationList = EgatherManager.Egather.FirmwareInformationList;

            if (firmwareInformationList == null || firmwareInformationList.Length == 0)
            {
                return false;
            }

            foreach (FirmwareInformation item in firmwareInformationList)
            {
                if (item.IsHardwareIdInList(hardwareId))
                {
                    if (string.Compare(item.FirmwareVersion, "unknown", true) == 0)
                    {
                        item.FirmwareVersion = String.Empty;
                    }
                    version.Remove(0, version.Length);
                    version.Append(item.FirmwareVersion);
                    break;
                }
            }

            if (version.Length > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sample call. keyName has no backslash, so the value is queried on the root key itself.
        /// The case-sensitive switch in TransferKeyName sends "HKey_Local_Machine" to its default,
        /// which is also HKEY_LOCAL_MACHINE.
        /// </summary>
        public static void Main()
        {
            StringBuilder sbTemp = new StringBuilder(256);
            GetVersionByReg("HKey_Local_Machine", "DispalyVersion", false, sbTemp);
        }
    }
}
