using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    /// <summary>
    /// Registry values by key path ("HKLM\SOFTWARE\..." or "HKEY_LOCAL_MACHINE\SOFTWARE\..."); the flag chooses the
    /// 32-bit view of the key (WOW6432Node on 64-bit Windows).
    /// </summary>
    public interface IRegistryQuery
    {
        string QueryValue(string keyPath, string valueName, bool use32BitView = false);

        Dictionary<string, string> QueryAll(string keyPath, bool use32BitView = false);

        bool WriteValue(string keyPath, string valueName, object value, bool use32BitView = false,
            RegistryValueType valueType = RegistryValueType.REG_SZ);

        bool DeleteValue(string keyPath, string valueName, bool use32BitView = false);

        string[] QuerySubKeys(string keyPath, bool use32BitView = false);
    }
}
