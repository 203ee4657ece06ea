// Stand-in for WMI (System.Management): a class this machine answers from its own facts. Each subclass (one file
// each) names its class; the repository finds them all. A provider that gives no instances (null) leaves them to the
// device-state file; a method it does not handle (null) goes on to the file's methods.
using System.Collections.Generic;

namespace System.Management
{
    internal abstract class WmiProvider
    {
        public abstract string ClassName { get; }

        public virtual IEnumerable<ManagementObject> GetInstances() => null;

        public virtual ManagementBaseObject InvokeMethod(string methodName, ManagementObject target, ManagementBaseObject inParams) => null;

        /// <summary>A new instance of this class whose path is Class.Key=value.</summary>
        protected ManagementObject NewInstance(string key, object keyValue)
        {
            var o = new ManagementObject(ClassName, true);
            o.Values[key] = keyValue;
            o.Path = new ManagementPath($"{ClassName}.{key}=\"{keyValue}\"");
            return o;
        }
    }
}
