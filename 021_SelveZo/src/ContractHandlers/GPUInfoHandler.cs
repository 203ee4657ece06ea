using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using SelveZo.PayloadTypes;
using SelveZo.WMI;

namespace SelveZo.ContractHandlers
{
    public static class GPUInfoHandler
    {
        private static readonly string ConsumerGPUKey = @"HKEY_CURRENT_USER\Software\Evritra\VantageService\AddinData\SelveZo\GPU";

        /// <summary>
        /// Remembers whether the user wants the discrete-display switch prompt shown (payload "true" or "false").
        /// </summary>
        public static bool SetShowDDS(string payload)
        {
            return bool.TryParse(payload?.Trim().Trim('"'), out var show)
                && RegistryHelper.WriteRegistryDWordValue(ConsumerGPUKey, "ShowDDS", show ? 1 : 0);
        }

        /// <summary>
        /// Adds to <paramref name="processList"/> each process that is using a GPU engine now (the GPU engine
        /// performance counters, one instance per process and engine, named "pid_&lt;pid&gt;_luid_..._engtype_...").
        /// </summary>
        public static void GPUProcessInfo(List<ProcessItem> processList)
        {
            if (processList == null)
            {
                return;
            }

            var engines = new WmiProvider().QueryData("root\\CIMV2",
                "SELECT Name FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine WHERE UtilizationPercentage > 0", "Name");
            foreach (var pid in engines.Select(name => Regex.Match(name, @"^pid_(\d+)_")).Where(m => m.Success)
                         .Select(m => int.Parse(m.Groups[1].Value)).Distinct())
            {
                string name;
                try
                {
                    name = Process.GetProcessById(pid).ProcessName;
                }
                catch (ArgumentException)
                {
                    continue;
                }
                processList.Add(new ProcessItem { ProcessId = pid, ProcessName = name });
            }
        }
    }
}
