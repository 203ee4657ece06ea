using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.RegistryUtil
{
    /// <summary>
    /// Registry access by full key path ("HKEY_LOCAL_MACHINE\..." or the short "HKLM\..."); is64Bit picks the
    /// 64-bit view of the hive.
    /// </summary>
    public interface IRegistryQuery
    {
        string QueryValue(string key, string name, bool is64Bit = false);

        Dictionary<string, string> QueryAll(string key, bool is64Bit = false);

        bool WriteValue(string key, string name, string value, bool is64Bit = false, RegistryValueType type = RegistryValueType.REG_SZ);
    }
}
