/*
 * Declares enums for deployment operations, deployment option flags, SID name-use kinds and target
 * platforms, plus IKnownEventSource with Start and Stop. DeploymentOperation and DeploymentOptions
 * give every member an explicit value, so their numbers do not depend on member order.
 */
using Evritra.VantageService.StateMachine;
using Evritra.VantageService.Utilities;
using Microsoft.Win32.TaskScheduler;
using System;
using Evritra.VantageService.EventPump.KnownEventSource.Interfaces;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    /// <summary>
    /// Values run from 0 to 32 with 21 absent, so casting 21 gives a value with no name.
    /// </summary>
    internal enum DeploymentOperation : uint
    {
        Invalid = 0,
        Add = 1,
        Remove = 2,
        Update = 3,
        Stage = 4,
        DeStage = 5,
        Register = 6,
        GetListOfRegisteredPackages = 7,
        FixStagedPackages = 8,
        DeleteAllFilesOfThePackage = 9,
        RegisterByPackageFullName = 10,
        StageUserData = 11,
        PreRegisterPackage = 12,
        MovePackageOperation = 13,
        AddVolumeOperation = 14,
        DeleteVolumeOperation = 15,
        SetVolumeOfflineOperation = 16,
        SetVolumeOnlineOperation = 17,
        GetDefaultVolumeOperation = 18,
        SetDefaultVolumeOperation = 19,
        RegisterByPackageFamilyName = 20,
        GeneratePreviewTilesOperation = 22,
        ResetApplicationDataOperation = 23,
        ResetAllApplicationDataForUserOperation = 24,
        ResumeOperation = 25,
        ResetSingleApplicationDataOperation = 26,
        OnDemandRegisterOperation = 27,
        AddByPackageFamilyNameOperation = 28,
        ProvisionPackageOperation = 29,
        AddFromAppInstallerOperation = 30,
        UpdateUsingAppInstallerOperation = 31,
        RegisterPackageOnLogonForUserOperation = 32
    }

    /// <summary>
    /// Each non-zero member is a single bit, so options combine with bitwise OR. For example,
    /// ForceApplicationShutdownOption | DevelopmentModeOption is 3, and ToString lists both names.
    /// DefaultOption, 0, means no flags. The highest member is bit 31.
    /// </summary>
    [Flags]
    internal enum DeploymentOptions : ulong
    {
        DefaultOption = 0,
        ForceApplicationShutdownOption = 1,
        DevelopmentModeOption = 2,
        RepositoryRecoveryOption = 4,
        PushButtonResetOption = 8,
        BackgroundTaskOption = 16,
        InstallAllResources = 32,
        ForceTargetApplicationShutdownOption = 64,
        StageInPlaceUpdate = 128,
        RequiredContentGroupOnly = 256,
        SkipReregisterIfPackageStatusOk = 512,
        PackageIsCoServicing = 1024,
        RegisterHighestVersion = 2048,
        PreserveApplicationData = 4096,
        RegisterProvisionedApp = 8192,
        FailIfNeedsRemediation = 16384,
        SkipSignatureValidationOption = 32768,
        SkipStagingForMoveOption = 65536,
        PreRegisterApplyTrustAce = 131072,
        RegisterAsSystem = 262144,
        DisableUninstall = 524288,
        MobilePreInstall = 1048576,
        MobileFullPreInstall = 2097152,
        DeferredMdilBind = 4194304,
        DeleteXapFile = 8388608,
        HighPriorityRequest = 16777216,
        NormalPriorityRequest = 33554432,
        LowPriorityRequest = 67108864,
        AppRestoreRequest = 134217728,
        ImmediatePriorityRequest = 268435456,
        PreRegisterIndexing = 536870912,
        RepairAppRegistrationOption = 1073741824,
        FirstLogonInstall = 2147483648,
    }

    /// <summary>
    /// Numbering starts at 1 and counts up implicitly, so SidTypeComputer is 9.
    /// </summary>
    internal enum SidNameUse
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

    /// <summary>
    /// Members take implicit values from 0, Universal = 0 up to XboxEra = 12. Invalid is set to -1
    /// so it cannot collide with them.
    /// </summary>
    internal enum TargetPlatform
    {
        Universal,
        Windows8X,
        WindowsPhone8X,
        Desktop,
        Mobile,
        Xbox,
        Ppi,
        IoT,
        IoTHeadless,
        Server,
        Analog,
        XboxSra,
        XboxEra,
        
        Invalid = -1
    }

    /// <summary>
    /// Sources expose only Start and Stop.
    /// </summary>
    internal interface IKnownEventSource
    {
        void Start();

        void Stop();
    }
}
