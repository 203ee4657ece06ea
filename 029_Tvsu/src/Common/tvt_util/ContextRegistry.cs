using Microsoft.Win32;

namespace Common.tvt_util
{
    /// <summary>
    /// Opens registry keys as containers of values.
    /// </summary>
    public abstract class ContextRegistry
    {
        /// <summary>The key at the full path (HKEY_LOCAL_MACHINE\..., HKEY_CURRENT_USER\...), or null when it doesn't exist.</summary>
        public abstract RegistryContainer LoadContainer(string path);
    }

    /// <summary>
    /// The registry as the process (the system service's context) sees it.
    /// </summary>
    public class SystemContextRegistrySystem : ContextRegistry
    {
        public override RegistryContainer LoadContainer(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            int slash = path.IndexOf('\\');
            RegistryKey root = RootOf(slash < 0 ? path : path.Substring(0, slash));
            if (root == null)
            {
                return null;
            }
            RegistryKey key = slash < 0 ? root : root.OpenSubKey(path.Substring(slash + 1));
            return key == null ? null : new RegistryContainer(key);
        }

        private static RegistryKey RootOf(string hive)
        {
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    return Registry.LocalMachine;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    return Registry.CurrentUser;
                case "HKEY_USERS":
                case "HKU":
                    return Registry.Users;
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    return Registry.ClassesRoot;
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// One registry key.
    /// </summary>
    public class RegistryContainer
    {
        private readonly RegistryKey _key;

        public RegistryContainer(RegistryKey key)
        {
            _key = key;
        }

        /// <summary>The named value, or null when the key has no such value.</summary>
        public IContainerValue GetValue(string name)
        {
            object value = _key.GetValue(name);
            return value == null ? null : new RegistryContainerValue(value);
        }
    }

    /// <summary>
    /// A value of a registry container.
    /// </summary>
    public interface IContainerValue
    {
        string GetValueAsString();
    }

    internal class RegistryContainerValue : IContainerValue
    {
        private readonly object _value;

        public RegistryContainerValue(object value)
        {
            _value = value;
        }

        public string GetValueAsString()
        {
            var lines = _value as string[];
            return lines != null ? string.Join("\n", lines) : System.Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
