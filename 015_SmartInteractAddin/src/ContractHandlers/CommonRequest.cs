/*
 * Decides whether the add-in host should keep this process alive. Each feature area reports its
 * own keep-alive flag, and the host is asked to keep alive while at least one of those flags is
 * set, or released once none is.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using SmartInteractAddin.ContractHandlers.EyeCareMode.Utils;
using SmartInteractAddin.ContractHandlers.SmartGesture;
using SmartInteractAddin.ContractHandlers.PrivacyProtection;
using SmartInteractAddin.ContractHandlers.ZeroTouch;
using System;

namespace SmartInteractAddin.ContractHandlers
{
    public class CommonRequest
    {
        /// <summary>
        /// Shared by every caller of RequestKeepAlive, so that checking the flags and sending the
        /// request or cancel happen as one step across threads.
        /// </summary>
        private static Object _lock = new Object();

        public static void RequestKeepAlive()
        {
            try
            {
                lock (_lock)
                {
                    // One set flag is enough to request keep-alive; only when all four are false
                    // does the cancel branch run.
                    if (GetAllAliveStatus())
                    {
                        AddinEnvironment.RequestKeepAlive();
                        LogUtil.Logger.Info("Request Keep Alive");
                    }
                    else
                    {
                        AddinEnvironment.CancelKeepAlive();
                        LogUtil.Logger.Info("Cancel Keep Alive");
                    }
                }
            }
            catch (Exception e)
            {
                // Failures from the host call or the flag getters are only logged by message, and
                // the caller carries on.
                LogUtil.Logger.Error("request keep alive: " + e.Message);
            }
        }

        public static bool GetAllAliveStatus()
        {
			// The || short-circuits, so once an earlier getter returns true, the later ones are
			// not called at all.
			return SmartGestureAgent.GetAliveStatus()
				|| EyeCareMode.Utils.NightLight.GetScheduleState()
				|| PrivacyProtectionAgent.GetPrivacyProtectionKeepAliveStatus()
				|| ZeroTouchAgent.GetZeroTouchKeepAliveStatus();
        }

    }
}
