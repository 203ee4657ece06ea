using System;
using GarneVel.RpcCommon;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.ContractHandler.DeviceInfo
{
    /// <summary>
    /// Contract VantageService.DeviceInfo when no addin serves it: "Get-DeviceInfo" answers this machine's firmware,
    /// processor and operating system facts in the form the addin that owns the contract answers them.
    /// </summary>
    internal static class DeviceInfoResponder
    {
        public static Response HandleCommand(string command, string payload, Func<string, RpcCallbackResult> reportProgress)
        {
            if (command != "Get-DeviceInfo")
            {
                return new Response
                {
                    ErrorCode = 404,
                    ErrorDesc = $"VantageService.DeviceInfo has no command {command}",
                    Type = ResponseType.Final
                };
            }

            var smbios = Device.Smbios;
            var info = new JObject
            {
                ["deviceId"] = smbios.EvritraDeviceId,
                ["bios"] = new JObject
                {
                    ["manufacturer"] = smbios.Manufacturer,
                    ["biosVersion"] = smbios.BiosVersion,
                    ["biosDate"] = smbios.BiosDate,
                    ["family"] = smbios.Family,
                    ["sku"] = smbios.Sku,
                    ["mtm"] = smbios.Mtm,
                    ["mt"] = smbios.Mt,
                    ["brand"] = smbios.Brand,
                    ["subBrand"] = smbios.SubBrand,
                    ["serialNumber"] = smbios.EvritraSerialNumber
                },
                ["cpu"] = new JObject
                {
                    ["name"] = Device.Processor.Name,
                    ["type"] = Device.Processor.ProcessorArchitecture,
                    ["addressWidth"] = Environment.Is64BitOperatingSystem ? "64" : "32"
                },
                ["os"] = new JObject
                {
                    ["name"] = Device.Os.OsName,
                    ["version"] = Device.Os.OsFullVersion,
                    ["bitness"] = Environment.Is64BitOperatingSystem ? "64" : "32",
                    ["locale"] = Device.Os.CurrentLocale,
                    ["geo"] = Device.Os.CurrentGeo
                }
            };
            return new Response { Payload = info.ToString(Newtonsoft.Json.Formatting.None), Type = ResponseType.Final };
        }
    }
}
