// Stand-in for WMI (System.Management): an instance (or, with a bare class path, the class) whose properties are
// read, and whose methods are called, through WmiRepository.
using System.Linq;

namespace System.Management
{
    public class ManagementObject : ManagementBaseObject
    {
        private bool _bound;

        internal ManagementObject(string className, bool bound) : base(className)
        {
            _bound = bound;
        }

        public ManagementObject(string scopeString, string pathString, ObjectGetOptions options) : base(new ManagementPath(pathString).ClassName)
        {
            Path = new ManagementPath(pathString);
        }

        internal ManagementPath Path { get; set; }

        /// <summary>Reads the instance the path names (nothing to read for a class path).</summary>
        private void Get()
        {
            if (_bound)
                return;
            var keys = Path?.Keys;
            if (keys == null || keys.Count == 0)
            {
                _bound = true;
                return;
            }
            var found = WmiRepository.GetInstances(Path.ClassName).FirstOrDefault(o =>
                string.Equals(o.Path?.Path, Path.Path, StringComparison.OrdinalIgnoreCase)
                || keys.All(k => o.Values.TryGetValue(k.Key, out var v) && string.Equals(Convert.ToString(v), k.Value, StringComparison.OrdinalIgnoreCase)));
            if (found == null)
                throw new ManagementException(ManagementStatus.NotFound, "Not found: " + Path.Path);
            foreach (var p in found.Values)
                Values[p.Key] = p.Value;
            _bound = true;
        }

        public new object this[string propertyName]
        {
            get
            {
                Get();
                return base[propertyName];
            }
            set => base[propertyName] = value;
        }

        /// <summary>Stores this instance in the state file's class, replacing the one with the same InstanceName.</summary>
        public void Put()
        {
            var row = new Newtonsoft.Json.Linq.JObject();
            foreach (var p in Values.Where(p => !p.Key.StartsWith("__")))
                row[p.Key] = p.Value == null ? null : Newtonsoft.Json.Linq.JToken.FromObject(p.Value);
            WmiRepository.Update(ClassName, rows =>
            {
                foreach (var old in rows.Where(r => row["InstanceName"] != null && string.Equals((string)r["InstanceName"], (string)row["InstanceName"], StringComparison.OrdinalIgnoreCase)).ToList())
                    old.Remove();
                rows.Add(row);
            });
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            Get();
            return new ManagementBaseObject("__PARAMETERS");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Get();
            return WmiRepository.InvokeMethod(ClassName, Path?.Keys.Count > 0 ? this : null, methodName, inParameters);
        }
    }
}
