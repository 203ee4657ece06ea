using System;
using System.Security.Principal;
using Evritra.VantageService.Utilities.ProcessUtil;

namespace Evritra.VantageService.Utilities.Impersonate
{
    /// <summary>
    /// Runs the enclosed code as the logged-on user: on Windows with that user's session token; elsewhere the
    /// service already runs in the user's session, so the scope is the process itself.
    /// <see cref="SuccefullyImpersonated"/> tells whether a user session was found.
    /// </summary>
    public sealed class ImpersonateHelper : IDisposable
    {
        private readonly WindowsImpersonationContext _context;

        public ImpersonateHelper(bool disable = false)
        {
            if (disable)
            {
                return;
            }

            var token = IntPtr.Zero;
            if (!ProcessLauncher.GetUserSessionToken(ref token, activeUserOnly: true))
            {
                return;
            }

            SuccefullyImpersonated = true;
            if (token != IntPtr.Zero)
            {
                _context = WindowsIdentity.Impersonate(token);
            }
        }

        public bool SuccefullyImpersonated { get; }

        /// <summary>Whether this process runs as the local system account.</summary>
        public static bool IsSystem()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return identity.IsSystem;
            }
        }

        public void Dispose()
        {
            _context?.Undo();
            _context?.Dispose();
        }
    }
}
