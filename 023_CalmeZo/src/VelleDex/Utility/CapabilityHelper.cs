/*
 * Decides whether two features are offered on this machine, logging each decision and returning
 * false instead of throwing on any exception. Machine-fix support first passes a client-type gate
 * built on HYPHelper's remote flags, then requires an SMBIOS BIOS release year of 2023 or later.
 * System-update support depends only on the highest version-named subfolder of an add-in directory
 * reaching a fixed minimum version.
 */
using Evritra.VantageService.Utilities;
using System;
using System.Globalization;
using System.IO;
using WidgetShared.Utilities;

namespace VelleDex.Utility
{
    public class CapabilityHelper
    {
        public static bool IsSupportMachineFix()
        {
            // Starts false so that every early return and the catch path report no support.
            bool support = false;
            ClientType clientType = ClientDetector.GetClientType();
            // BaiyingClient needs only its single remote flag; other clients must pass two checks
            // in order, support page first and then the machine-fix flag, and stop at the first
            // one that fails.
            if (clientType == ClientType.BaiyingClient)
            {
                if(!HYPHelper.IsBaiyingSupport())
                {
                    LogUtil.Logger.Info("Device doesn't support baiying.");
                    return support;
                }
            }
            else
            {
                if (!HYPHelper.HasSupportPage())
                {
                    LogUtil.Logger.Info("Device didn't has support page.");
                    return support;
                }
                if (!HYPHelper.IsSupportMachineFix())
                {
                    LogUtil.Logger.Info("Device not support Machine Fix Feature.");
                    return support;
                }
            }

            try
            {
                string biosReleaseDate = DeviceInformation.Device.Smbios.BiosDate;
                if (biosReleaseDate != null)
                {
                    LogUtil.Logger.Info("BIOS date : " + biosReleaseDate);
                    // Only the year is kept, so any 2023 date qualifies. With invariant culture
                    // "06/15/2023" gives 2023 and support; a string that cannot be parsed throws
                    // and lands in the catch.
                    int biosDate = DateTime.Parse(biosReleaseDate, CultureInfo.InvariantCulture).Year;
                    if (biosDate < 2023)
                    {
                        LogUtil.Logger.Info("BIOS date is older than 2023, Not support Machine Fix Feature");
                        support = false;
                    }
                    else
                    {
                        LogUtil.Logger.Info("BIOS date is 2023 or newer, Support Machine Fix Feature");
                        support = true;
                    }
                }
                else
                {
                    LogUtil.Logger.Info("Get BIOS info failed. Not support Machine Fix Feature");
                    support = false;
                }
            }
            catch (Exception e)
            {
                // support is still false here, so missing device data or an unparseable date means
                // no support.
                LogUtil.Logger.Error("Get BIOS date failed: " + e.Message + ". Not support Machine Fix Feature");
            }

            return support;
        }

        /// <summary>
        /// Folder under the machine-wide application data directory whose immediate subfolders are
        /// named by version.
        /// </summary>
        private static readonly string SystemUpdateAddinPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Evritra", "Vantage", "Addins", "EvritraSystemUpdateAddin");
        /// <summary>
        /// Compared with System.Version ordering, component by component. 1.0.32 passes because its
        /// build 32 is above 31. A bare 1.0.31 fails because its missing revision ranks below 15.
        /// </summary>
        private static readonly Version SystemUpdateMinVersion = new Version(1, 0, 31, 15);
        public static bool IsSupportSystemUpdate()
        {
            try
            {
                LogUtil.Logger.Info("Checking EvritraSystemUpdateAddin version at: " + SystemUpdateAddinPath);

                if (!Directory.Exists(SystemUpdateAddinPath))
                {
                    LogUtil.Logger.Info("EvritraSystemUpdateAddin directory not found: " + SystemUpdateAddinPath);
                    return false;
                }

                // Only direct subfolders are examined, and only their names matter, not their
                // contents.
                string[] versionDirs = Directory.GetDirectories(SystemUpdateAddinPath);
                if (versionDirs == null || versionDirs.Length == 0)
                {
                    LogUtil.Logger.Info("No version sub-folders found under EvritraSystemUpdateAddin.");
                    return false;
                }

                Version latestDirVersion = null;
                foreach (string dir in versionDirs)
                {
                    string versionString = Path.GetFileName(dir);
                    if (Version.TryParse(versionString, out Version parsed))
                    {
                        // Numeric comparison keeps the true maximum, e.g. 1.0.31 beats 1.0.9
                        // although plain string order would rank them the other way.
                        if (latestDirVersion == null || parsed > latestDirVersion)
                        {
                            latestDirVersion = parsed;
                        }
                    }
                    else
                    {
                        LogUtil.Logger.Info("Skipping non-version folder: " + versionString);
                    }
                }

                if (latestDirVersion == null)
                {
                    LogUtil.Logger.Info("No parseable version folder found under EvritraSystemUpdateAddin.");
                    return false;
                }

                LogUtil.Logger.Info($"EvritraSystemUpdateAddin latest version folder: {latestDirVersion}");

                if (latestDirVersion >= SystemUpdateMinVersion)
                {
                    LogUtil.Logger.Info($"EvritraSystemUpdateAddin version {latestDirVersion} >= {SystemUpdateMinVersion}, support SystemUpdate.");
                    return true;
                }

                LogUtil.Logger.Info($"EvritraSystemUpdateAddin version {latestDirVersion} < {SystemUpdateMinVersion}, not support SystemUpdate.");
                return false;
            }
            catch (Exception e)
            {
                // Any error while listing the folders is logged here and reported as no support.
                LogUtil.Logger.Error("IsSupportSystemUpdate failed: " + e.Message + ". Not support SystemUpdate.");
                return false;
            }
        }
    }
}
