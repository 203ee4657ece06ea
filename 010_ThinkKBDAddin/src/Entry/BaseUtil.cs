/*
 * Declares shared enums for dialog kinds, DPI awareness, supported VoIP apps and helper error
 * codes.
 */
namespace ThinkKBDAddin.Entry
{
    public enum DialogType
    {
        CommonFileOpen = 1,
        AppSelector = 0,
        None = 2
    };

    public enum DpiAwareness
    {
        None,
        SytemAware,
        PerMonitorAware
    }

    public enum VoipSupportApp
    {
        VOIP_NO_APP = -1,               /* 不支持 */

        VOIP_APP_SKYPE_2016 = 0,
        VOIP_APP_TEAMS = 1,
        /// <summary>
        /// VOIP_APP_MAX equals the count of the two supported apps, and VOIP_NO_APP sits below them
        /// at -1.
        /// </summary>
        VOIP_APP_MAX = 2,
    }

    public enum BaseUtilErrorCode
    {
        FAILED = 0,
        SUCCESS = 1,
        DLL_NOT_FOUND = 2,
        DLL_EXCEPTION = 3,
        REGISTRY_PATH_NOT_FOUND = 4,
        DLL_METHOD_NOT_FOUND = 5,
    };
}
