using Evritra.VantageService.Utilities.WinRTHelper;

namespace GarneVel.SetupUtility.Helpers
{
    public static class OsInfo
    {
        public static bool IsSMode => WinRtUtil.IsSmode();
    }
}
