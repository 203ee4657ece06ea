// Stand-in for WMI (System.Management): a namespace (root\cimv2, root\WMI...). Every class is answered by name,
// whichever namespace names it, so connecting always succeeds.
namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope() : this(@"root\cimv2")
        {
        }

        public ManagementScope(string path) : this(path, null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
            Options = options;
        }

        public ManagementPath Path { get; set; }

        public ConnectionOptions Options { get; set; }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            IsConnected = true;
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
