/*
 * Exported through MEF as the VelleDex addin, this class sets up issue detection when constructed
 * and forwards contract requests to RequestDispatcher. Initialize first checks machine-fix
 * capability and copies the registry enable flag into VantageEventHelper. It then fetches the
 * singleton managers, loads the policy XML, prepares detection and the database, and links the
 * notification handler to an RPC sender. Last, it subscribes the detect and notification handlers
 * to the event center and starts auto detection. Session logon and power resume become SystemEvent
 * objects dispatched in the background, and Initialize is rerun first if the managers were never
 * set up.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using GarneVel;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using VelleDex.ContractHandlers;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using System.IO;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using VelleDex.Config;
using VelleDex.EventHandler;
using VelleDex.IssueManager;
using VelleDex.Database;
using VelleDex.Utility;

namespace VelleDex.Entry
{
    /// <summary>
    /// VelleDex - MEF-based implementation
    /// </summary>
    [Export(typeof(GarneVel.Addin.IAddin))]
    public class AddinEntry : AddinBase
    {
        /// <summary>
        /// Stays null until Initialize gets past the capability check. OnSessionChange and
        /// OnPowerEvent test this field alone to decide whether Initialize must run again.
        /// </summary>
        private VelleDex.EventHandler.EventCenter _eventCenter;
        /// <summary>
        /// These manager references are assigned together, in order, from GetInstance calls in
        /// Initialize. A failure partway through leaves the later ones null.
        /// </summary>
        private VelleDex.Config.PolicyManager _policyManager;
        private VelleDex.IssueManager.IssueDetectManager _detectManager;
        private VelleDex.IssueManager.IssueReportNotification _notificationHandler;
        private VelleDex.IssueManager.IssueDetectHandler _detectHandler;
        private VelleDex.Database.IssueRepository _issueRepository;
        /// <summary>
        /// These paths are resolved by CommonConfig during Initialize and are kept only so they can
        /// be logged and passed on.
        /// </summary>
        private string _policyXmlPath;
        private string _modulesPath;
        private string _databasePath;

        /// <summary>
        /// Initialize catches its own exceptions, so construction finishes even when setup fails.
        /// In that case the addin is left with null or partly initialized managers rather than
        /// failing to load.
        /// </summary>
        public AddinEntry()
        {
            try
            {
                // Initialize the managers
                Initialize();

                LogUtil.Logger.Info("AddinEntry initialized with singleton managers");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error initializing AddinEntry: " + ex.Message);
                // Don't rethrow - let the addin continue without this functionality
            }
        }

        /// <summary>
        /// A fixed name that does not depend on any initialization state.
        /// </summary>
        public override string Name
        {
            get
            {
                return "VelleDex";
            }
        }

        /// <summary>
        /// Every contract request goes straight to the static RequestDispatcher, and the progress
        /// callback is passed through unchanged. Requests are served even if Initialize failed.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        /// <summary>
        /// Initialize issue detect addin framework and load configurations
        /// </summary>
        public void Initialize()
        {
            // Any exception after the capability block aborts all remaining steps. For example, if
            // LoadPolicies throws, detection, the database, notification setup and the
            // subscriptions are all skipped.
            try
            {
                LogUtil.Logger.Info("Initializing VelleDex...");
                try
                {
                    // When machine repair is unsupported, the event is set to 0 and the registry
                    // setting is forced to "0", then this method returns before any manager is
                    // fetched, so every manager field stays null. OnSessionChange and OnPowerEvent
                    // repeat this check; a logon or resume that passes it calls this method again.
                    if (!CapabilityHelper.IsSupportMachineFix())
                    {
                        LogUtil.Logger.Info("The current user does not have the capability to use the Evritra Machine Fix System");
                        VantageEventHelper.SetEvent(0);
                        try
                        {
                            bool settingResult = RegController.SetRegStringInSys(CalmeZo.ContractHandlers.UserContractConstants.Get.MFSettingRegKey, CalmeZo.ContractHandlers.UserContractConstants.Get.MFEnableSettingName, "0");
                        }
                        catch
                        {
                            LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
                        }

                        return;
                    }


                    // Defaults to 0, so a missing or non-numeric registry value disables the
                    // event. For example, "1" gives SetEvent(1), while "abc" makes Parse throw and
                    // leaves 0.
                    int enableSetting = 0;
                    try
                    {
                        string setting = RegController.GetRegValueInSys(CalmeZo.ContractHandlers.UserContractConstants.Get.MFSettingRegKey, CalmeZo.ContractHandlers.UserContractConstants.Get.MFEnableSettingName);
                        enableSetting = Int32.Parse(setting);
                    }
                    catch
                    {
                        LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
                    }
                    VantageEventHelper.SetEvent(enableSetting);
                }
                catch (Exception ex)
                {
                    // A failure reading the setting is only logged, and manager setup continues.
                    // The return above, however, leaves Initialize entirely.
                    LogUtil.Logger.Error("Error reading MFEnableSetting: " + ex.Message);
                }
                // Get singleton instances
                _eventCenter = VelleDex.EventHandler.EventCenter.GetInstance();
                _policyManager = VelleDex.Config.PolicyManager.GetInstance();
                _detectManager = VelleDex.IssueManager.IssueDetectManager.GetInstance();
                _notificationHandler = VelleDex.IssueManager.IssueReportNotification.GetInstance();
                _detectHandler = VelleDex.IssueManager.IssueDetectHandler.GetInstance();
                _issueRepository = VelleDex.Database.IssueRepository.GetInstance();

                // Determine paths
                _policyXmlPath = CommonConfig.DeterminePolicyPath();
                _modulesPath = CommonConfig.DetermineModulesPath();

                LogUtil.Logger.Info("Policy XML path: " + _policyXmlPath);
                LogUtil.Logger.Info("Modules path: " + _modulesPath);

                // Load policies
                if (File.Exists(_policyXmlPath))
                {
                    _policyManager.LoadPolicies(_policyXmlPath);
                    LogUtil.Logger.Info("Policies loaded successfully");
                }
                else
                {
                    LogUtil.Logger.Warn("Policy file not found: " + _policyXmlPath);
                }

                // Initialize detection manager
                _detectManager.Initialize(_modulesPath);
                LogUtil.Logger.Info("Detection manager initialized");

                // Initialize issue repository (database)

                _databasePath = CommonConfig.DetermineDatabasePath();
                LogUtil.Logger.Info("Database path: " + _databasePath);
                // The database path is resolved only here, after detection is set up, and logged
                // before the repository opens it.
                _issueRepository.Initialize(_databasePath, true);
                LogUtil.Logger.Info("Issue repository (database) initialized");

                // Initialize notification handler with callback for sending to UserAddin via RPC
                _notificationHandler.Initialize(SendNotificationToUserAddinAsync);
                LogUtil.Logger.Info("Notification handler initialized");

                // Detection handles SystemEvent, and the notification handler handles
                // IssueNotifyEvent. Both are subscribed only after their managers are initialized.
                _eventCenter.Subscribe<SystemEvent>(_detectHandler);
                LogUtil.Logger.Info("IssueDetectHandler subscribed to EventCenter");

                _eventCenter.Subscribe<IssueNotifyEvent>(_notificationHandler);
                LogUtil.Logger.Info("IssueReportNotification subscribed to EventCenter");

                // Auto detection starts last, once policies, modules, database and subscriptions
                // are in place.
                _detectManager.OnAutoStartDetect();

                LogUtil.Logger.Info("VelleDex initialization completed successfully");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error during initialization: " + ex.Message);
                // Don't rethrow - gracefully handle initialization failures
               
            }
        }

        /// <summary>
        /// Sends notification to UserAddin via RPC
        /// </summary>
        private Task<bool> SendNotificationToUserAddinAsync(IssueNotification notification)
        {
            // Runs synchronously and wraps its outcome in an already completed task: true after an
            // RPC round trip, false when disabled or on any exception.
            try
            {
                LogUtil.Logger.Info("Sending notification to UserAddin: " + notification.IssueId);
                // The registry is read on every notification, so a change to the setting takes
                // effect without reinitializing. For example, a value of "0" or a missing value
                // returns false without contacting the user addin.
                int enableSetting = 0;
                try
                {
                    string setting = RegController.GetRegValueInSys(CalmeZo.ContractHandlers.UserContractConstants.Get.MFSettingRegKey, CalmeZo.ContractHandlers.UserContractConstants.Get.MFEnableSettingName);
                    enableSetting = Int32.Parse(setting);
                }
                catch
                {
                    LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
                }
                if (enableSetting == 0)
                {
                    LogUtil.Logger.Info("MFEnableSetting disabled, skip sending notification");
                    return Task.FromResult<bool>(false);
                }
                // A new client is created for each notification.
                RpcClient client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

                // Create MakeRequest contract
                var request = new Evritra.VantageService.Utilities.Contract.Request
                {
                    Contract = "Vantage.MachineFixUser",
                    Command = "Issue-Notification",
                    Payload = notification.ToJson()
                };

                // The reply is parsed only to log its ErrorCode. The method returns true whatever
                // that code is, while a throw from the call or the parse returns false.
                string ret = client.MakeRequest(request.ToJson());

                LogUtil.Logger.Info($"Notification sent result: {Evritra.VantageService.Utilities.Contract.Response.FromJson(ret).ErrorCode}");
                return Task.FromResult<bool>(true);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Error sending notification to UserAddin: " + ex.Message);
                return Task.FromResult<bool>(false);
            }
        }

        /// <summary>
        /// Handles session change events
        /// </summary>
        /// <param name="eventArgs">Session change event arguments</param>
        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            try
            {
                // The null-conditional lets a null argument be logged with an empty trigger
                // instead of throwing.
                LogUtil.Logger.Info($"Session change event received. trigger = {eventArgs?.Trigger}");

                if (!CapabilityHelper.IsSupportMachineFix())
                {
                    LogUtil.Logger.Info("The current user does not have the capability to use the Evritra Machine Fix System");
                    VantageEventHelper.SetEvent(0);
                    try
                    {
                        bool settingResult =RegController.SetRegStringInSys(CalmeZo.ContractHandlers.UserContractConstants.Get.MFSettingRegKey, CalmeZo.ContractHandlers.UserContractConstants.Get.MFEnableSettingName, "0");
                    }
                    catch
                    {
                        LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
                    }
                    return;
                }

                // Check notice policy - if both Services and Drivers are disabled, skip processing
                try
                {
                    var servicesPolicy = NoticePolicyRepository.GetInstance().Get(ContractConstants.NoticeCategory_Services, ContractConstants.GenericNoticeItemName);
                    var driversPolicy = NoticePolicyRepository.GetInstance().Get(ContractConstants.NoticeCategory_Drivers, ContractConstants.GenericNoticeItemName);

                    if (servicesPolicy != null && servicesPolicy.NotifyLevel == 0 &&
                        driversPolicy != null && driversPolicy.NotifyLevel == 0)
                    {
                        LogUtil.Logger.Info($"Event system and device is disabled in notice policy. Skipping processing.");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn($"Failed to check notice policy: {ex.Message}");
                }

                // With null args the source stays "SessionChange", which is not acted on below.
                string eventSource = "SessionChange";
                if (eventArgs != null)
                {
                    eventSource = GetEventSourceFromSessionChange(eventArgs);
                }

                // Only process significant events
                if (eventSource == "UserLogin")
                {
                    LogUtil.Logger.Info($"Significant session change detected: {eventSource}");

                    var sessionEvent = new SystemEvent
                    {
                        EventId = Guid.NewGuid().ToString(),
                        EventName = eventSource,
                        EventType = 1, // SystemEvent
                        Priority = 1, // Lower priority for session changes
                        Timestamp = DateTime.Now
                    };

                    // Set up the managers if they were skipped when the addin was constructed
                    if (_eventCenter == null)
                    {
                        Initialize();
                    }

                    // Dispatch event
                    var eventCenter = _eventCenter;
                    if (eventCenter != null)
                    {
                        // Dispatch is started without waiting, so this handler returns before
                        // detection runs. Exceptions raised during dispatch are not seen by the
                        // catch below.
                        Task.Run(async () => await eventCenter.DispatchAsync(sessionEvent));
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error handling session change event: {ex.Message}");
            }
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            // Unlike OnSessionChange, this handler has no outer try, so exceptions from the
            // capability or registry helpers reach the caller.
            LogUtil.Logger.Trace("OnPowerEvent, event value = " + eventArgs?.Trigger);

            // Null args end the handler before any capability check or registry write.
            if (eventArgs == null)
            {
                LogUtil.Logger.Trace("OnPowerEvent, invalid args");
                return;
            }

            if (!CapabilityHelper.IsSupportMachineFix())
            {
                LogUtil.Logger.Info("The current user does not have the capability to use the Evritra Machine Fix System");
                VantageEventHelper.SetEvent(0);
                try
                {
                    bool settingResult = RegController.SetRegStringInSys(CalmeZo.ContractHandlers.UserContractConstants.Get.MFSettingRegKey, CalmeZo.ContractHandlers.UserContractConstants.Get.MFEnableSettingName, "0");
                }
                catch
                {
                    LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
                }
                return;
            }

            // Check notice policy - if both Services and Drivers are disabled, skip processing
            try
            {
                var servicesPolicy = NoticePolicyRepository.GetInstance().Get(ContractConstants.NoticeCategory_Services, ContractConstants.GenericNoticeItemName);
                var driversPolicy = NoticePolicyRepository.GetInstance().Get(ContractConstants.NoticeCategory_Drivers, ContractConstants.GenericNoticeItemName);

                if (servicesPolicy != null && servicesPolicy.NotifyLevel == 0 &&
                    driversPolicy != null && driversPolicy.NotifyLevel == 0)
                {
                    LogUtil.Logger.Info($"Event system and device is disabled in notice policy. Skipping processing.");
                    return;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn($"Failed to check notice policy: {ex.Message}");
            }

            PowerTrigger trigger = eventArgs.Trigger;

            // All four matching trigger values lead to the same resume handling.
            if (trigger == PowerTrigger.PBT_APMRESUMEAUTOMATIC               /* APMRESUMEAUTOMATIC */||
                trigger == PowerTrigger.PBT_APMRESUMESUSPEND              /* APMRESUMESUSPEND */  ||
                trigger == (PowerTrigger)23                                                       ||
                trigger == PowerTrigger.PBT_APMRESUMECRITICAL             /* APMRESUMECRITICAL */)
            {
                LogUtil.Logger.Info("OnPowerEvent ResumeSuspend  detected");
                // Every accepted trigger produces the same "S3Resume" event name, so handlers
                // cannot tell which resume trigger fired.
                var sessionEvent = new SystemEvent
                {
                    EventId = Guid.NewGuid().ToString(),
                    EventName = "S3Resume",
                    EventType = 1, // SystemEvent
                    Priority = 1,
                    Timestamp = DateTime.Now
                };

                // Set up the managers if they were skipped when the addin was constructed
                if (_eventCenter == null)
                {
                    // Repeats the lazy setup used for logon, for the case where the managers were
                    // skipped at construction.
                    Initialize();
                }

                // Dispatch event
                var eventCenter = _eventCenter;
                if (eventCenter != null)
                {
                    Task.Run(async () => await eventCenter.DispatchAsync(sessionEvent));
                }
            }
        }

        /// <summary>
        /// Gets event source name from session change event args
        /// </summary>
        private string GetEventSourceFromSessionChange(SessionChangeEventArgs eventArgs)
        {
            // Logon maps to "UserLogin" and logoff to "UserLogoff", and every other trigger maps
            // to "SessionChange". Only "UserLogin" is acted on by OnSessionChange.
            switch (eventArgs.Trigger)
            {
                case SessionChangeTrigger.SessionLogon:
                    return "UserLogin";
                case SessionChangeTrigger.SessionLogoff:
                    return "UserLogoff";
                default:
                    return "SessionChange";
            }
        }
    }
}
