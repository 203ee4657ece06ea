using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using ValdeRel.ContractHandlers;

namespace ValdeRel.Entry.Dispatcher
{
    /// <summary>
    /// Routes each request by contract, then command, to its handler. SettingsContract, DataAccessContract/Write and
    /// CommonContract/GetInfos are the strings the shell and its helper send; the other contracts are their handler
    /// classes' names less "Handler", the commands the handlers' method names.
    /// </summary>
    public static class RequestDispatcher
    {
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                ["CommonContract"] = new Dictionary<string, CommandHandler>
                {
                    ["GetInfos"] = CommonContractHandler.GetInfos,
                },
                ["SettingsContract"] = new Dictionary<string, CommandHandler>
                {
                    ["AutoStartOnBoot"] = SettingsContractHandler.AutoStartOnBoot,
                    ["GetAutoStartStatus"] = SettingsContractHandler.GetAutoStartStatus,
                    ["SwitchNotification"] = SettingsContractHandler.SwitchNotification,
                },
                ["DataAccessContract"] = new Dictionary<string, CommandHandler>
                {
                    ["Write"] = DataAccessContractHandler.WriteConfig,
                    ["WriteConfig"] = DataAccessContractHandler.WriteConfig,
                    ["ReadConfig"] = DataAccessContractHandler.ReadConfig,
                    ["ReadLowerConfig"] = DataAccessContractHandler.ReadLowerConfig,
                    ["DeleteConfig"] = DataAccessContractHandler.DeleteConfig,
                },
                ["DravaVel"] = new Dictionary<string, CommandHandler>
                {
                    ["Login"] = DravaVelHandler.Login,
                    ["RefreshToken"] = DravaVelHandler.RefreshToken,
                    ["CloseLogin"] = DravaVelHandler.CloseLogin,
                },
                ["UpgradeContract"] = new Dictionary<string, CommandHandler>
                {
                    ["SilenceUpgrade"] = UpgradeContractHandler.SilenceUpgrade,
                    ["UpgradeCommand"] = UpgradeContractHandler.UpgradeCommand,
                    ["LaunchAppCommand"] = UpgradeContractHandler.LaunchAppCommand,
                },
                ["ForceUpgradeContract"] = new Dictionary<string, CommandHandler>
                {
                    ["ForceSilenceUpgrade"] = ForceUpgradeContractHandler.ForceSilenceUpgrade,
                    ["UpgradeCommand"] = ForceUpgradeContractHandler.UpgradeCommand,
                },
                ["DownloaderContract"] = new Dictionary<string, CommandHandler>
                {
                    ["OpenTheApp"] = DownloaderContractHandler.OpenTheApp,
                    ["DownTheApp"] = DownloaderContractHandler.DownTheApp,
                    ["CancelDownload"] = DownloaderContractHandler.CancelDownload,
                    ["OpenStoreApp"] = DownloaderContractHandler.OpenStoreApp,
                },
                ["CopilotContract"] = new Dictionary<string, CommandHandler>
                {
                    ["CopilotStatus"] = CopilotContractHandler.CopilotStatus,
                    ["CopilotDownload"] = CopilotContractHandler.CopilotDownload,
                    ["CopilotInterruptAction"] = CopilotContractHandler.CopilotInterruptAction,
                    ["CopilotSetup"] = CopilotContractHandler.CopilotSetup,
                },
                ["OllamaCantract"] = new Dictionary<string, CommandHandler>
                {
                    ["OllamaDownload"] = OllamaCantractHandler.OllamaDownload,
                    ["OllamaSetup"] = OllamaCantractHandler.OllamaSetup,
                    ["DeepSeekDeviceInfo"] = OllamaCantractHandler.DeepSeekDeviceInfo,
                    ["SetDeepSeekDeviceInfo"] = OllamaCantractHandler.SetDeepSeekDeviceInfo,
                    ["DeepSeekOpenSession"] = OllamaCantractHandler.DeepSeekOpenSession,
                    ["DeepSeekOpenSessionEx"] = OllamaCantractHandler.DeepSeekOpenSessionEx,
                    ["DeepSeekList"] = OllamaCantractHandler.DeepSeekList,
                    ["DeepSeekCheckEnv"] = OllamaCantractHandler.DeepSeekCheckEnv,
                    ["DeepSeekSetup"] = OllamaCantractHandler.DeepSeekSetup,
                    ["DeepSeekUninstall"] = OllamaCantractHandler.DeepSeekUninstall,
                },
                ["EnvironmentInstallerContract"] = new Dictionary<string, CommandHandler>
                {
                    ["HandleCustomFileCheck"] = EnvironmentInstallerContractHandler.HandleCustomFileCheck,
                    ["HandleZipFile"] = EnvironmentInstallerContractHandler.HandleZipFile,
                },
                ["MessageCantract"] = new Dictionary<string, CommandHandler>
                {
                    ["NormalToastMessaage"] = MessageCantractHandler.NormalToastMessaage,
                    ["ToastMessaage"] = MessageCantractHandler.ToastMessaage,
                    ["AppLauncherToastCommand"] = MessageCantractHandler.AppLauncherToastCommand,
                    ["SetToastBusinessDelay"] = MessageCantractHandler.SetToastBusinessDelay,
                    ["ToastCallbackCommand"] = MessageCantractHandler.ToastCallbackCommand,
                },
                ["CustomEventCantract"] = new Dictionary<string, CommandHandler>
                {
                    ["ExtendedWarrantyCommand"] = CustomEventCantractHandler.ExtendedWarrantyCommand,
                    ["DeleteExtendedWarranty"] = CustomEventCantractHandler.DeleteExtendedWarranty,
                    ["NewHandTaskCommand"] = CustomEventCantractHandler.NewHandTaskCommand,
                },
                ["SqliteContract"] = new Dictionary<string, CommandHandler>
                {
                    ["CAUDCommand"] = SqliteContractHandler.CAUDCommand,
                    ["SelectCommand"] = SqliteContractHandler.SelectCommand,
                },
                ["MeetingContract"] = new Dictionary<string, CommandHandler>
                {
                    ["StartMeeting"] = MeetingContractHandler.StartMeeting,
                },
                ["LittleBlackContract"] = new Dictionary<string, CommandHandler>
                {
                    ["LogOnMeeting"] = LittleBlackContractHandler.LogOnMeeting,
                },
                ["QueryContractContract"] = new Dictionary<string, CommandHandler>
                {
                    ["PowerQuery"] = QueryContractContractHandler.PowerQuery,
                },
            };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (req.Contract != null && req.Command != null && ContractHandlerMap.TryGetValue(req.Contract, out var commands)
                    && commands.TryGetValue(req.Command, out var handler))
                {
                    return handler(req.Payload, progressCallback);
                }

                return new Response { ErrorCode = 404, ErrorDesc = req.Contract + "-" + req.Command + " is not supported", Type = ResponseType.Unknown };
            }
            catch (Exception ex)
            {
                return new Response { ErrorCode = ex.HResult, ErrorDesc = ex.Message, Type = ResponseType.Unknown };
            }
        }
    }
}
