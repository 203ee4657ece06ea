using System;
using System.Threading;
using Evritra.VantageService.ConfigServiceAgent;
using Evritra.VantageService.StateMachine;
using Evritra.VantageService.Utilities;

namespace Evritra.VantageService.AutoUpdate
{
    /// <summary>
    /// Runs the update passes: once activated, one pass at once and then every day, each through the config
    /// agent's /update (UpdateAgent) while the service is in its update session. A staged service update puts the
    /// service in maintenance; a client may ask for pending installs to happen now (ManualInstallRequested).
    /// </summary>
    public static class UpdateManager
    {
        private static readonly TimeSpan Period = TimeSpan.FromDays(1);

        private static Timer _timer;

        public static event EventHandler ManualInstallRequested;

        public static void Activate()
        {
            _timer = _timer ?? new Timer(_ => RunUpdate(), null, TimeSpan.Zero, Period);
        }

        public static void TriggerInstall()
        {
            ServiceStateMachine.Instance.Fire(ServiceStateTrigger.TriggerInstall);
            ManualInstallRequested?.Invoke(null, EventArgs.Empty);
        }

        internal static void RunUpdate()
        {
            if (!ServiceStateMachine.Instance.Fire(ServiceStateTrigger.DetectUpdate))
            {
                return;
            }

            try
            {
                using (var agent = new UpdateAgent())
                {
                    agent.ExecuteUpdate((serviceUpdate, addinUpdates) =>
                    {
                        if (serviceUpdate.EndsWith("-TRUE", StringComparison.Ordinal))
                        {
                            ServiceStateMachine.Instance.Fire(ServiceStateTrigger.Maintain);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("update failed: " + e.Message);
            }
            finally
            {
                ServiceStateMachine.Instance.Fire(ServiceStateTrigger.NoUpdates);
            }
        }
    }
}
