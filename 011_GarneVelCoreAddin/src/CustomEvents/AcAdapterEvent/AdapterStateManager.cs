/*
 * Tracks when an AC adapter is attached, detached or replaced, and raises custom events for these
 * changes. AdapterInfoHelper opens the energy driver device for each request and issues two device
 * I/O controls. The first is a capability query; only when one capability bit is set does it send
 * an adapter query, whose vendor and product IDs become an eight-hex-digit ID. AdapterStateManager
 * is driven by sleep, power-status-change and resume/startup calls. A static sleeping flag under
 * one lock suppresses power-status handling between OnSleep and CheckAdapterChange. The last AC
 * line status and adapter ID are stored in local-machine addin settings and compared across calls,
 * and all work is gated by the EnableAcAdapterEvent cloud setting.
 */
using System;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Vanara.PInvoke;
using EventArgs = System.EventArgs;
namespace GarneVel.CoreAddin.CustomEvents.AcAdapterEvent
{
    internal static class AdapterInfoHelper
    {
        private const uint IoctlGbmd = 0x831020F8;
        private const uint IoctlGapd = 0x8310215C;
        private const string EnergyDrvPath = @"\\.\EnergyDrv";

        /// <summary>
        /// Gets the AC adapter identifier in the format VVVVPPPP (VID + PID).
        /// Returns null if the AC adapter does not support certified charger capability.
        /// </summary>
        public static string GetAdapterInfo()
        {
            if (!GetCertifiedChargerCapability())
            {
                LogUtil.Logger.Trace("Certified charger capability not supported; skipping GAPD query.");
                return null;
            }

            // The reply buffer is ten bytes, but only the first four are read below. The input is
            // a four-byte zero integer.
            var outBuffer = new byte[10];
            if (!SendIoControl(IoctlGapd, BitConverter.GetBytes(0), outBuffer))
            {
                LogUtil.Logger.Warn("GAPD: Failed to get adapter info.");
                return null;
            }

            // BitConverter reads in machine byte order: the PID comes from bytes 0–1 and the VID
            // from bytes 2–3.
            var pid = BitConverter.ToUInt16(outBuffer, 0);
            var vid = BitConverter.ToUInt16(outBuffer, 2);
            LogUtil.Logger.Trace($"GAPD: PID=0x{pid:X4}, VID=0x{vid:X4}");
            // The ID is uppercase, zero-padded and culture-invariant, with the VID first. For
            // example, VID 0x00AB and PID 0x0C01 give "00AB0C01".
            return FormattableString.Invariant($"{vid:X4}{pid:X4}");
        }

        private static bool GetCertifiedChargerCapability()
        {
            var outBuffer = new byte[4];
            // Sends a single-byte input and expects a four-byte integer reply.
            if (!SendIoControl(IoctlGbmd, new byte[] { 0xFF }, outBuffer))
            {
                LogUtil.Logger.Warn("GBMD: Failed to get certified charger capability.");
                return false;
            }

            var value = BitConverter.ToInt32(outBuffer, 0);
            LogUtil.Logger.Trace($"GBMD: capability value=0x{value:X8}");
            // Only this bit decides support. For example, 0x01000002 passes and 0x00FFFFFF does
            // not.
            return (value & 0x1000000) != 0;
        }

        private static bool SendIoControl(uint controlCode, byte[] inBuffer, byte[] outBuffer)
        {
            // A new handle is opened and closed for every control request, and nothing is cached
            // between calls.
            IntPtr hDevice = IntPtr.Zero;
            try
            {
                hDevice = NativeMethods.CreateFile(
                    EnergyDrvPath,
                    NativeMethods.GenericReadWrite,
                    NativeMethods.FileShareReadWrite,
                    IntPtr.Zero,
                    NativeMethods.OpenExisting,
                    0,
                    IntPtr.Zero);

                // Both zero and -1 (the Win32 invalid-handle value) count as a failure to open.
                if (hDevice == IntPtr.Zero || hDevice == new IntPtr(-1))
                {
                    LogUtil.Logger.Warn($"Failed to open {EnergyDrvPath}. Win32Error={Marshal.GetLastWin32Error()}");
                    // Reset so the finally block has no handle to close.
                    hDevice = IntPtr.Zero;
                    return false;
                }

                int bytesReturned;
                // The result is DeviceIoControl's success flag alone. bytesReturned is not
                // checked, so unfilled reply bytes stay zero from array creation.
                return NativeMethods.DeviceIoControl(
                    hDevice,
                    controlCode,
                    inBuffer,
                    inBuffer?.Length ?? 0,
                    outBuffer,
                    outBuffer?.Length ?? 0,
                    out bytesReturned,
                    IntPtr.Zero);
            }
            finally
            {
                if (hDevice != IntPtr.Zero && hDevice != new IntPtr(-1))
                {
                    NativeMethods.CloseHandle(hDevice);
                }
            }
        }

