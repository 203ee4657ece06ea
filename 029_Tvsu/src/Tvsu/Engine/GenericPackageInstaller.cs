using System.Diagnostics;
using System.IO;
using System.Linq;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;
using Tvt.FileDownloader;

namespace Tvsu.Engine
{
    /// <summary>
    /// Installs one update package: once each of its installer files is signed by a trusted signer, runs the
    /// package's install command in its folder (the working directory the package installer set).
    /// </summary>
    public class GenericPackageInstaller
    {
        private readonly Update _update;

        public GenericPackageInstaller(Update update)
        {
            _update = update;
        }

        /// <summary>The install's progress, 0 to 100.</summary>
        public int Progress { get; set; }

        /// <summary>Runs the install; returnCode is the installer's exit code (-1 when it did not run).</summary>
        public bool InstallUpdate(ref int returnCode)
        {
            Progress = 0;
            returnCode = -1;
            foreach (FileToDownloadBean file in _update.GetInstallerFiles())
            {
                var trust = FileValidator.GetTrustStatus(file.LocalPath);
                if (trust != TrustStatus.Trusted)
                {
                    LogUtil.Logger.Info($"GenericPackageInstaller: {file.LocalPath} is not trusted ({trust}), not installed.");
                    return false;
                }
            }
            string command = _update.GetInstallCommands.InstallCommand;
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }
            int space = command.IndexOf(' ');
            string exe = space > 0 ? command.Substring(0, space) : command;
            string folder = System.Environment.CurrentDirectory;
            var start = new ProcessStartInfo(Path.Combine(folder, exe), space > 0 ? command.Substring(space + 1) : string.Empty)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using (var process = System.Diagnostics.Process.Start(start))
            {
                process.WaitForExit();
                returnCode = process.ExitCode;
            }
            Progress = 100;
            return returnCode == 0;
        }
    }
}
