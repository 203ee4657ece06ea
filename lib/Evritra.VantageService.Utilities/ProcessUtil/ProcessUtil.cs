namespace Evritra.VantageService.Utilities.ProcessUtil
{
    /// <summary>
    /// <see cref="ProcessLauncher"/> as <c>ProcessUtil.ProcessLauncher</c> where this namespace is imported and ProcessUtil is
    /// not an alias (025).
    /// </summary>
    public static class ProcessUtil
    {
        public class ProcessLauncher : global::Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher
        {
        }
    }
}
