/*
 * Reports internet connectivity by asking WinInet two things: whether the machine has a connected
 * state, and whether a connection attempt succeeds.
 */
using System.Runtime.InteropServices;

namespace UsageReminder.Utilities
{
    public static class InternetChecker
    {
        [DllImport("wininet.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int InternetAttemptConnect(int dwReserved);

        [DllImport( "wininet.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool InternetGetConnectedState( out int lpdwFlags, int dwReserved);

        public static bool IsInternetConnected()
        {
            // The flags written into this variable are never examined; only the return value
            // decides the result.
            int Description;

            //checking using the WinInet 
            bool Connected = InternetGetConnectedState( out Description, 0);

            if (!Connected)
                return false;

            // Only a zero result counts as success, so both calls must pass for the method to
            // return true.
            if (InternetAttemptConnect( 0) != ERROR_SUCCESS)
                return false;

            return true;
        }

        private static int ERROR_SUCCESS = 0;
    }
}
