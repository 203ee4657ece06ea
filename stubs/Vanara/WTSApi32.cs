// Stand-in for Vanara.PInvoke.WTSApi32 (terminal sessions), not served here: this machine has one session, that of
// the user the service runs as.
using System;

namespace Vanara.PInvoke
{
    public static class WTSApi32
    {
        public struct HWTSSERVER
        {
            public static readonly HWTSSERVER WTS_CURRENT_SERVER_HANDLE = default(HWTSSERVER);
        }

        public struct WTS_SESSION_INFO_1
        {
            public string pUserName;
            public string pDomainName; // left unset: this machine's user names carry no domain (WindowsIdentity.Name is the bare name)
        }

        public static bool WTSEnumerateSessionsEx(HWTSSERVER server, out WTS_SESSION_INFO_1[] sessions)
        {
            sessions = new[]
            {
                new WTS_SESSION_INFO_1 { pUserName = Environment.UserName }
            };
            return true;
        }
    }
}
