namespace Evritra.VantageService.Utilities.RegistryUtil
{
    /// <summary>
    /// Kind of a value written to the registry, named as the registry names it.
    /// </summary>
    public enum RegistryValueType
    {
        REG_SZ,
        REG_DWORD,
        REG_QWORD,
        String = REG_SZ,
        QWord = REG_QWORD,
    }
}
