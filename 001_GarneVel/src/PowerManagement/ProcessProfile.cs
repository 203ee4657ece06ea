/*
 * A power profile that sets the processes from ProcessUtil.GetVantageProcesses to Idle priority
 * and turns on power throttling when saving starts, then on exit restores Normal priority and
 * turns throttling off. Both entry points finish synchronously and log any failure instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Utilities;
using Evritra.VantageService.Utilities;


namespace GarneVel.PowerManagement
{
    internal class ProcessProfile : IPowerProfile
    {
        public Task EnterPowerSavingAsync(CancellationToken token)
        {
            SwitchPowerSavingMode(true);
            return Task.CompletedTask;
        }

        public Task ExitPowerSavingAsync()
        {
            SwitchPowerSavingMode(false);
            return Task.CompletedTask;
        }

        private void SwitchPowerSavingMode(bool isPowerSaving)
        {
            try
            {
                LogUtil.Logger.Info($"SwitchPowerSavingMode({isPowerSaving})");
                var processes = ProcessUtil.GetVantageProcesses();
                // Priority is set before throttling, so an exception while setting priority skips
                // the throttling change for that call.
                ProcessUtil.SetProcessPriority(processes, isPowerSaving ? ProcessPriorityClass.Idle : ProcessPriorityClass.Normal);
                ProcessUtil.SetProcessPowerThrottling(processes, isPowerSaving);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"SwitchPowerSavingMode({isPowerSaving}) failed, exception: {ex.Message}");
            }
        }
    }
}
