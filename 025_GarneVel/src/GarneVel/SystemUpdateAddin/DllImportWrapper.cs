using System;
using Evritra.VantageService.Utilities.Impersonate;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>
    /// Hooks that run a stretch of code as the logged-on user: Start enters the user's context on this thread,
    /// Stop leaves it.
    /// </summary>
    public static class DllImportWrapper
    {
        [ThreadStatic]
        private static ImpersonateHelper _scope;

        public static Action StartImpersonateLoggedOnUserFunc { get; set; } = () =>
        {
            _scope?.Dispose();
            _scope = new ImpersonateHelper(disable: false);
        };

        public static Action StopImpersonateLoggedOnUserFunc { get; set; } = () =>
        {
            _scope?.Dispose();
            _scope = null;
        };
    }
}
