// Stand-in for WMI (System.Management): the error a query, path or method call fails with.
namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; }
    }
}
