/*
 * Checks whether a packaged app, identified by package family name, is installed for the current
 * user with a healthy status. It also holds the family names the addin checks. A package matching
 * VantageFamilyName must also pass a major-version range check.
 */
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace MultimediaAddin.ContractHandlers
{
    public static class InstallationChecker
    {
        public static string VantageFamilyName = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        public static string VantageBetaFamilyName = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";

        public static string SettingsForEnterpriseFamiliyName = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";

        public static bool IsPackageInstalled(string packageName)
        {
            try
            {
                PackageManager packageManager = new PackageManager();

                // An empty user security identifier asks PackageManager for the current user's
                // packages. The second argument is matched as a package family name.
                IEnumerable<Package> packages = packageManager.FindPackagesForUser(string.Empty, packageName);

                foreach (Package package in packages)
                {
                    // Packages whose status doesn't verify are skipped, so a broken or partly
                    // installed package doesn't count.
                    if (package.Status.VerifyIsOK())
                    {
                        LogUtil.Logger.Info($"Current UI version: {package.Id.Version.Major}.{package.Id.Version.Minor}.{package.Id.Version.Build}");

                        // Vantage version validation.
                        if (string.Compare(packageName, InstallationChecker.VantageFamilyName) == 0)
                        {
                            ushort major = package.Id.Version.Major;

                            // Only majors 10 through 20 inclusive pass. For example, 10.x returns
                            // true, while 9.x or 21.x moves on to the next package and ends in
                            // false if none passes.
                            if (major < 10 || major > 20) // Not valid.
                            {
                                //Validate next thing.
                                continue;
                            }
                            return true;
                        }
                        return true;

                    }
                }
              
            }
            catch (Exception ex)
            {
                // Any failure while querying is logged and reported as not installed.
                LogUtil.Logger.Error("IsPackageInstalled failed: " + ex.Message);
            }

            return false;
        }
    }
}
