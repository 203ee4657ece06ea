using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;

namespace DeviceSettingsHeartbeatAddin.UserEngagementData
{
    /// <summary>
    /// Yoga (convertible) mode usage: on each change of HKLM\SOFTWARE\Evritra\MoccaMode\Mode a task times the new mode
    /// until the next change stops it, and adds the seconds spent to that mode's total in yogamode.json.
    /// GetFinalYogaModeAppData turns the totals since the last upload into YogaModeAppData.
    /// </summary>
    public class YogaConvertibleDevicesAgent
    {
        private static readonly Lazy<YogaConvertibleDevicesAgent> _instance = new Lazy<YogaConvertibleDevicesAgent>(() => new YogaConvertibleDevicesAgent());

        private readonly object _lock = new object();

        private int _currentMode = -1;

        private CancellationTokenSource _taskCancel;

        private Task _task;

        public static YogaConvertibleDevicesAgent Instance => _instance.Value;

        public object YogaModeAppData { get; private set; }

        private YogaConvertibleDevicesAgent()
        {
        }

        /// <summary>Keeps the new mode; true when it differs from the mode timed so far.</summary>
        public bool UpdateYogaModeValue(int oldValue, int newValue)
        {
            lock (_lock)
            {
                int previous = _currentMode < 0 ? oldValue : _currentMode;
                _currentMode = newValue;
                return previous != newValue;
            }
        }

        public bool IsTaskRunning() => _task != null && !_task.IsCompleted;

        public void StopTaskIfRunning() => _taskCancel?.Cancel();

        public void WaitForTaskStopped() => _task?.Wait();

        public void GetYogaConvertibleDevicesUserEngagementData()
        {
            int mode = _currentMode;
            var cancel = _taskCancel = new CancellationTokenSource();
            _task = Task.Run(async () =>
            {
                var started = DateTime.UtcNow;
                try
                {
                    await Task.Delay(Timeout.Infinite, cancel.Token);
                }
                catch (TaskCanceledException)
                {
                }

                AddSeconds(mode, (long)(DateTime.UtcNow - started).TotalSeconds);
            });
        }

        public void GetFinalYogaModeAppData()
        {
            lock (_lock)
            {
                var totals = Read();
                YogaModeAppData = totals.Count == 0 ? null : new { ModeSeconds = totals, heartbeatAddinAttribute = "YogaModeAppData" };
            }
        }

        private void AddSeconds(int mode, long seconds)
        {
            try
            {
                lock (_lock)
                {
                    var totals = Read();
                    totals.TryGetValue(mode.ToString(), out long sum);
                    totals[mode.ToString()] = sum + seconds;
                    File.WriteAllText(FilePath, JsonConvert.SerializeObject(totals));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("YogaConvertibleDevicesAgent: " + ex.Message);
            }
        }

        private static string FilePath => UserEngagementDataAgent.Instance.GetLocalDataPath(UserEngagementDataAgent.UserEngagementDataType.YogaConvertibleDevices);

        private static Dictionary<string, long> Read()
        {
            var text = File.Exists(FilePath) ? File.ReadAllText(FilePath) : string.Empty;
            return string.IsNullOrWhiteSpace(text) ? new Dictionary<string, long>() : JsonConvert.DeserializeObject<Dictionary<string, long>>(text);
        }
    }
}
