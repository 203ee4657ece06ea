// Stand-in for WinRT Windows.Media.Devices.AudioDeviceModulesManager: the audio processing modules of an endpoint
// (device-state "audioModules"). A module that changes its value notifies the managers of its endpoint.
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;

namespace Windows.Media.Devices
{
    public sealed class AudioDeviceModulesManager
    {
        private static readonly List<AudioDeviceModulesManager> Managers = new List<AudioDeviceModulesManager>();

        private readonly string _endpoint;

        public AudioDeviceModulesManager(string deviceId)
        {
            _endpoint = deviceId;
            lock (Managers)
            {
                Managers.Add(this);
            }
        }

        public event TypedEventHandler<AudioDeviceModulesManager, AudioDeviceModuleNotificationEventArgs> ModuleNotificationReceived;

        public IReadOnlyList<AudioDeviceModule> FindAll() =>
            (WinRTDeviceState.Get("audioModules")[_endpoint] ?? new Newtonsoft.Json.Linq.JArray())
                .Select(m => new AudioDeviceModule(_endpoint, (string)m["classId"], (string)m["displayName"], (uint)m["instanceId"]))
                .ToList();

        internal static void Notify(AudioDeviceModule module)
        {
            AudioDeviceModulesManager[] managers;
            lock (Managers)
            {
                managers = Managers.Where(m => m._endpoint == module.Endpoint).ToArray();
            }

            foreach (var manager in managers)
            {
                manager.ModuleNotificationReceived?.Invoke(manager, new AudioDeviceModuleNotificationEventArgs(module));
            }
        }
    }

    public sealed class AudioDeviceModuleNotificationEventArgs
    {
        internal AudioDeviceModuleNotificationEventArgs(AudioDeviceModule module)
        {
            Module = module;
        }

        public AudioDeviceModule Module { get; }
    }
}
