/*
 * Decides whether machine fix and system update are available on this device. Machine fix needs
 * positive answers from the HYPHelper remote checks, chosen by client type, and then a BIOS date
 * in 2023 or later. System update depends only on the highest version-named folder of an add-in
 * under the common application data directory. Both methods log their reasoning and return false
 * on any exception.
 */
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using WidgetShared.Utilities;

namespace VelleDex.Utility
{
    public class CapabilityHelper
    {
		/// <summary>
		/// Resolved once from the common application data folder plus fixed subfolder names; its
		/// children are expected to be version-named folders.
		/// </summary>
		private static readonly string SystemUpdateAddinPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage", "Addins", "EvritraSystemUpdateAddin");

		/// <summary>
		/// Four-part minimum; a folder named 1.0.31 counts as lower than this because
		/// System.Version treats the missing revision as -1.
		/// </summary>
		private static readonly Version SystemUpdateMinVersion = new Version(1, 0, 31, 15);

		/// <summary>
		/// For ClientType.VANTAGE only IsBaiyingSupport is consulted; other clients need
		/// HasSupportPage and HYPHelper.IsSupportMachineFix both true. Any failed check returns
		/// false before the BIOS date is read.
		/// </summary>
		public static bool IsSupportMachineFix()
        {
			bool machineFixSupport = false;
			ClientType clientType = ClientDetector.GetClientType();
			if (clientType == ClientType.VANTAGE)
			{
				if (!HYPHelper.IsBaiyingSupport())
				{
					LogUtil.Logger.Info("Device doesn't support baiying.");
					return machineFixSupport;
				}
			}
			else
            {
				if (!HYPHelper.HasSupportPage())
				{
					LogUtil.Logger.Info("Device didn't has support page.");
					return machineFixSupport;
				}
				else if (!HYPHelper.IsSupportMachineFix())
                {
					LogUtil.Logger.Info("Device not support Machine Fix Feature.");
					return machineFixSupport;
				}
			}

			try
			{
				string biosDate = Device.Smbios.BiosDate;
				if (biosDate != null)
				{
					LogUtil.Logger.Info("BIOS date : " + biosDate);
					// Parsed with the invariant culture: "06/15/2022" gives 2022 and fails the
					// check, "01/10/2023" gives 2023 and passes; an unparseable string throws and
					// the catch leaves the result false.
					int year = DateTime.Parse(biosDate, CultureInfo.InvariantCulture).Year;
					if (year < 2023)
					{
						LogUtil.Logger.Info("BIOS date is older than 2023, Not support Machine Fix Feature");
						machineFixSupport = false;
					}
					else
					{
						LogUtil.Logger.Info("BIOS date is 2023 or newer, Support Machine Fix Feature");
						machineFixSupport = true;
					}
				}
				else
				{
					LogUtil.Logger.Info("Get BIOS info failed. Not support Machine Fix Feature");
					machineFixSupport = false;
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Error("Get BIOS date failed: " + ex.Message + ". Not support Machine Fix Feature");
			}

			return machineFixSupport;
		}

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

				string[] versionDirs = Directory.GetDirectories(SystemUpdateAddinPath);
				if (versionDirs == null || versionDirs.Length == 0)
				{
					LogUtil.Logger.Info("No version sub-folders found under EvritraSystemUpdateAddin.");
					return false;
				}

				Version latestVersion = null;
				foreach (string dir in versionDirs)
				{
					string folderName = Path.GetFileName(dir);
					// Skip non-version folders
					if (System.Version.TryParse(folderName, out Version folderVersion))
					{
						if (latestVersion == null || folderVersion > latestVersion)
						{
							latestVersion = folderVersion;
						}
					}
					else
					{
						LogUtil.Logger.Info("Skipping non-version folder: " + folderName);
					}
				}

				if (latestVersion == null)
				{
					LogUtil.Logger.Info("No parseable version folder found under EvritraSystemUpdateAddin.");
					return false;
				}

				LogUtil.Logger.Info($"EvritraSystemUpdateAddin latest version folder: {latestVersion}");

				if (latestVersion >= SystemUpdateMinVersion)
				{
					LogUtil.Logger.Info($"EvritraSystemUpdateAddin version {latestVersion} >= {SystemUpdateMinVersion}, support SystemUpdate.");
					return true;
				}

				LogUtil.Logger.Info($"EvritraSystemUpdateAddin version {latestVersion} < {SystemUpdateMinVersion}, not support SystemUpdate.");
				return false;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Error("IsSupportSystemUpdate failed: " + ex.Message + ". Not support SystemUpdate.");
				return false;
			}
		}
	}
}