        private static class NativeMethods
        {
            /// <summary>
            /// These are the standard Win32 values for GENERIC_READ | GENERIC_WRITE,
            /// FILE_SHARE_READ | FILE_SHARE_WRITE and OPEN_EXISTING.
            /// </summary>
            internal const uint GenericReadWrite = 0xC0000000;
            internal const uint FileShareReadWrite = 0x00000003;
            internal const uint OpenExisting = 3;

            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern IntPtr CreateFile(
                string lpFileName,
                uint dwDesiredAccess,
                uint dwShareMode,
                IntPtr lpSecurityAttributes,
                uint dwCreationDisposition,
                uint dwFlagsAndAttributes,
                IntPtr hTemplateFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern bool DeviceIoControl(
                IntPtr hDevice,
                uint dwIoControlCode,
                byte[] lpInBuffer,
                int nInBufferSize,
                [Out] byte[] lpOutBuffer,
                int nOutBufferSize,
                out int lpBytesReturned,
                IntPtr lpOverlapped);

            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern bool CloseHandle(IntPtr hObject);
        }
    }

    /// <summary>
    /// Core logic for determining AC adapter state changes.
    /// </summary>
    public class AdapterStateManager
    {
        /// <summary>
        /// Stored instead of an ID when the helper returns null or empty, so an adapter without a
        /// readable ID still compares as a value.
        /// </summary>
        private const string UnknownAdapterId = "Other";
        private static readonly object Lock = new object();
        /// <summary>
        /// Set by OnSleep and cleared only by CheckAdapterChange. While it is set,
        /// OnPowerStatusChange does nothing.
        /// </summary>
        private static bool _isSleeping = false;

        /// <summary>
        /// Called before sleep. It only sets the flag, without touching the stored status or ID.
        /// </summary>
        public static void OnSleep()
        {
            lock (Lock)
            {
                _isSleeping = true;
            }
        }

        /// <summary>
        /// Called by the handler when a power status change notification is received.
        /// </summary>
        public static void OnPowerStatusChange()
        {
            // The feature check runs before the lock. It returns early when the cloud setting is
            // absent, false or unparsable.
            if (!IsAcAdapterEventEnabled())
            {
                LogUtil.Logger.Info("AcAdapterEvent feature is disabled.");
                return;
            }
            lock (Lock)
            {
                if (_isSleeping)
                {
                    LogUtil.Logger.Trace("PowerStatusChange skipped: device is sleeping.");
                    return;
                }

                var powerStatus = new Kernel32.SYSTEM_POWER_STATUS();
                if (!Kernel32.GetSystemPowerStatus(out powerStatus))
                {
                    LogUtil.Logger.Warn("GetSystemPowerStatus failed in PowerStatusChange handler.");
                    return;
                }
                // The previous status is read before the current one is saved, so the next call
                // compares against this reading.
                var prevStatus = LoadLastAcLineStatus();
                SaveLastAcLineStatus(powerStatus.ACLineStatus);
                LogUtil.Logger.Trace($"PowerStatusChange: PreviousACLineStatus={(prevStatus.HasValue ? prevStatus.Value.ToString() : "(null)")}, ACLineStatus={powerStatus.ACLineStatus}");

                // Offline clears the stored ID to an empty string. A later CheckAdapterChange
                // while online then sees a difference and raises the changed event.
                if (powerStatus.ACLineStatus == Kernel32.AC_STATUS.AC_OFFLINE)
                {
                    ClearAdapter();
                    return;
                }

                if (powerStatus.ACLineStatus == Kernel32.AC_STATUS.AC_ONLINE)
                {
                    // Only an offline-to-online transition raises the attached event. Going online
                    // after an unknown or missing previous status, or after online, raises
                    // nothing.
                    if (prevStatus == Kernel32.AC_STATUS.AC_OFFLINE)
                    {
                        PrepareAttachedEvent();
                    }
                }
            }
        }

