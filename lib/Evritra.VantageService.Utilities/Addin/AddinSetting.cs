using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// Values an addin keeps for itself, as text by name, in the registry under
    /// Software\Evritra\ImController\PluginData\&lt;name of the calling assembly&gt; of the hive of the scope.
    /// </summary>
    public class AddinSetting
    {
        private const string PluginDataKey = @"Software\Evritra\ImController\PluginData\";

        private readonly RegistryKey _hive;

        private AddinSetting(RegistryKey hive)
        {
            _hive = hive;
        }

        public static AddinSetting CurrentUser { get; } = new AddinSetting(Registry.CurrentUser);

        public static AddinSetting LocalMachine { get; } = new AddinSetting(Registry.LocalMachine);

        /// <summary>
        /// The value, or null when none was written.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Read(string key)
        {
            using (var plugin = _hive.OpenSubKey(PluginDataKey + Assembly.GetCallingAssembly().GetName().Name))
            {
                return plugin?.GetValue(key) as string;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Write(string key, string value)
        {
            using (var plugin = _hive.CreateSubKey(PluginDataKey + Assembly.GetCallingAssembly().GetName().Name))
            {
                plugin.SetValue(key, value, RegistryValueKind.String);
                return true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Delete(string key)
        {
            using (var plugin = _hive.OpenSubKey(PluginDataKey + Assembly.GetCallingAssembly().GetName().Name, true))
            {
                plugin?.DeleteValue(key, false);
                return true;
            }
        }
    }
}
