// Stand-in for WinRT Windows.Devices.Enumeration.DeviceInformationKind: the kinds callers name.
namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5
    }
}
