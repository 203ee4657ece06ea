namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Fixed strings shared by the service and its addins.
    /// </summary>
    public static class VantageServiceConstants
    {
        /// <summary>
        /// Protocol that opens the companion app's system-update page to restart after updates installed.
        /// </summary>
        public const string URI_SU_AOURestart = "evritra-vantage3:system-updates?action=AOURestart";
    }
}
