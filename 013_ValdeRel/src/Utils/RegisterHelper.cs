using Microsoft.Win32;

namespace ValdeRel.Utils
{
    /// <summary>
    /// Single values under HKEY_LOCAL_MACHINE, by key path and value name.
    /// </summary>
    public static class RegisterHelper
    {
        public static string GetSpecificRegisterValue(string keyPath, string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key?.GetValue(name)?.ToString();
            }
        }

        public static void SetSpecificRegisterValue(string keyPath, string name, string value, bool create)
        {
            using (var key = create ? Registry.LocalMachine.CreateSubKey(keyPath) : Registry.LocalMachine.OpenSubKey(keyPath, true))
            {
                key?.SetValue(name, value, RegistryValueKind.String);
            }
        }
    }
}
