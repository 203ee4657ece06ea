// Stand-in for WMI (System.Management): a class, whose new instances are made and whose static methods are called.
namespace System.Management
{
    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string scope, string path, ObjectGetOptions options) : base(scope, path, options)
        {
        }

        /// <summary>A new instance of this class, stored by its Put.</summary>
        public ManagementObject CreateInstance() => new ManagementObject(ClassName, true);
    }
}
