// Stand-in for WMI (System.Management): a class instance, event or method parameter set; its properties by name
// (without regard to case, as WMI names them), "__CLASS" holding the class name.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string className)
        {
            Values["__CLASS"] = className;
        }

        internal string ClassName => Values["__CLASS"] as string;

        public object this[string propertyName]
        {
            get => GetPropertyValue(propertyName);
            set => Values[propertyName] = value;
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        public object GetPropertyValue(string propertyName)
        {
            if (!Values.TryGetValue(propertyName, out var value))
                throw new ManagementException(ManagementStatus.NotFound, "Not found: " + ClassName + "." + propertyName);
            return value;
        }

        public void Dispose()
        {
        }
    }
}
