using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.CoreAddin.ContractHandlers.WlanInfoContract.Config;
using GarneVel.CoreAddin.EventMonitor;
using Newtonsoft.Json;
using Vanara.PInvoke;

namespace GarneVel.CoreAddin.ContractHandlers.WlanInfoContract
{
    /// <summary>
    /// System.Utilities.CoreWlan Get-WlanBSSList: the networks (BSS entries) each Wi-Fi interface sees, through the
    /// WLAN session the monitor holds. Without a session (no WLAN service, Wi-Fi down) it answers the WLAN error.
    /// </summary>
    public class WlanInfoCommand
    {
        public static Response GetWlanBssListHandle(string payload, Action<Response> progressCallback = null)
        {
            WlanInfoMonitor.Start();
            var session = WlanInfoMonitor.Session;
            if (session == null)
            {
                return new Response { ErrorCode = (int)Win32Error.ERROR_SERVICE_NOT_ACTIVE, ErrorDesc = "The WLAN service is not available" };
            }

            var error = WlanApi.WlanEnumInterfaces(session, out var interfaces);
            if (error.Failed)
            {
                return new Response { ErrorCode = (int)(uint)error, ErrorDesc = "The WLAN interfaces can't be listed" };
            }

            var entries = new List<WlanBssEntry>();
            foreach (var wlan in interfaces)
            {
                if (WlanApi.WlanGetNetworkBssList(session, wlan.InterfaceGuid, out var bssList).Succeeded)
                {
                    entries.AddRange(bssList.Select(b => new WlanBssEntry
                    {
                        UPhyId = b.uPhyId, UcDot11MacAddress = BitConverter.ToString(b.dot11Bssid ?? new byte[0]).Replace('-', ':'),
                        Dot11BssType = b.dot11BssType, Dot11BssPhyType = b.dot11BssPhyType, LRssi = b.lRssi, ULinkQuality = b.uLinkQuality,
                        BInRegDomain = b.bInRegDomain, UsBeaconPeriod = b.usBeaconPeriod, UllTimestamp = b.ullTimestamp,
                        UllHostTimestamp = b.ullHostTimestamp, UsCapabilityInformation = b.usCapabilityInformation,
                        UlChCenterFrequency = b.ulChCenterFrequency, WlanRateSet = b.wlanRateSet, InformationElements = b.informationElements
                    }));
                }
            }

            return new Response { ErrorCode = 0, Payload = JsonConvert.SerializeObject(entries) };
        }
    }
}
