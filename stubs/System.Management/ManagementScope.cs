// Stand-in for WMI (System.Management): a namespace (root\cimv2, root\WMI...). Every class is answered by name,
// whichever namespace names it, so connecting always succeeds; the options are the types the callers' signatures name.
namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
        }

        public void Connect()
        {
        }
    }

    public class ConnectionOptions
    {
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }
}
