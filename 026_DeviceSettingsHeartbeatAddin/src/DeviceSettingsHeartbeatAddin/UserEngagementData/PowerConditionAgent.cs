using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;

namespace DeviceSettingsHeartbeatAddin.UserEngagementData
{
    /// <summary>
    /// Records each power-source change (PowerStatusChangeEvent) with its time in power.json under the addin's
    /// user-engagement folder; GetPowerConditionData turns the records since the last upload into PowerConditionData.
    /// </summary>
    public class PowerConditionAgent
    {
        private static readonly Lazy<PowerConditionAgent> _instance = new Lazy<PowerConditionAgent>(() => new PowerConditionAgent());

        private readonly object _fileLock = new object();

        public static PowerConditionAgent Instance => _instance.Value;

        public object PowerConditionData { get; private set; }

        private PowerConditionAgent()
        {
        }

        public void UpdatePowerConditionData()
        {
            try
            {
                lock (_fileLock)
                {
                    var records = Read();
                    records.Add(new PowerRecord { Timestamp = DateTime.UtcNow.ToString("o"), PowerSource = CurrentPowerSource() });
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(records));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("UpdatePowerConditionData: " + ex.Message);
            }
        }

        public void GetPowerConditionData()
        {
            lock (_fileLock)
            {
                var records = Read();
                PowerConditionData = records.Count == 0 ? null : new { PowerChanges = records, heartbeatAddinAttribute = "PowerConditionData" };
            }
        }

        private static string FilePath => UserEngagementDataAgent.Instance.GetLocalDataPath(UserEngagementDataAgent.UserEngagementDataType.PowerCondition);

        private static List<PowerRecord> Read()
        {
            var text = File.Exists(FilePath) ? File.ReadAllText(FilePath) : string.Empty;
            return string.IsNullOrWhiteSpace(text) ? new List<PowerRecord>() : JsonConvert.DeserializeObject<List<PowerRecord>>(text);
        }

        /// <summary>"AC" when a battery reports charging from the line (BatteryStatus 2) or there is no battery, else "DC".</summary>
        private static string CurrentPowerSource()
        {
            using (var searcher = new ManagementObjectSearcher("Select BatteryStatus from Win32_Battery"))
            {
                foreach (ManagementObject battery in searcher.Get())
                {
                    return Convert.ToInt32(battery["BatteryStatus"]) == 2 ? "AC" : "DC";
                }
            }

            return "AC";
        }

        private class PowerRecord
        {
            public string Timestamp { get; set; }
            public string PowerSource { get; set; }
        }
    }
}
