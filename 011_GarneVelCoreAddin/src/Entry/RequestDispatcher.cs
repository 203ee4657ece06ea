/*
 * Routes a contract request to its handler by looking up the contract name and then the command
 * name. ContractHandlerMap handlers receive only the payload, while CompleteContractHandlerMap
 * handlers receive the whole Request. The payload table is checked first.
 * "Vantage.BleDeviceMonitor" appears in both tables with different commands: "Start" is served by
 * the first table and "NotifyIdle" falls through to the second. An unmatched pair yields 404, and
 * any exception becomes an error response.
 */
using System;
using System.Collections.Generic;
using GarneVel.CoreAddin.ContractHandlers.AddinSettingContract;
using GarneVel.CoreAddin.ContractHandlers.BiosAssistant;
using GarneVel.CoreAddin.ContractHandlers.BleDeviceContract;
using GarneVel.CoreAddin.ContractHandlers.CommonShell;
using GarneVel.CoreAddin.ContractHandlers.ConfigInfo;
using GarneVel.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers;
using GarneVel.CoreAddin.ContractHandlers.RegContract;
using GarneVel.CoreAddin.ContractHandlers.RegEventContract;
using GarneVel.CoreAddin.ContractHandlers.DeviceInfo;
using GarneVel.CoreAddin.ContractHandlers.OOBEContract;
using GarneVel.CoreAddin.ContractHandlers.SelfSelectContract;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using GarneVel.CoreAddin.ContractHandlers.UdcContract;
using GarneVel.CoreAddin.ContractHandlers.Vantage.Components;
using GarneVel.CoreAddin.ContractHandlers.WlanInfoContract;
using GarneVel.CoreAddin.CustomEvents.IdleEvent;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.Entry
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Handler signature for commands that need the full Request, not just its payload.
        /// </summary>
        public delegate Response CompleteCommandHandler(Request res, Action<Response> progressCallback = null);

        /// <summary>
        /// Handler signature for commands that need only the payload string.
        /// </summary>
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);

        /// <summary>
        /// Example: Contract "Vantage.BleDeviceMonitor" with Command "NotifyIdle" finds the
        /// contract in the first table but not the command, so ProcessExitCommand.Handle receives
        /// req. A null Contract or Command makes the dictionary throw, and the catch below turns
        /// that into an error response.
        /// </summary>
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // Keys use the default ordinal, case-sensitive comparer, so "get-diskinfo" would
                // not match "Get-DiskInfo".
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);

                if (CompleteContractHandlerMap.ContainsKey(req.Contract) && CompleteContractHandlerMap[req.Contract].ContainsKey(req.Command))
                    return CompleteContractHandlerMap[req.Contract][req.Command](req, progressCallback);

                // Type is left at the enum's default value.
                return new Response
                {
                    ErrorDesc = req.Contract + "-" + req.Command + " is not supported",
                    ErrorCode = 404,
                    Type = default(ResponseType)
                };
            }
            catch (Exception e)
            {
                // Every failure, including one thrown by a handler or by the table lookup, reports
                // its HResult as the error code.
                return new Response {ErrorCode = e.HResult, ErrorDesc = e.Message};
            }
        }

        /// <summary>
        /// Checked only when the payload table has no handler for the pair. Both tables are built
        /// when the class is first used.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CompleteCommandHandler>>
            CompleteContractHandlerMap =
                new()
                {
                    {
                        "Vantage.UpdateUI", new Dictionary<string, CompleteCommandHandler>
                        {
                            {"TriggerUpdate", UpdateOfflineCommand.Handle},
                            {"NeedRefresh", StatusManagerCommand.Handle},
                            {"GetLatestFolder", GetLatestFolderCommand.Handle}
                        }
                    },
                    {
                        "Vantage.BleDeviceMonitor", new Dictionary<string, CompleteCommandHandler>
                        {
                            {"NotifyIdle", ProcessExitCommand.Handle}
                        }
                    },
                };
        /// <summary>
        /// Checked first on every request. A duplicate key in either initializer would throw during
        /// type initialization; the TypeInitializationException would then surface from the lookup
        /// inside HandleRequest and be returned as an error response for every request.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new()
            {
                {
                    "GarneVel.RegistryEvent", new Dictionary<string, CommandHandler>
                    {
                        {"SubscribeRegChange", SubscribeCommand.Handle},
                        {"UnSubscribeRegChange", UnSubscribeCommand.Handle}
                    }
                },
                {
                    "GarneVel.AddinSetting", new Dictionary<string, CommandHandler>
                    {
                        {"DeleteSetting", DeleteSettingCommand.Handle},
                        {"ReadAllSettings", ReadAllSettingsCommand.Handle},
                        {"ReadSetting", ReadSettingCommand.Handle},
                        {"WriteSetting", WriteSettingCommand.Handle},
                        {"DeleteTable", DeleteTableCommand.Handle},
                    }
                },
                {
                    "CustomerInfo.SelfSelect", new Dictionary<string, CommandHandler>
                    {
                        {"Update-Config", UpdateSelfSelectCommand.Handle},
                        {"Get-Config", GetSelfSelectCommand.Handle}
                    }
                },
                {
                    "SystemUtilities.Registry-Get-KeyChildren", new Dictionary<string, CommandHandler>
                    {
                        {"Get-KeyChildren", RequestKeyChildrenCommand.Handle},
                        {"Set-KeyChildren", RequestSetKeyChildrenCommand.Handle}
                    }
                },
                {
                    "VantageService.DeviceInfo", new Dictionary<string, CommandHandler>
                    {
                        {"Get-DiskInfo", DiskInfoCommand.Handle},
                        {"Get-DeviceInfo", MachineInfoCommand.Handle},
                        {"Get-MemoryUsage", MemoryInfoCommand.Handle},
                        {"Monitor-SystemPerformance", SystemMonitorCommand.Handle},
                        {"Monitor-PerformanceInfo", PerformanceInfoCommand.Handle}
                    }
                },
                {
                    "VantageService.OOBE", new Dictionary<string, CommandHandler>
                    {
                        {"Calc-QuietPeriod", QuietPeriodCommand.Handle}
                    }
                },
                {
                    "GarneVel.ConfigInfo", new Dictionary<string, CommandHandler>
                    {
                        {"Get-ABParams", ABParamsCommand.Handle}
                    }
                },
                {
                    "Vantage.Components", new Dictionary<string, CommandHandler>
                    {
                        {"List-All", ListAllComponentsCommand.Handle}
                    }
                },
                {
                    "Vantage.CoreBiosAssistant", new Dictionary<string, CommandHandler>
                    {
                        {"Get-SupportFunction", BiosAssistantHandler.GetBiosCapability},
                    }
                },
                {
                    "Vantage.CommonShell", new Dictionary<string, CommandHandler>
                    {
                        {"Get-RunningShellInfo", RunningShellInfoCommand.GetRunningShellInfoHandle},
                        {"Set-RunningShellInfo", RunningShellInfoCommand.SetRunningShellInfoHandle}
                    }
                },
                {
                    "Vantage.BleDeviceMonitor", new Dictionary<string, CommandHandler>
                    {
                        {"Start", BleDeviceMonitorCommand.StartMonitorHandle},
                        {"Stop", BleDeviceMonitorCommand.StopMonitorHandle},
                        {"GetMonitorDevices", BleDeviceMonitorCommand.GetMonitorHandle},
                        {"ResetBleScan", BleScanCommand.ResetScanHandle},
                        {"StartBleScan", BleScanCommand.StartScanHandle},
                        {"StopBleScan", BleScanCommand.StopScanHandle},
                    }
                },
                {
                    "System.Utilities.CoreWlan", new Dictionary<string, CommandHandler>
                    {
                        {"Get-WlanBSSList", WlanInfoCommand.GetWlanBssListHandle},
                    }
                },
                {
                    "Vantage2Udc", new Dictionary<string, CommandHandler>
                    {
                        {"MakeRequest", UdcMakeRequestCommand.MakeRequestHandle},
                    }
                },
            };
    }
}
