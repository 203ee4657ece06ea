using System;

namespace Evritra.VantageService.Utilities.Impersonate
{
    /// <summary>
    /// Runs the code of a using block as the logged-on user. On Windows the service (running as the system)
    /// takes the session user's token; here an addin host runs as the user who started it, so there is no other
    /// identity to take and the block runs unchanged.
    /// </summary>
    public class ImpersonateHelper : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
