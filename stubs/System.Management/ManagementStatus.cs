// Stand-in for WMI (System.Management): the status codes callers compare with.
namespace System.Management
{
    public enum ManagementStatus
    {
        NoError = 0,
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        InvalidParameter = unchecked((int)0x80041008),
        NotSupported = unchecked((int)0x8004100C),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E),
        InvalidObject = unchecked((int)0x8004100F),
        InvalidMethodParameters = unchecked((int)0x8004102F),
    }
}
