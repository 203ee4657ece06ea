/*
 * Reads a registry value as an unsigned number, giving null when the key is null, the value is
 * missing or blank, or the text does not parse as a uint.
 */
namespace Microsoft.Win32
{
    public static class RegistryKeyExtension
    {
        public static uint? GetValueInt(this RegistryKey registryKey, string key)
        {
            uint? result = null;
            var value = registryKey?.GetValue(key)?.ToString();
            // A DWORD comes back as Int32, so a stored 5 parses to 5, but a stored -1 becomes
            // "-1", which fails uint parsing and yields null.
            if (!string.IsNullOrWhiteSpace(value) && uint.TryParse(value, out var intValue))
            {
                result = intValue;
            }

            return result;
        }
    }
}
