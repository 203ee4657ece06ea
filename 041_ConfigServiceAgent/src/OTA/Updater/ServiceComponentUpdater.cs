/*
 * Updates the service itself, whose versions live in numbered folders under the program files
 * installation path. The current version comes from VantageSvcVersionDetector, and the running
 * directory is the package that the base NeedUpdate validates. After the base class downloads and
 * extracts a new version, StartInstallerHelper launches the installer helper from that version's
 * folder and waits for it to signal that it is ready for commands. Every call to NeedUpdate also
 * cleans up stale installer cabs in the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GarneVel.ConfigService;
using GarneVel.SetupUtility.Utilities;
using GarneVel.Utilities.CVHelper;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.ProcessUtil;

namespace ConfigServiceAgent.OTA.Updater
{
    internal class ServiceComponentUpdater: ComponentUpdaterBase
    {
        private static readonly string ServiceInstallationPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Evritra\VantageService\";
        /// <summary>
        /// Matches names that have four dot-terminated number groups followed later by exe or cab,
        /// such as setup.1.2.3.4.cab; matching ignores case.
        /// </summary>
        private const string ServiceInstallerNameRegex = @".+(\d+\.){4}.*((exe)|(cab))";

        public ServiceComponentUpdater(UpdateComponent updateComponentInfo, string packagesUrlBase): base(updateComponentInfo)
        {
            PackagesUrlBase = packagesUrlBase + "/svc";
            // Service cabs are staged directly in the update temp folder.
            PackageCabSavePath = UpdateTempFolder + @"\" + updateComponentInfo.File;
            CurrentVersion = new Version(VantageSvcVersionDetector.GetVantageSvcVersion());
            // The running application's folder is treated as the current package for validation.
            CurrentPackageDir = AppDomain.CurrentDomain.BaseDirectory;

        }

        public override bool NeedUpdate()
        {
            var result = base.NeedUpdate();
            // With no update needed, the installation root cleanup runs and every matching cab is
            // removed; otherwise only cabs not naming the target version are removed.
            CleanupPreviousUpdates(!result);
            return result;
        }

        public bool StartInstallerHelper()
        {
            var installationPath = ServiceInstallationPath + @"\" + UpdateComponentInfo.Version;
            var installer = installationPath + @"\Evritra.VantageService.InstallerHelper.exe";
            // The helper in the new version folder must pass CvHelper's check before it is
            // started.
            if (!CvHelper.IsAssemblyTrusted(installer, out var message))
            {
                Logger.Warn(message);
                return false;
            }
            // Tells the helper where the new version lives and passes WaitCommand as its install
            // parameter.
            var param = "/Install InstFolder:\"" + installationPath + "\" InstParam:\"WaitCommand\"";

            try
            {
                // A fixed-name auto-reset event that the launched helper is expected to set once
                // it is ready; it is disposed on return.
                using (var pipe = new EventWaitHandle(false, EventResetMode.AutoReset, "B539B208-FCDC-43CE-AB4E-7D66EC7A932C", out var createNew))
                using (var processLauncher = new ProcessLauncher())
                {
                    var startProcessInfo = processLauncher.LaunchProcess(installer, param, false);
                    if (startProcessInfo != null)
                    {
                        //wait for installer process
                        if (pipe.WaitOne(TimeSpan.FromSeconds(30)))
                        {
                            Logger.Info($"ServiceUpdate-{Uuid}:InstallerHelper start success");
                            Logger.Trace("Installer for updating is ready to receive command.");
                            createNew = true;
                            return createNew;
                        }
                        else
                        {
                            Logger.Trace("Installer for updating is NOT ready to receive command.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"ServiceUpdate-{Uuid}:exception when starting InstallerHelper, " + e.Message);
            }

            return false;
        }

        protected override bool ExtractPackages(bool isIncremental = false)
        {
            var installationPath = ServiceInstallationPath + @"\" + UpdateComponentInfo.Version;
            var currentInstallationPath = $@"{ServiceInstallationPath}\{CurrentVersion}\";
            // FileSystemUtil creates the target version folder before extraction; if that fails,
            // extraction is skipped.
            return FileSystemUtil.SystemSecureFolder.CreateFolder2(installationPath) && ExtractPackage(installationPath, currentInstallationPath, isIncremental);
        }

        protected override bool CanLoad(string installationPath)
        {
            // The new version counts as loadable when its GarneVelService.exe loads as an
            // assembly.
            var assemblyPath = Path.Combine(installationPath, "GarneVelService.exe");
            return PackageValidator.CanLoadAssembly(assemblyPath);
        }

        protected override bool GenerateMaintainRecords()
        {
            // No maintenance record is kept for the service, so this step always succeeds.
            return true;
        }
        
        protected void CleanupPreviousUpdates(bool allMatches)
        {
            try
            {
                if (allMatches)
                {
                    // Passes the installation root and the running folder to
                    // DirectoryUtil.TryDeleteDirectory before the cab cleanup.
                    DirectoryUtil.TryDeleteDirectory(ServiceInstallationPath, AppDomain.CurrentDomain.BaseDirectory);
                }
                
                var di = new DirectoryInfo(UpdateTempFolder);
                if (!di.Exists)
                {
                    return;
                }

                // Only top-level cabs in the temp folder are examined.
                var installers = di.GetFiles("*.cab", SearchOption.TopDirectoryOnly).ToList();
                foreach (var installer in installers)
                {
                    if (!Regex.IsMatch(installer.Name, ServiceInstallerNameRegex, RegexOptions.IgnoreCase))
                    {
                        continue;
                    }
                    if(allMatches || !installer.Name.Contains(UpdateComponentInfo.Version))
                    {
                        File.Delete(installer.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Debug($"ServiceUpdate-{Uuid}:Exception while cleanup " + e.Message);
            }
        }
    }
}
