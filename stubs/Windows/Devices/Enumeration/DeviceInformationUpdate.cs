// Stand-in for WinRT Windows.Devices.Enumeration.DeviceInformationUpdate: a device's id and its changed properties.
using System.Collections.Generic;

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public string Id { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }
    }
}
