// Stand-in for WMI (System.Management): the objects a query or class gives.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_objects);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator
        {
            private readonly List<ManagementObject> _objects;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current => _objects[_index];

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++_index < _objects.Count;

            public void Reset() => _index = -1;
        }
    }
}
