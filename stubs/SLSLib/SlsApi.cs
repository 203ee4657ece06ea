// Stand-in for SLSLib, the vendor's offers engine (SLS) that decides from the system which offer UI to show. The
// engine is not on this machine: it does not start, so no offer is ever chosen.
namespace SLSLib
{
    public enum TriggerEvent
    {
        Daily,
        UserLogin,
        SessionUnlock,
        SystemPowerOn,
    }

    public enum UiResult
    {
        UIDisplayed,
        UIDisplayError,
        UserAccepted,
        UserDeclined,
    }

    public static class SlsApi
    {
        public static bool Initialize() => false;

        public static bool ValidateSystem(TriggerEvent triggerEvent, string supportedUiTemplates, ref string offer) => false;

        public static void SetUIResult(UiResult result, int pageNumber, string description)
        {
        }

        public static void Close()
        {
        }
    }
}
