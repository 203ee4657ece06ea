// Stand-in for WMI (System.Management): the status codes callers compare with and the stand-in fails with.
namespace System.Management
{
    public enum ManagementStatus
    {
        NotFound = unchecked((int)0x80041002),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E),
        InvalidObject = unchecked((int)0x8004100F),
        InvalidMethodParameters = unchecked((int)0x8004102F),
    }
}
