/*
 * Collects the display devices Windows reports as attached to the desktop by asking
 * EnumDisplayDevices for index 0, 1, 2 and so on, until a call returns false or throws.
 */
namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Class to get display devices.
    /// </summary>
    public class DisplayDevices
    {
        /// <summary>
        /// Method to Get all display devices attached to the desktop.
        /// </summary>
        /// <returns>List of DISPLAY_DEVICE</returns>
        public List<WinApi.DISPLAY_DEVICE> GetDisplayDevices()
        {
            List<WinApi.DISPLAY_DEVICE> devices = new List<WinApi.DISPLAY_DEVICE>();

            bool stop = false;
            int devNum = 0;

            while (!stop)
            {
                try
                {
                    WinApi.DISPLAY_DEVICE d = new WinApi.DISPLAY_DEVICE();
                    // cb must hold the structure size before each call so the API knows which
                    // layout it is filling.
                    d.cb = Marshal.SizeOf(typeof(WinApi.DISPLAY_DEVICE));
                    // A false return ends the loop after this pass; a null device name asks for
                    // adapters rather than the monitors of one adapter.
                    stop = !WinApi.User_32.EnumDisplayDevices(null, devNum, ref d, 0);

                    // Only entries whose flags include AttachedToDesktop are kept.
                    if ((d.StateFlags & WinApi.DisplayDeviceStateFlags.AttachedToDesktop) == WinApi.DisplayDeviceStateFlags.AttachedToDesktop)
                    {
                        devices.Add(d);
                    }
                }
                catch (Exception)
                {
                    // Any exception ends the enumeration; the devices gathered so far are still
                    // returned.
                    stop = true;
                }

                devNum++;
            }

            return devices;
        }
    }
}
