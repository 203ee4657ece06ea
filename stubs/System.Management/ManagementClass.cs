// Stand-in for WMI (System.Management): a class, whose instances are listed and whose static methods are called.
namespace System.Management
{
    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(path)
        {
        }

        public ManagementClass(string scope, string path, ObjectGetOptions options) : base(scope, path, options)
        {
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options)
        {
        }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(WmiRepository.GetInstances(ClassName));

        /// <summary>A new instance of this class, stored by its Put.</summary>
        public ManagementObject CreateInstance() => new ManagementObject(ClassName, true) { Scope = Scope };
    }
}
