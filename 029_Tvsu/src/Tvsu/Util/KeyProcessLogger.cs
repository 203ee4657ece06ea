using System;
using Evritra.VantageService.Utilities;

namespace Tvsu.Util
{
    /// <summary>The phases of an update run.</summary>
    public enum UpdatePhase
    {
        Search,
        EULAAgreed,
        WaitingInstall,
        Install,
    }

    /// <summary>The steps within the phases of an update run.</summary>
    public enum UpdateSubPhase
    {
        SearchingForPackages,
        ParsingPackagesDescriptionFiles,
        ContinueAfterMessageBox,
        WaitingInstall_CancelPlannedInterface,
        CallingInstaller,
        InstallCancel,
        InstallFail,
    }

    /// <summary>
    /// Keeps the key steps of the update run in progress (phase, step, package being installed, its return code) and
    /// writes each change and each failure to the log, so a failed run can be followed afterwards.
    /// </summary>
    public sealed class KeyProcessLogger
    {
        private static readonly Lazy<KeyProcessLogger> _instance = new Lazy<KeyProcessLogger>(() => new KeyProcessLogger());

        public static KeyProcessLogger Instance => _instance.Value;

        public UpdatePhase CurrentPhase { get; private set; }

        public UpdateSubPhase CurrentSubPhase { get; private set; }

        public string CurrentPackage { get; private set; } = string.Empty;

        public void SetCurrentUpdatePhase(UpdatePhase phase)
        {
            CurrentPhase = phase;
            LogUtil.Logger.Info("KeyProcess: phase " + phase);
        }

        public void SetCurrentUpdateSubPhase(UpdateSubPhase subPhase)
        {
            CurrentSubPhase = subPhase;
            LogUtil.Logger.Info("KeyProcess: step " + subPhase);
        }

        public void SetCurrentInstallingPackageInfo(string id, string source, object rebootType, string version, string title)
        {
            CurrentPackage = id;
            LogUtil.Logger.Info($"KeyProcess: package {id} ({title}, version {version}, from {source}, reboot {rebootType})");
        }

        public void SetCurrentInstallingPackageReturnCode(string returnCode)
        {
            LogUtil.Logger.Info($"KeyProcess: package {CurrentPackage} returned {returnCode}");
        }

        public void LogFailInfo(string message, string detail = null)
        {
            LogUtil.Logger.Error($"KeyProcess: {CurrentPhase}/{CurrentSubPhase} {CurrentPackage}: {message} {detail}");
        }
    }

    /// <summary>Result codes of the install helper.</summary>
    public enum ErrorCode
    {
        ER_OK = 0,
        ER_InstallerBusy_InProgress = 1,
        ER_InstallerBusy_PendingReboot = 2,
        ER_InstallerBusy_DeferAdmin = 3,
    }

    /// <summary>What the user chose in the install dialog of a package that forces a restart.</summary>
    public static class InstallThreadCode
    {
        public enum IL
        {
            IL_ForceMode_UserAgreeInstall = 1,
            IL_ForceMode_DelayInstall = 2,
            IL_ForceMode_ForceInstall = 3,
            IL_ForceMode_ForceInstallDenyReboot = 4,
            IL_ForceMode_CancelInstall = 5,
            IL_ForceMode_Later = 6,
        }
    }
}
