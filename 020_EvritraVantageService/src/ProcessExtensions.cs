/*
 * Switches Windows power throttling of execution speed on or off for a process, and matches its
 * priority class: idle when on, normal when off. The settings struct is copied into unmanaged
 * memory and passed to SetProcessInformation. The priority class changes only if that call
 * succeeds. All failures are logged and swallowed, so callers never see an exception.
 */
namespace Evritra.VantageService
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using Evritra.VantageService.Utilities;
    using Vanara.PInvoke;

    public static class ProcessExtensions
    {
        public static void SetEfficiencyMode(this Process process, bool enabled)
        {
            try
            {
                // ControlMask says the execution-speed bit is being controlled; StateMask with
                // that bit set asks for throttling, and 0 explicitly turns it off rather than
                // leaving it to the system.
                var processPowerThrottlingState = new Kernel32.PROCESS_POWER_THROTTLING_STATE()
                {
                    Version = 1,
                    ControlMask = Kernel32.PROCESS_POWER_THROTTLING_MASK.PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                    StateMask = enabled == true
                        ? Kernel32.PROCESS_POWER_THROTTLING_MASK.PROCESS_POWER_THROTTLING_EXECUTION_SPEED
                        : 0
                };
                var size = Marshal.SizeOf(processPowerThrottlingState);
                var pEffieicency = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(processPowerThrottlingState, pEffieicency, false);
                if (Kernel32.SetProcessInformation(
                    process.Handle,
                    Kernel32.PROCESS_INFORMATION_CLASS.ProcessPowerThrottling,
                    pEffieicency,
                    (uint) size) == true)
                {
                    Kernel32.SetPriorityClass(
                        process.Handle,
                        enabled == true
                            ? Kernel32.CREATE_PROCESS.IDLE_PRIORITY_CLASS
                            : Kernel32.CREATE_PROCESS.NORMAL_PRIORITY_CLASS);
                }
                else
                {
                    // GetLastError gives the Win32 code for why SetProcessInformation returned
                    // false.
                    LogUtil.Logger.Error($"Failed to SetProcessInformation. ErrorCode: {Kernel32.GetLastError()}");
                }

                LogUtil.Logger.Trace($"{process.ProcessName}: EfficiencyMode {(enabled == true ? "ON" : "OFF")}.");
                // The unmanaged buffer is only needed during the SetProcessInformation call, so it
                // is freed after logging.
                Marshal.FreeHGlobal(pEffieicency);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while Set Efficiency Mode. ErrMsg: " + ex.Message);
            }
        }
    }
}
