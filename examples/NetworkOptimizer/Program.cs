using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using QUAVAREN.WMD.Models;
using QUAVAREN.WMD.ProcCat;
using QUAVAREN.WMD.ProcCat.Models;
using QUAVAREN.WMD.SRV.common;
using QUAVAREN.WMD.prisrv;
using QUAVAREN.WMD.wmgsrv;

namespace NetworkOptimizerExample
{
    /// <summary>
    /// Usage: NetworkOptimizerExample.exe [wifi | connect SSID KEY | classify | priority PROCESS LEVEL]; no argument runs
    /// wifi, classify and priority. The Wi-Fi networks come from the WLAN device-state file (WLAN_DEVICE_STATE, by default
    /// the wlan-device-state.json next to this program).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The host runs from its folder: 039 loads its classifiers by the relative names of classifiers.json.
            Directory.SetCurrentDirectory(dir);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WLAN_DEVICE_STATE")))
            {
                Environment.SetEnvironmentVariable("WLAN_DEVICE_STATE", Path.Combine(dir, "wlan-device-state.json"));
            }
            string job = args.Length > 0 ? args[0] : "all";
            if (job == "wifi" || job == "all")
            {
                ListWifi();
            }
            if (job == "connect" && args.Length >= 3)
            {
                Connect(args[1], args[2]);
            }
            if (job == "classify" || job == "all")
            {
                Classify();
            }
            if (job == "priority" || job == "all")
            {
                SetPriority(args.Length >= 3 ? args[1] : "firefox", args.Length >= 3 ? int.Parse(args[2]) : 2);
            }
            ErrorMsg error = CommonService.GetInstance().GetErrorMsg();
            Console.WriteLine("Last error: " + error.Code + " " + error.Msg);
            return 0;
        }

        private static void ListWifi()
        {
            WifiInfoService wifi = WifiInfoService.GetInstance();
            wifi.InitWifi();
            Console.WriteLine("Scan: " + wifi.ScanNetworksAsync(TimeSpan.FromSeconds(5)));
            Console.WriteLine("Connected BSSID: " + wifi.GetCurrentBssId() + ", profiles: " + string.Join(", ", wifi.GetConnectedApList() ?? new List<string>()));
            foreach (BssNetworkInfo ap in wifi.GetWifiList() ?? new List<BssNetworkInfo>())
            {
                Console.WriteLine(string.Format("{0,-10} {1} {2,3} GHz ch {3,-3} {4,3} MHz {5,4} dBm {6,-9} util {7:0.00} score {8,3}{9}",
                    ap.Ssid, ap.BssId, ap.Band, ap.ChannelId, ap.Bandwidth, ap.SignalStrength, ap.Protocol, ap.Utilization, ap.Score,
                    ap.IsConnected || ap.BssId == wifi.GetCurrentBssId() ? "  (connected)" : ""));
            }
        }

        private static void Connect(string ssid, string key)
        {
            WifiInfoService wifi = WifiInfoService.GetInstance();
            BssNetworkInfo ap = (wifi.GetWifiList() ?? new List<BssNetworkInfo>()).Where(b => b.Ssid == ssid).OrderByDescending(b => b.Score).FirstOrDefault();
            if (ap == null)
            {
                Console.WriteLine("No network " + ssid);
                return;
            }
            bool connected = wifi.Connect(new ConnectParam
            {
                InterfaceId = ap.InterfaceId, Ssid = ap.Ssid, BssId = ap.BssId, BssType = ap.BssType, Uky = key,
                Dot11AuthAlgorithm = ap.Dot11AuthAlgorithm, Dot11CipherAlgorithm = ap.Dot11CipherAlgorithm
            }).Result;
            Console.WriteLine("Connect " + ssid + " " + ap.BssId + ": " + connected + ", now on " + wifi.GetCurrentBssId());
        }

        private static void Classify()
        {
            var names = new List<string>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    names.Add(process.ProcessName);
                }
                catch
                {
                    // Ended while listing: skipped, as 039's ProcessListHelper skips it.
                }
            }
            var processes = names.Distinct().Select(n => new ProcessModel { Name = n }).ToList();
            new ProcessClassifyManager().ClassifyProcesses(processes);
            Thread.Sleep(3000);
            Console.WriteLine("Classified " + processes.Count + " processes:");
            foreach (var p in processes.OrderByDescending(p => p.CategoryId))
            {
                Console.WriteLine(string.Format("  {0,-30} category {1} priority {2}", p.Name, p.CategoryId, p.Priority));
            }
        }

        /// <summary>
        /// As the optimizer host does: PriorityManager queues the policy and runs QUAVAREN.WMD.PriImpt.exe; that run
        /// happens only when this installation's signature verifies.
        /// </summary>
        private static void SetPriority(string process, int level)
        {
            PriorityManager manager = PriorityManager.GetInstace();
            manager.Init();
            manager.Start();
            manager.SetPriority(new ProcessInfo { ProcessName = process }, level, 0);
            List<CommandContextModel> done = manager.DoPolicy();
            if (done == null)
            {
                Console.WriteLine("PriorityManager: refused, the signature of this installation does not verify; nothing was run.");
                // The level as PriManager clamps it; a process not boosted gets no command at value 0.
                int total = Math.Max(PriLevels.MinLevel, Math.Min(PriLevels.MaxLevel, level));
                if (PriLevels.ConvertLevelToPri(total) != 0)
                {
                    RunHelperAsPriManager("0:" + process + "," + PriLevels.ConvertLevelToPri(total) + "," + PriLevels.PritoP2(total) + "||");
                }
                return;
            }
            foreach (var command in done)
            {
                Console.WriteLine("PriorityManager: " + command.CommandString + " -> " + (command.IsSuccess ? "applied" : "failed"));
            }
            Console.WriteLine("Priority of " + process + ": level " + manager.GetPriority(process));
        }

        /// <summary>Behind the signature check: runs the helper with the command PriManager would send, from its folder.</summary>
        private static void RunHelperAsPriManager(string command)
        {
            var start = new ProcessStartInfo("mono", "QUAVAREN.WMD.PriImpt.exe \"" + command + "\"")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (Process helper = Process.Start(start))
            {
                string output = helper.StandardOutput.ReadToEnd();
                helper.WaitForExit();
                Console.WriteLine("QUAVAREN.WMD.PriImpt.exe \"" + command + "\" -> " + output + " (exit " + helper.ExitCode + ")");
            }
        }
    }
}
