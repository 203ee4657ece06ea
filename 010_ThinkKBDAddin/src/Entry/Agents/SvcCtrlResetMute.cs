using System;
using System.ServiceProcess;

namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// Restarts the hotkey service so it reads the new mic-mute method.
    /// </summary>
    static class SvcCtrlResetMute
    {
        public static bool ResetMute(string serviceName)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    }
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("ResetMute: " + ex.Message);
                return false;
            }
        }
    }
}
