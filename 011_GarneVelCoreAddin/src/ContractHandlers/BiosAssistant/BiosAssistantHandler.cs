using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using GarneVel.CoreAddin.PayloadTypes.BIOS;

namespace GarneVel.CoreAddin.ContractHandlers.BiosAssistant
{
    /// <summary>
    /// Which BIOS functions this machine's firmware offers: a function is supported when the firmware's settings
    /// (root\wmi Evritra_BiosSetting, each "Name,Value") list a setting of its name. A firmware that can't be
    /// asked supports none.
    /// </summary>
    public static class BiosAssistantHandler
    {
        public static Response GetBiosCapability(string payload, Action<Response> progressCallback = null)
        {
            var names = ReadSettingNames();
            var capabilities = new BiosCapabilities
            {
                SecureWipe = names.Contains("SecureWipe"),
                SetupUtility = names.Contains("SetupUtility"),
                InterruptMenu = names.Contains("InterruptMenu"),
                BiosAssistant = names.Contains("BiosAssistant"),
                LogoDIY = names.Contains("LogoDIY")
            };
            return new Response { ErrorCode = 0, Payload = capabilities.ToJson() };
        }

        private static HashSet<string> ReadSettingNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT * FROM Evritra_BiosSetting"))
                {
                    foreach (var setting in searcher.Get().Cast<ManagementBaseObject>())
                    {
                        var current = setting["CurrentSetting"]?.ToString();
                        if (!string.IsNullOrEmpty(current))
                        {
                            names.Add(current.Split(',')[0].Trim());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn("BIOS settings can't be read: " + e.Message);
            }

            return names;
        }
    }
}
