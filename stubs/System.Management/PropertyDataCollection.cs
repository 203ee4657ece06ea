// Stand-in for WMI (System.Management): the properties of an object, each with its name and value.
using System.Collections;
using System.Linq;

namespace System.Management
{
    public class PropertyDataCollection : IEnumerable
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _owner = owner;
        }

        public IEnumerator GetEnumerator() => _owner.Values.Where(p => !p.Key.StartsWith("__"))
            .Select(p => new PropertyData(p.Key, p.Value)).ToList().GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
