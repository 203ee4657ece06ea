// Stand-in for System.Management.Automation.PSPropertyInfo.
namespace System.Management.Automation
{
    public class PSPropertyInfo
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
