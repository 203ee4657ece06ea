using System;

namespace Evritra.VantageService.Utilities.Impersonate
{
    /// <summary>
    /// Runs the enclosed code as the caller of the RPC request being handled. The pipe transport here hands the
    /// service no token of its caller, so the code runs as the service itself; disposing ends the scope.
    /// </summary>
    public sealed class RpcImpersonateHelper : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
