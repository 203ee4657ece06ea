/*
 * Keeps the IsSupportDispatch flag in a static field backed by a DWORD under Config.RegistryPath.
 * Init loads it from the registry, and each set through the property writes straight back.
 * _isDispatching is a separate public flag that EventDispatcher checks to skip registry changes.
 */
using Evritra.VantageService.Utilities.RegistryUtil;

public static class DispatcherSetting
{
    public static bool _isDispatching = false;
    private static bool _isSupportDispatch = true;
    private const string RegistryIsSupportDispatch = "IsSupportDispatch";
    public static void Init()
    {
        _isSupportDispatch = GetIsSupportDispatch();
    }
    public static bool IsSupportDispatch 
    { 
        get => _isSupportDispatch;
        set
        {
            _isSupportDispatch = value;
            UpdateIsSupportDispatch(_isSupportDispatch);
        }
    }

    private static void UpdateIsSupportDispatch(bool status)
    {
        var reg = new RegistryHelper();
        reg.WriteValue(Config.RegistryPath, RegistryIsSupportDispatch, status ? 1 : 0,resolveKey:true, RegistryValueType.REG_DWORD);
    }

    private static bool GetIsSupportDispatch()
    {
        var reg = new RegistryHelper();
        var result = reg.QueryValue(Config.RegistryPath, RegistryIsSupportDispatch, resolveKey:true);
        // A missing value or non-numeric text defaults to supported (true); otherwise only exactly
        // 1 is true, so 0 or 2 read as false.
        if (result == null || !int.TryParse(result, out int value))
        {
            return true;
        }
        return value == 1;

    }
}
