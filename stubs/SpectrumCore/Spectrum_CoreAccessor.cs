// Stand-in for the display core wrapper (Spectrum_CoreWrapper.Spectrum_CoreAccessor over spectrum_core.dll),
// which drives an OLED panel this machine does not have. This one answers as a panel that can control its power
// (burn-in protection) and needs no PSR feature. It keeps the four settings the contract names (Brightness,
// BackGroundOverlayWindow, TaskbarOverlayWindow, MoveTaskbar) in <temp>/Evritra/spectrum-display-settings, refuses
// a setting it does not have, signals the named event "Spectrum_StatusChanged_Event" whenever a call changes a
// value, and runs its monitor once a setting differs from its default or StartMonitor is called.
// Compiled into ThinkSpectrumAddin.dll by 007_ThinkSpectrumAddin.csproj.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Modern.Contracts.OLED;
using NordeVo.PayloadTypes;

// The wrapper's other namespace, which the addin's agents import.
namespace Evritra.SpectrumCore.Csharp
{
}

namespace Spectrum_CoreWrapper
{
    public class Spectrum_CoreAccessor
    {
        private static readonly object Sync = new object();

        private static readonly string StateFile = Path.Combine(Path.GetTempPath(), "Evritra", "spectrum-display-settings");

        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            [OLEDContractConstants.Get.ValBrightness] = "100",
            [OLEDContractConstants.Get.ValBackGroundOverlayWindow] = XMLOnOff.Off.ToString(),
            [OLEDContractConstants.Get.ValTaskbarOverlayWindow] = XMLOnOff.Off.ToString(),
            [OLEDContractConstants.Get.ValMoveTaskbar] = XMLOnOff.Off.ToString(),
        };

        private static readonly EventWaitHandle StatusChanged =
            new EventWaitHandle(false, EventResetMode.AutoReset, "Spectrum_StatusChanged_Event");

        private static bool monitorRunning;

        public DisplaySettingsResponse GetDisplaySettings()
        {
            lock (Sync)
            {
                return new DisplaySettingsResponse
                {
                    List = new SettingList { Items = Load().Select(s => new Setting { key = s.Key, value = s.Value }).ToList() }
                };
            }
        }

        public CommonResponse SetDisplaySettings(DisplaySettingsRequest request)
        {
            lock (Sync)
            {
                var items = request.List?.Items ?? new List<Setting>();
                if (items.Any(s => s == null || s.key == null || !Defaults.ContainsKey(s.key) || s.value == null))
                {
                    return new CommonResponse { ErrorCode = CommonErrorCode.InvalidOption };
                }

                Apply(items.Select(s => new KeyValuePair<string, string>(s.key, s.value)));
                return new CommonResponse { ErrorCode = CommonErrorCode.Success };
            }
        }

        public DisplaySettingsResponse ResetDisplaySettings()
        {
            lock (Sync)
            {
                Apply(Defaults);
                return GetDisplaySettings();
            }
        }

        public bool IsAnySettingsApplied()
        {
            lock (Sync)
            {
                return Load().Any(s => Defaults[s.Key] != s.Value);
            }
        }

        public bool IsPSRFeatureRequiredMachine()
        {
            return false;
        }

        public bool IsPowerControlCapable()
        {
            return true;
        }

        public void StartMonitor()
        {
            monitorRunning = true;
        }

        public bool IsMonitorRunning()
        {
            return monitorRunning;
        }

        private static Dictionary<string, string> Load()
        {
            var current = new Dictionary<string, string>(Defaults);
            if (File.Exists(StateFile))
            {
                foreach (var line in File.ReadAllLines(StateFile))
                {
                    var split = line.IndexOf('=');
                    if (split > 0 && current.ContainsKey(line.Substring(0, split)))
                    {
                        current[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }

            return current;
        }

        private static void Apply(IEnumerable<KeyValuePair<string, string>> values)
        {
            var current = Load();
            var changed = false;
            foreach (var value in values)
            {
                changed |= current[value.Key] != value.Value;
                current[value.Key] = value.Value;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
            File.WriteAllLines(StateFile, current.Select(s => s.Key + "=" + s.Value));
            monitorRunning |= current.Any(s => Defaults[s.Key] != s.Value);
            if (changed)
            {
                StatusChanged.Set();
            }
        }
    }
}
