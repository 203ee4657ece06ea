/*
 * Runs the add-in installer once after setup (OOBE) finishes. It checks a registry flag under the
 * service key. If the flag reads "false", it collects every subscribed add-in marked to run after
 * OOBE and launches the installer in the user session with their names. It then deletes the flag,
 * so the next check finds no value and treats preload as completed. A missing or unreadable flag
 * also counts as completed, so only the exact "false" value triggers installation.
 */
namespace Evritra.VantageService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Evritra.VantageService.Subscription;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.Addin;
    using Evritra.VantageService.Utilities.DeviceInformation;
    using Evritra.VantageService.Utilities.ProcessUtil;

    public class DoPostOobeInstall
    {
        private const string VantageServiceRegPath = @"HKLM\SOFTWARE\EVRITRA\VantageService";

        /// <summary>
        /// The value name is kept as spelled here because the query and the delete both use it, and
        /// renaming it would stop the flag from being found.
        /// </summary>
        private const string IsPreloadCompletedValueName = "IsProloadInstallCompleted";

        private static readonly string AddinUninstallerPath =
            $@"{Path.GetDirectoryName(typeof(DoPostOobeInstall).Assembly.Location)}\GarneVel.AddinInstaller.exe";

        public static void DoPostOobeInstallation()
        {
            // A null result, a missing value or a failed query all count as completed, so
            // installation happens only when the flag reads exactly "false".
            if (!IsPreloadCompleted())
            {
                IntallAfterOobe();
                // Removing the value after launching makes later calls take the completed path,
                // because a missing value no longer equals "false".
                DeletePreloadValue();
            }
        }

        private static void IntallAfterOobe()
        {
            var allAddins = SubscriptionManager.GetAllAddins();
            var afterOobeAddins = new List<string>();
            foreach (var addin in allAddins)
            {
                if (addin.RunAs == RunAs.AfterOOBE)
                {
                    afterOobeAddins.Add(addin.Name);
                }
            }

            if (afterOobeAddins.Any())
            {
                using (var processLauncher = new ProcessLauncher())
                {
                    // Names are joined with spaces and not quoted, so add-ins A and B give the
                    // arguments "/di A B".
                    processLauncher.LaunchUserProcess(AddinUninstallerPath, "/di " + string.Join(" ", afterOobeAddins));
                }
            }
        }

        private static bool IsPreloadCompleted()
        {
            try
            {
                var queryValueResult = Device.Registry.QueryValue(VantageServiceRegPath, IsPreloadCompletedValueName);
                // The comparison is ordinal and case-sensitive, so "False" or "FALSE" counts as
                // completed.
                return !"false".Equals(queryValueResult);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to get IsProloadInstallCompleted flag. Error: " + ex.Message);
            }

            return true;
        }

        private static void DeletePreloadValue()
        {
            try
            {
                Device.Registry.DeleteValue(VantageServiceRegPath, IsPreloadCompletedValueName);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to delete IsPreloadInstallCompleted flag. Error: " + ex.Message);
            }
        }
    }
}
