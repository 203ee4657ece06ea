using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    /// <summary>
    /// Registry values by key path ("HKLM\SOFTWARE\..." or "HKEY_LOCAL_MACHINE\SOFTWARE\..."); the flag (resolveKey, as
    /// callers name it) resolves the key in the 32-bit view (WOW6432Node on 64-bit Windows).
    /// </summary>
    public interface IRegistryQuery
    {
        string QueryValue(string keyPath, string valueName, bool resolveKey = false);

        Dictionary<string, string> QueryAll(string keyPath, bool resolveKey = false);

        bool WriteValue(string keyPath, string valueName, object value, bool resolveKey = false,
            RegistryValueType valueType = RegistryValueType.REG_SZ);

        bool DeleteValue(string keyPath, string valueName, bool resolveKey = false);

        string[] QuerySubKeys(string keyPath, bool resolveKey = false);
    }
}
