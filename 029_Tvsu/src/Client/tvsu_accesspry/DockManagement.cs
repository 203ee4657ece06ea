/*
 * Finds the machine types of connected docks by matching USB hub device IDs against a local list
 * of supported docks. Each read of DockMTList redoes the lookup and keeps the result in a static
 * field.
 */
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Tvsu.Util;

namespace Client.tvsu_accesspry
{
    class DockManagement
    {
        /// <summary>
        /// Holds the last successful result; it is returned unchanged when a lookup throws.
        /// </summary>
        private static List<string> _dockMTList = new List<string>();
        public static List<string> DockMTList
        {
            get {

                // Recomputed on every get. On any exception the previous list, or an empty list if
                // none succeeded yet, is returned.
                try
                {
                    _dockMTList = GetDockMTByUSBDeviceInfo(USBDevInfo.GetUSBHubDevices());
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("Error retrieving dock machine types: " + e.Message);
                }
                return _dockMTList;
            }
        }

        private static List<string> GetDockMTByUSBDeviceInfo(List<USBDeviceInfo> currentConnectedDocks)
        {
            List<string> currentConnectedDockMTList = new List<string>();
            List<dynamic> localSupportedDocks = USBDevInfo.GetLocalListSupportedDocks();
            foreach (USBDeviceInfo usbDeviceInfo in currentConnectedDocks)
            {
                foreach (dynamic dock in localSupportedDocks)
                {
                    // dock_identifier may hold several IDs separated by '/'. The dock matches if
                    // any of them is a substring of the device ID; e.g. "A/B" matches a device ID
                    // that contains "A" or "B".
                    if (((string[])Convert.ToString(dock.dock_identifier).Split('/')).Any(dockId => usbDeviceInfo.DeviceID.Contains(dockId)))
                    {
                        currentConnectedDockMTList.Add(dock.machine_type.ToString());
                    }
                }
            }
            // Distinct removes machine types that matched more than one device or identifier, so
            // ToDictionary never meets a duplicate key.
            return currentConnectedDockMTList.Distinct().ToDictionary(dock => dock, dock => dock).Values.ToList();
        }
    }
}
