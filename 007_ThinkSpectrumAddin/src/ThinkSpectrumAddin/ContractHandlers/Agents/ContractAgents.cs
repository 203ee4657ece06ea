/*
 * Decides whether the add-in stays alive and whether the display monitor runs, and passes that
 * decision to the host's keep-alive calls. MonitorMgmtAgent is a lazily created singleton that
 * handles capability, set and session-logon events. It keeps things running when the machine needs
 * the PSR feature or any display setting is applied. It asks the LifeCycleMgmtAgent singleton to
 * request or cancel keep-alive only when that agent's recorded flag differs, so repeated events do
 * not call the host again. Each public method catches every exception and reports it as false.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using ThinkSpectrumAddin.Entry.Dispatcher;
using Evritra.SpectrumCore.Csharp;
using ThinkSpectrumAddin.PayloadTypes;
using NordeVo.PayloadTypes;

namespace ThinkSpectrumAddin.ContractHandlers.Agents
{
    public class LifeCycleMgmtAgent
    {
        /// <summary>
        /// SyncRoot guards creation only. The volatile field lets the unlocked first check see a
        /// fully built object.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static volatile LifeCycleMgmtAgent instance;

        private bool m_bIsRequested = false;
        public bool IsRequestedToKeepAlive
        {
            get { return m_bIsRequested;  }
            private set { m_bIsRequested = value; }
        }

        /// <summary>
        /// The flag is set only after the host call returns, so a call that throws leaves it
        /// unchanged and the next RequestToKeepAlive tries again. CancelKeepAlive works the same
        /// way.
        /// </summary>
        public bool RequestKeepAlive()
        {
            bool result = true;

            try
            {
                Evritra.VantageService.Utilities.Addin.AddinEnvironment.RequestKeepAlive();
                IsRequestedToKeepAlive = true;
            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        public bool CancelKeepAlive()
        {
            bool result = true;

            try
            {
                Evritra.VantageService.Utilities.Addin.AddinEnvironment.CancelKeepAlive();
                IsRequestedToKeepAlive = false;
            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Double-checked lock. If the constructor throws, instance stays null and is returned as
        /// null, and the next access tries again. A null here throws inside MonitorMgmtAgent's try
        /// blocks, and the handler returns false.
        /// </summary>
        public static LifeCycleMgmtAgent Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (instance == null)
                        {
                            try
                            {
                                instance = new LifeCycleMgmtAgent();
                            }
                            catch (Exception ex)
                            {
                                instance = null;
                            }
                        }
                    }
                }
                return instance;
            }
        }
    }

    public class MonitorMgmtAgent
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Capability events and logon events each run one at a time, but they use different locks,
        /// so one can run alongside the other. OnSetCommand takes neither lock.
        /// </summary>
        private static readonly object capabilityLock = new object();
        private static readonly object sessionLogonLock = new object();


        private static volatile MonitorMgmtAgent instance;

        private DisplaySettingsAgent m_SettingsAgent;

        /// <summary>
        /// Set once in Initialize. When it is true, IsKeepRunning returns true and OnSetCommand
        /// never cancels keep-alive.
        /// </summary>
        private bool m_IsPSRFeatureRequired = false;
        private bool IsPSRFeatureRequiredMachine
        {
            get { return m_IsPSRFeatureRequired; }
            set { m_IsPSRFeatureRequired = value; }
        }

        private bool m_IsMonitorRunning = false;
        public bool IsMonitorRunning 
        {
            get { return m_IsMonitorRunning; }
            private set { m_IsMonitorRunning = value; }
        }

        /// <summary>
        /// When nothing needs the add-in running, this does nothing. It does not cancel keep-alive,
        /// unlike OnSessionLogon.
        /// </summary>
        public bool OnCapabilityCommand()
        {
            bool result = true;

            try
            {
                lock (capabilityLock)
                {
                    if (IsKeepRunning())
                    {
                        RequestToKeepAlive();

                        if (!IsMonitorRunning)
                        {
                            m_SettingsAgent.StartMonitor();
                            IsMonitorRunning = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Calls IsAnySettingsApplied directly, so a null m_SettingsAgent throws and the method
        /// returns false. It marks IsMonitorRunning without calling StartMonitor, so later
        /// capability or logon events will not start the monitor.
        /// </summary>
        public bool OnSetCommand()
        {
            bool result = true;

            try
            {
                // With no settings left applied and no PSR need, keep-alive is dropped, but
                // IsMonitorRunning is left as it was.
                if (m_SettingsAgent.IsAnySettingsApplied())
                {
                    RequestToKeepAlive();
                    IsMonitorRunning = true;
                }
                else if (!IsPSRFeatureRequiredMachine)
                {
                    RequestToCancelAlive();
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Unlike OnCapabilityCommand, this also cancels keep-alive when neither PSR nor any
        /// applied setting needs it.
        /// </summary>
        public bool OnSessionLogon()
        {
            bool result = true;

            try
            {
                lock (sessionLogonLock)
                {
                    if (IsKeepRunning())
                    {
                        RequestToKeepAlive();
                        if (!IsMonitorRunning)
                        {
                            m_SettingsAgent.StartMonitor();
                            IsMonitorRunning = true;
                        }
                    }
                    else
                    {
                        RequestToCancelAlive();
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        
        /// <summary>
        /// Checks PSR first, which avoids querying settings. A null agent or a throwing query gives
        /// false. Example: PSR false, agent present, no settings applied: no branch returns, so the
        /// result is false.
        /// </summary>
        private bool IsKeepRunning()
        {
            bool result = false;
            try
            {
                if(IsPSRFeatureRequiredMachine)
                {
                    return true;
                }
                if(null == m_SettingsAgent)
                {
                    return false;
                }
                if(m_SettingsAgent.IsAnySettingsApplied())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// The flag is compared before the call, so a keep-alive already recorded is not requested
        /// again.
        /// </summary>
        private void RequestToKeepAlive()
        {
            if (!LifeCycleMgmtAgent.Instance.IsRequestedToKeepAlive)
            {
                LifeCycleMgmtAgent.Instance.RequestKeepAlive();
            }
        }

        private void RequestToCancelAlive()
        {
            if (LifeCycleMgmtAgent.Instance.IsRequestedToKeepAlive)
            {
                LifeCycleMgmtAgent.Instance.CancelKeepAlive();
            }
        }

        /// <summary>
        /// Instance ignores the result. If the DisplaySettingsAgent constructor throws,
        /// m_SettingsAgent stays null and PSR stays false. If IsPSRFeatureRequired throws, the
        /// agent is kept and PSR stays false. In both cases the singleton is still published.
        /// </summary>
        private bool Initialize()
        {
            bool result = true;

            try
            {
                this.IsMonitorRunning = false;
                m_SettingsAgent = new DisplaySettingsAgent();
                if(null != m_SettingsAgent)
                {
                    m_IsPSRFeatureRequired = m_SettingsAgent.IsPSRFeatureRequired();
                }
            }
            catch(Exception ex)
            {
                result = false;
            }
            return result;
        }

        public static MonitorMgmtAgent Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (instance == null)
                        {
                            try
                            {
                                // The object is built in a local and published only after
                                // Initialize, so the unlocked check never sees a half-initialised
                                // agent.
                                MonitorMgmtAgent created = new MonitorMgmtAgent();
                                created.Initialize();
                                instance = created;
                            }
                            catch (Exception ex)
                            {
                                instance = null;
                            }
                        }
                    }
                }
                return instance;
            }
        }
    }
}
