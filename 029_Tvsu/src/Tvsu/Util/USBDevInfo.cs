using System;
using System.Management;
using Evritra.VantageService.Utilities;

namespace Tvsu.Util
{
    /// <summary>
    /// The dock attached to this machine over USB, found among the PnP devices (WMI Win32_PnPEntity): a USB
    /// device whose name says it is a dock. Its product name, machine type, firmware version and MAC address are
    /// the device's properties of those names.
    /// </summary>
    public sealed class USBDevInfo
    {
        private static readonly Lazy<USBDevInfo> _instance = new Lazy<USBDevInfo>(() => new USBDevInfo());

        public static USBDevInfo Instance => _instance.Value;

        public bool IsDockFound { get; set; }

        public string DockIdentifier { get; set; } = string.Empty;

        public string SerialNumber { get; set; } = string.Empty;

        public string ProductName { get; private set; } = string.Empty;

        public string MachineType { get; private set; } = string.Empty;

        public string FWVersion { get; private set; } = string.Empty;

        public string MACAddress { get; private set; } = string.Empty;

        public static string SupportedDocksFile => System.IO.Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "SupportedDocks.json");

        /// <summary>Fetches the list of supported docks (SupportedDocks.json) from the update server into the data folder.</summary>
        public static void DownloadSupportedDocsJsonFile()
        {
            try
            {
                var file = new Tvt.FileDownloader.FileToDownloadBean
                {
                    ServerPath = Tvsu.Environment.EnvironmentManager.Instance.SelectionServer.TrimEnd('/') + "/SupportedDocks.json",
                    LocalPath = SupportedDocksFile + ".temp",
                };
                if (new Tvsu.FileDownloader.GeneralDownloader().Download(file))
                {
                    Newtonsoft.Json.JsonConvert.DeserializeObject<SupportedDock[]>(System.IO.File.ReadAllText(file.LocalPath));
                    System.IO.File.Copy(file.LocalPath, SupportedDocksFile, true);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("DownloadSupportedDocsJsonFile: " + ex.Message);
            }
        }

        /// <summary>The supported docks last fetched (none when never fetched).</summary>
        public static System.Collections.Generic.List<dynamic> GetLocalListSupportedDocks()
        {
            try
            {
                return new System.Collections.Generic.List<dynamic>(System.IO.File.Exists(SupportedDocksFile)
                    ? Newtonsoft.Json.JsonConvert.DeserializeObject<SupportedDock[]>(System.IO.File.ReadAllText(SupportedDocksFile)) ?? new SupportedDock[0]
                    : new SupportedDock[0]);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("GetLocalListSupportedDocks: " + ex.Message);
                return new System.Collections.Generic.List<dynamic>();
            }
        }

        /// <summary>The USB hubs attached (WMI Win32_USBHub): each one's device id and PnP device id.</summary>
        public static System.Collections.Generic.List<USBDeviceInfo> GetUSBHubDevices()
        {
            var hubs = new System.Collections.Generic.List<USBDeviceInfo>();
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_USBHub"))
            {
                foreach (ManagementBaseObject hub in searcher.Get())
                {
                    hubs.Add(new USBDeviceInfo(hub["DeviceID"]?.ToString() ?? string.Empty, hub["PNPDeviceID"]?.ToString() ?? string.Empty));
                }
            }
            return hubs;
        }

        /// <summary>A USB device id (or its PnP device id) of a dock this engine updates.</summary>
        public bool DeviceIsASupportedDock(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return false;
            }
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        var pnpId = device["PNPDeviceID"]?.ToString() ?? string.Empty;
                        var name = device["Name"]?.ToString() ?? string.Empty;
                        if (name.IndexOf("Dock", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            deviceId.Replace('#', '\\').IndexOf(pnpId, StringComparison.OrdinalIgnoreCase) >= 0 && pnpId.Length > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("USBDevInfo.DeviceIsASupportedDock exception: " + ex.Message);
            }
            return false;
        }

        /// <summary>Looks for the dock again; false when none is attached or the devices can't be read.</summary>
        public bool Refresh()
        {
            IsDockFound = false;
            ProductName = MachineType = FWVersion = MACAddress = string.Empty;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        var pnpId = device["PNPDeviceID"]?.ToString() ?? string.Empty;
                        var name = device["Name"]?.ToString() ?? string.Empty;
                        if (!pnpId.StartsWith("USB", StringComparison.OrdinalIgnoreCase) ||
                            name.IndexOf("Dock", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        IsDockFound = true;
                        DockIdentifier = pnpId;
                        SerialNumber = pnpId.Substring(pnpId.LastIndexOf('\\') + 1);
                        ProductName = name;
                        MachineType = Read(device, "MachineType");
                        FWVersion = Read(device, "FirmwareVersion");
                        MACAddress = Read(device, "MACAddress");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("USBDevInfo.Refresh exception: " + ex.Message);
            }
            return false;
        }

        private static string Read(ManagementBaseObject device, string name)
        {
            try
            {
                return device[name]?.ToString() ?? string.Empty;
            }
            catch (ManagementException)
            {
                return string.Empty;
            }
        }
    }
}
