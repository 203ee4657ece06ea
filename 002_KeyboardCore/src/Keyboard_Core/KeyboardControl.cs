using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Keyboard_Core.Interfaces;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Vantage.Diagnostics.Framework.HAL.Devices;

namespace Keyboard_Core
{
    /// <summary>
    /// Backlight of the built-in keyboard (through <see cref="KeyboardLight"/>) and of HID keyboards
    /// (feature report 0xC4: byte 1 holds the HidData_Backlight status). The background monitor signals
    /// the named event Selnotra_Backlight_StatusChanged whenever the built-in status changes.
    /// </summary>
    public class KeyboardControl : IKeyboardControl
    {
        private const string StatusChangedEventName = "Selnotra_Backlight_StatusChanged";

        private const string SettingsKey = @"Software\Evritra\KeyboardCore";

        private const string StdCapabilityValue = "StdKbdBacklightCapability";

        private const byte BacklightReportId = 0xC4;

        private static readonly TimeSpan MonitorInterval = TimeSpan.FromMilliseconds(500);

        private readonly KeyboardLight _keyboardLight = new KeyboardLight();

        private Timer _monitor;

        public bool GetAutomaticBacklightCapability()
        {
            return _keyboardLight.GetAutobacklightCapability();
        }

        public bool GetSavedStdKbdBacklightCapability()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                {
                    return Convert.ToInt32(key?.GetValue(StdCapabilityValue) ?? 0) == 1;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SaveStdBacklightCapability(bool status)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                {
                    key.SetValue(StdCapabilityValue, status ? 1 : 0, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool GetKeyboardBackLightLevel(out int level)
        {
            var result = _keyboardLight.GetLevel(out var lightLevel);
            level = (int)lightLevel;
            return result;
        }

        bool IKeyboardControl.GetKeyboardBackLightStatus(out int nStatus, ref HidKbdData hidKbdData)
        {
            nStatus = 0;
            return GetKeyboardBackLightStatus(ref nStatus, ref hidKbdData);
        }

        /// <summary>
        /// A HID keyboard when the data names one (a vendor id), the built-in keyboard otherwise. The keyboard addin
        /// passes the status by reference; the interface by out.
        /// </summary>
        public bool GetKeyboardBackLightStatus(ref int nStatus, ref HidKbdData hidKbdData)
        {
            nStatus = 0;
            if (string.IsNullOrEmpty(hidKbdData.VendorID))
            {
                var result = _keyboardLight.GetStatus(out var status);
                nStatus = (int)status;
                return result;
            }

            using (var device = Hid.Open(hidKbdData.VendorID, hidKbdData.ProductID, hidKbdData.GetHidUsagePage, hidKbdData.GetHidUsage, out var reportLength))
            {
                if (device == null)
                {
                    return false;
                }

                var report = new byte[Math.Max(reportLength, 2)];
                report[0] = BacklightReportId;
                if (!Hid.HidD_GetFeature(device, report, report.Length))
                {
                    return false;
                }

                nStatus = report[1];
                return true;
            }
        }

        public bool SetKeyboardBackLightStatus(int nStatus, ref HidKbdData hidKbdData)
        {
            if (string.IsNullOrEmpty(hidKbdData.VendorID))
            {
                return _keyboardLight.SetStatus((KBDLIGHT_STATUS)nStatus);
            }

            using (var device = Hid.Open(hidKbdData.VendorID, hidKbdData.ProductID, hidKbdData.SetHidUsagePage, hidKbdData.SetHidUsage, out var reportLength))
            {
                if (device == null)
                {
                    return false;
                }

                var report = new byte[Math.Max(reportLength, 2)];
                report[0] = BacklightReportId;
                report[1] = (byte)nStatus;
                return Hid.HidD_SetFeature(device, report, report.Length);
            }
        }

        public bool IsHidKBDConnected(ref HidKbdData hidKbdData)
        {
            using (var device = Hid.Open(hidKbdData.VendorID, hidKbdData.ProductID, null, null, out _))
            {
                return device != null;
            }
        }

        public void StartBackgroundMonitor()
        {
            var last = ReadStatus();
            _monitor = new Timer(_ =>
            {
                var current = ReadStatus();
                if (current != last)
                {
                    last = current;
                    if (EventWaitHandle.TryOpenExisting(StatusChangedEventName, out var changed))
                    {
                        using (changed)
                        {
                            changed.Set();
                        }
                    }
                }
            }, null, MonitorInterval, MonitorInterval);
        }

        public void StopBackgroundMonitor()
        {
            _monitor?.Dispose();
            _monitor = null;
        }

        private int? ReadStatus()
        {
            return _keyboardLight.GetStatus(out var status) ? (int)status : (int?)null;
        }

        /// <summary>
        /// Finds a present HID device by vendor and product id (and top-level usage when given).
        /// </summary>
        private static class Hid
        {
            private const uint DigcfPresent = 0x2;

            private const uint DigcfDeviceInterface = 0x10;

            private const uint GenericRead = 0x80000000;

            private const uint GenericWrite = 0x40000000;

            private const uint ShareReadWrite = 0x3;

            private const uint OpenExisting = 3;

            public static SafeFileHandle Open(string vendorId, string productId, string usagePage, string usage, out int featureReportLength)
            {
                featureReportLength = 0;
                try
                {
                    HidD_GetHidGuid(out var hidGuid);
                    var deviceSet = SetupDiGetClassDevs(ref hidGuid, IntPtr.Zero, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
                    try
                    {
                        var interfaceData = new SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA)) };
                        for (uint index = 0; SetupDiEnumDeviceInterfaces(deviceSet, IntPtr.Zero, ref hidGuid, index, ref interfaceData); index++)
                        {
                            var detail = new SP_DEVICE_INTERFACE_DETAIL_DATA { cbSize = IntPtr.Size == 8 ? 8 : 5 };
                            if (!SetupDiGetDeviceInterfaceDetail(deviceSet, ref interfaceData, ref detail, Marshal.SizeOf(detail), out _, IntPtr.Zero))
                            {
                                continue;
                            }

                            var device = CreateFile(detail.DevicePath, GenericRead | GenericWrite, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
                            if (!device.IsInvalid && Matches(device, vendorId, productId, usagePage, usage, out featureReportLength))
                            {
                                return device;
                            }

                            device.Dispose();
                        }
                    }
                    finally
                    {
                        SetupDiDestroyDeviceInfoList(deviceSet);
                    }
                }
                catch (Exception)
                {
                    // No HID stack (DllNotFoundException off Windows) or the device went away.
                }

                return null;
            }

            private static bool Matches(SafeFileHandle device, string vendorId, string productId, string usagePage, string usage, out int featureReportLength)
            {
                featureReportLength = 0;
                var attributes = new HIDD_ATTRIBUTES { Size = Marshal.SizeOf(typeof(HIDD_ATTRIBUTES)) };
                if (!HidD_GetAttributes(device, ref attributes)
                    || (ushort)attributes.VendorID != Hex(vendorId) || (ushort)attributes.ProductID != Hex(productId)
                    || !HidD_GetPreparsedData(device, out var preparsed))
                {
                    return false;
                }

                try
                {
                    var caps = new HIDP_CAPS();
                    HidP_GetCaps(preparsed, ref caps);
                    featureReportLength = caps.FeatureReportByteLength;
                    return (string.IsNullOrEmpty(usagePage) || caps.UsagePage == Hex(usagePage))
                        && (string.IsNullOrEmpty(usage) || caps.Usage == Hex(usage));
                }
                finally
                {
                    HidD_FreePreparsedData(preparsed);
                }
            }

            private static ushort Hex(string text)
            {
                return ushort.Parse(text.Replace("0x", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            [DllImport("hid.dll")]
            private static extern void HidD_GetHidGuid(out Guid hidGuid);

            [DllImport("hid.dll")]
            private static extern bool HidD_GetAttributes(SafeFileHandle device, ref HIDD_ATTRIBUTES attributes);

            [DllImport("hid.dll")]
            private static extern bool HidD_GetPreparsedData(SafeFileHandle device, out IntPtr preparsedData);

            [DllImport("hid.dll")]
            private static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

            [DllImport("hid.dll")]
            private static extern int HidP_GetCaps(IntPtr preparsedData, ref HIDP_CAPS capabilities);

            [DllImport("hid.dll")]
            public static extern bool HidD_GetFeature(SafeFileHandle device, byte[] report, int length);

            [DllImport("hid.dll")]
            public static extern bool HidD_SetFeature(SafeFileHandle device, byte[] report, int length);

            [DllImport("setupapi.dll", SetLastError = true)]
            private static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr parent, uint flags);

            [DllImport("setupapi.dll", SetLastError = true)]
            private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceSet, IntPtr deviceInfo, ref Guid classGuid, uint index, ref SP_DEVICE_INTERFACE_DATA interfaceData);

            [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Ansi)]
            private static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceSet, ref SP_DEVICE_INTERFACE_DATA interfaceData, ref SP_DEVICE_INTERFACE_DETAIL_DATA detail, int detailSize, out int requiredSize, IntPtr deviceInfo);

            [DllImport("setupapi.dll")]
            private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceSet);

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
            private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        }
    }
}
