// Stand-in for WinRT Windows.Devices.Enumeration: the devices a selector finds; only the audio capture selector
// (MediaDevice.GetAudioCaptureSelector) has devices here, from the device-state file ("audioCapture").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Devices;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public IReadOnlyDictionary<string, object> Properties { get; internal set; } = new Dictionary<string, object>();

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher(aqsFilter);
        }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            var devices = aqsFilter == MediaDevice.AudioCaptureSelector
                ? WinRTDeviceState.Get("audioCapture")["devices"].Select(d => new DeviceInformation((string)d["id"], (string)d["name"])).ToList()
                : new List<DeviceInformation>();
            return Task.FromResult(new DeviceInformationCollection(devices)).AsAsyncOperation();
        }
    }

    public sealed class DeviceInformationCollection : IReadOnlyCollection<DeviceInformation>
    {
        private readonly List<DeviceInformation> _devices;

        internal DeviceInformationCollection(List<DeviceInformation> devices)
        {
            _devices = devices;
        }

        public int Count => _devices.Count;

        public IEnumerator<DeviceInformation> GetEnumerator() => _devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
