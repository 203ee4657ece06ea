// Stand-in for WinRT Windows.Devices.Enumeration.DeviceInformationKind: the kinds callers name.
namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        Unknown = 0,
        DeviceInterface = 1,
        AssociationEndpoint = 5
    }
}
