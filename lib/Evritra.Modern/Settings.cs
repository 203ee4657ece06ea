using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Evritra.Modern.Utilities.Services.Wrappers.Settings
{
    public interface IContainerValue
    {
        string GetName();
        string GetValueAsString();
    }

    public interface IContainer
    {
        IContainerValue GetValue(string name);
        IEnumerable<IContainerValue> GetValues();
        IEnumerable<IContainerValue> GetValues(bool includeSubContainers);
        bool SetValue(string name, string value);
        bool CreateSubContainer(string name);
        IContainer GetSubContainer(string name);
        IEnumerable<string> GetSubContainerNames();
    }

    public interface IContainerSystem
    {
        IContainer LoadContainer(string path);
    }

    /// <summary>
    /// Settings containers kept as registry keys, named by their full path (HKEY_LOCAL_MACHINE\... or
    /// HKEY_CURRENT_USER\...); a container that is not there loads as null.
    /// </summary>
    public class RegistrySystem : IContainerSystem
    {
        public IContainer LoadContainer(string path)
        {
            var split = path.IndexOf('\\');
            var hive = split < 0 ? path : path.Substring(0, split);
            var root = hive.Equals("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase) || hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase)
                ? Registry.LocalMachine : Registry.CurrentUser;
            var subPath = split < 0 ? string.Empty : path.Substring(split + 1);
            using (var key = root.OpenSubKey(subPath))
            {
                return key == null ? null : new RegistryContainer(root, subPath);
            }
        }

        private class RegistryContainer : IContainer
        {
            private readonly RegistryKey _root;
            private readonly string _path;

            public RegistryContainer(RegistryKey root, string path)
            {
                _root = root;
                _path = path;
            }

            public IContainerValue GetValue(string name)
            {
                using (var key = _root.OpenSubKey(_path))
                {
                    var value = key?.GetValue(name);
                    return value == null ? null : new ContainerValue(name, value);
                }
            }

            public IEnumerable<IContainerValue> GetValues() => GetValues(false);

            public IEnumerable<IContainerValue> GetValues(bool includeSubContainers)
            {
                var values = new List<IContainerValue>();
                using (var key = _root.OpenSubKey(_path))
                {
                    values.AddRange((key?.GetValueNames() ?? new string[0]).Select(n => (IContainerValue)new ContainerValue(n, key.GetValue(n))));
                }

                if (includeSubContainers)
                {
                    foreach (var name in GetSubContainerNames())
                    {
                        values.AddRange(GetSubContainer(name).GetValues(true));
                    }
                }

                return values;
            }

            public bool SetValue(string name, string value)
            {
                using (var key = _root.CreateSubKey(_path))
                {
                    key.SetValue(name, value ?? string.Empty);
                    return true;
                }
            }

            public bool CreateSubContainer(string name)
            {
                using (var key = _root.CreateSubKey(_path + "\\" + name))
                {
                    return key != null;
                }
            }

            public IContainer GetSubContainer(string name)
            {
                using (var key = _root.OpenSubKey(_path + "\\" + name))
                {
                    return key == null ? null : new RegistryContainer(_root, _path + "\\" + name);
                }
            }

            public IEnumerable<string> GetSubContainerNames()
            {
                using (var key = _root.OpenSubKey(_path))
                {
                    return key?.GetSubKeyNames() ?? new string[0];
                }
            }
        }

        private class ContainerValue : IContainerValue
        {
            private readonly string _name;
            private readonly object _value;

            public ContainerValue(string name, object value)
            {
                _name = name;
                _value = value;
            }

            public string GetName() => _name;

            public string GetValueAsString() => _value?.ToString();
        }
    }
}
