using System;
using System.Security.Principal;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Who is logged in to this machine.
    /// </summary>
    public static class UserInformationProvider
    {
        /// <summary>The security id of the logged-in user (the user this process runs for), or "" when it can't be read.</summary>
        public static string GetLoggedInUserSID()
        {
            try
            {
                return WindowsIdentity.GetCurrent().User?.Value ?? string.Empty;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("GetLoggedInUserSID exception: " + ex.Message);
                return string.Empty;
            }
        }
    }
}