        /// <summary>
        /// Called on system resume/startup to check whether the adapter has changed.
        /// </summary>
        public static void CheckAdapterChange()
        {
            
            if (!IsAcAdapterEventEnabled())
            {
                LogUtil.Logger.Info("AcAdapterEvent feature is disabled.");
                return;
            }
            lock (Lock)
            {
                // Resume or startup ends the sleeping state before anything else, even if the
                // status read below fails.
                _isSleeping = false;
                var powerStatus = new Kernel32.SYSTEM_POWER_STATUS();
                // If the status read fails, nothing is saved and the adapter comparison still
                // runs.
                if (Kernel32.GetSystemPowerStatus(out powerStatus))
                {
                    LogUtil.Logger.Trace($"Current Power Status: {powerStatus.ACLineStatus}");
                    SaveLastAcLineStatus(powerStatus.ACLineStatus);
                    if (powerStatus.ACLineStatus == Kernel32.AC_STATUS.AC_OFFLINE)
                    {
                        ClearAdapter();
                        return;
                    }
                }
                // Reached when the line is online or unknown, or when the status could not be
                // read.
                CompareAdapterIds();
            }           
        }

        private static bool IsAcAdapterEventEnabled()
        {
            try
            {
                // bool.TryParse accepts "true" or "false" in any letter case. Any other value, a
                // missing key or an exception leaves the feature disabled.
                if (AddinEnvironment.CloudSettings.TryGetValue("EnableAcAdapterEvent", out string value))
                {
                    if (bool.TryParse(value, out bool result))
                        return result;
                }
            }          
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Failed to read EnableAcAdapterEvent from AddinManifest. ErrMsg: {e.Message}");
            }
            return false;
        }

        private static void CompareAdapterIds()
        {
            var currentId = GetAdapterInfo();
            var storedId = LoadAdapterId();
            // The comparison ignores case, so a stored "00ab0c01" and a current "00AB0C01" count
            // as the same adapter. An empty stored ID never matches, because the current ID is
            // never empty.
            if (string.Equals(currentId, storedId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            LogUtil.Logger.Info($"Ac adapter changed. Current: {currentId}, Stored: {storedId}");
            // The new ID is stored before the event is raised, so a repeated check with the same
            // adapter stays quiet.
            SaveAdapterId(currentId);
            EventHelper.FireCustomEvent(new Event { Name = "AcAdapterChangedEvent" });
        }

        private static void PrepareAttachedEvent()
        {
            LogUtil.Logger.Info("AcAdapterAttachedEvent");
            // Records the newly attached adapter so the next resume comparison starts from it.
            SaveAdapterId(GetAdapterInfo());
            EventHelper.FireCustomEvent(new Event { Name = "AcAdapterAttachedEvent" });
        }

        private static void ClearAdapter()
        {
            SaveAdapterId(string.Empty);
        }

        private static string GetAdapterInfo()
        {
            var adapterId = AdapterInfoHelper.GetAdapterInfo();
            LogUtil.Logger.Trace($"Current AC Adapter Id: {(adapterId ?? "(null)")}");

            // Example: a helper result of null or "" becomes "Other".
            return !string.IsNullOrEmpty(adapterId) ? adapterId : UnknownAdapterId;
        }

        private static string LoadAdapterId()
        {
            try
            {
                return AddinSetting.LocalMachine.Read("AcAdapterId");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Failed to read AcAdapterInfo to db. ErrMsg: {e.Message}");
            }

            // A read failure yields an empty ID. That differs from any current ID, so
            // CompareAdapterIds raises the changed event.
            return string.Empty;
        }

        private static void SaveAdapterId(string adapterId)
        {
            try
            {
                AddinSetting.LocalMachine.Write("AcAdapterId", adapterId);
            }
            catch(Exception e)
            {
                LogUtil.Logger.Warn($"Failed to save AcAdapterInfo to db. ErrMsg: {e.Message}");
            }
        }

        private static Kernel32.AC_STATUS? LoadLastAcLineStatus()
        {
            try
            {
                var value = AddinSetting.LocalMachine.Read("LastAcLineStatus");
                // Missing or non-numeric text gives null. OnPowerStatusChange treats null as no
                // previous status and so raises no attached event.
                if (!string.IsNullOrEmpty(value) && int.TryParse(value, out int parsed))
                    return (Kernel32.AC_STATUS)(byte)parsed;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Failed to read LastAcLineStatus from db. ErrMsg: {e.Message}");
            }

            return null;
        }

        private static void SaveLastAcLineStatus(Kernel32.AC_STATUS status)
        {
            try
            {
                // Stored as the enum's integer text, for example online as "1", which
                // LoadLastAcLineStatus parses back.
                AddinSetting.LocalMachine.Write("LastAcLineStatus", ((int)status).ToString());
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Failed to save LastAcLineStatus to db. ErrMsg: {e.Message}");
            }
        }

    }
}
