/*
 * Add-in entry point, exported through MEF as an IAddin, which sets itself up in the background
 * and then reacts to host callbacks. The constructor starts a worker task that does the setup in
 * order. It subscribes to the shell's theme-updated event and brings up the notification window
 * layer. It starts a ThemeManager whose ThemeChanged event pushes the dark or light state to the
 * windows. It makes sure the per-user enable flag exists, opens the issue database, and seeds the
 * notice-policy database when that database is new or empty. Later theme events arrive through
 * OnCustomEvents and are passed to the same ThemeManager, so they depend on the setup task having
 * created it. Requests are handed to RequestDispatcher, and an uninstall of the companion app
 * package turns the enable flag off both locally and in a system-side add-in.
 */
using AudioDeviceChangeWindow;
using VelleDex.Config;
using VelleDex.ContractHandlers;
using VelleDex.Database;
using CalmeZo.ContractHandlers;
using Evritra.CertificateValidation;
using GarneVel;
using GarneVel.Addin;
using GarneVel.CMS;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Messaging;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using MachineFixNotificationWindow;
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
#nullable disable

namespace CalmeZo.IssueManager
{
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        /// <summary>
        /// Assigned on the setup task rather than in the constructor body, and used again when
        /// theme-updated events arrive.
        /// </summary>
        private ThemeManager _themeManager;

        /// <summary>
        /// Static, so one subscription object is shared by every AddinEntry instance. The instance
        /// that is constructed last overwrites it.
        /// </summary>
        private static EventSubscription _themeUpdatedSubscription;
        /// <summary>
        /// Both the registered subscription and the check in OnCustomEvents use this name, so the
        /// two must stay equal for the event to be handled.
        /// </summary>
        private const string VantageShellThemeUpdatedEventName = "VantageShell.ThemeUpdated";

        public AddinEntry() : base()
        {
            // Runs on the thread pool, so the host gets the add-in back at once while window
            // setup, registry work and database work continue in the background.
            Task.Run(() =>
            {
                // If window or theme setup fails here, the failure is only logged. The registry
                // and database steps below still run.
                try
                {
                    _themeUpdatedSubscription = new EventSubscription
                    {
                        Name = VantageShellThemeUpdatedEventName,
                        SubscriptionArgsJson = "{}"
                    };
                    // Registering the subscription is what makes the host deliver this event to
                    // OnCustomEvents.
                    EventHelper.RegisterCustomEvent(_themeUpdatedSubscription);

                    WindowAPI.InitWindow();
                    // Reads WindowManager.Instance and discards the result, so whatever that
                    // getter does happens now on the setup task instead of on a later caller.
                    _ = WindowManager.Instance;

                    _themeManager = new ThemeManager();
                    // The handler is attached before Start, so the first dark or light state that
                    // Start reports is not missed.
                    _themeManager.ThemeChanged += NotifyThemeToUi;
                    _themeManager.Start();
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("AddinEntry init window failed: " + ex.Message);
                }
                try
                {
                    // If the settings key is missing, Registry.GetValue returns null and the (int)
                    // cast throws, which sends control to the catch. If only the value is missing,
                    // the default 0 comes back and nothing is created. The read value itself is
                    // not used; only the exception path matters.
                    int enable = (int)Microsoft.Win32.Registry.GetValue(UserContractConstants.Get.MFSettingRegPath, UserContractConstants.Get.MFEnableSettingName, 0);
                }
                catch
                {
                    LogUtil.Logger.Info("MFEnableSetting not exist, create default setting with disabled");
                    // CreateSubKey opens the key if it already exists and creates it otherwise. It
                    // uses the path without the hive because it is called on CurrentUser.
                    var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Evritra\VantageService\AddinData\CalmeZo\Settings");
                    // Writes 0 as a DWORD, so the feature starts disabled until something sets the
                    // value to 1.
                    key?.SetValue(UserContractConstants.Get.MFEnableSettingName, 0, RegistryValueKind.DWord);
                }
                var issueRepo = IssueRepository.GetInstance();
                // The issue database is opened on every start, before the notice-policy seeding
                // below.
                issueRepo.Initialize(VelleDex.Config.CommonConfig.DetermineDatabasePath(), false);

                var noticeDBPath = CommonConfig.DetermineNoticePolicyDatabasePath();
                // A missing notice-policy database file is treated as a first run and filled with
                // default policies.
                if (!File.Exists(noticeDBPath))
                {
                    var repo = NoticePolicyRepository.GetInstance();
                    // Adds one generic item at NotifyLevel 1 for the given category. It is called
                    // once for each of the three categories below.
                    var add2db = new Action<NoticePolicyRepository, string>((_repo, _cat) =>
                    {
                        NoticePolicy _policy = new NoticePolicy
                        {
                            Category = _cat,
                            Name = ContractConstants.GenericNoticeItemName,
                            NotifyLevel = 1,
                        };
                        _repo.Add(_policy);
                    });
                    add2db(repo, ContractConstants.NoticeCategory_Applications);
                    add2db(repo, ContractConstants.NoticeCategory_Drivers);
                    add2db(repo, ContractConstants.NoticeCategory_Services);
                    // After the three generic items, every app name returned by AppDeviceManager
                    // gets its own Applications policy at NotifyLevel 1.
                    AppDeviceManager manager = new AppDeviceManager(null);
                    var appNames = manager.GetAllAppNames();
                    foreach (var n in appNames)
                    {
                        NoticePolicy _policy = new NoticePolicy
                        {
                            Category = ContractConstants.NoticeCategory_Applications,
                            Name = n,
                            NotifyLevel = 1,
                        };
                        repo.Add(_policy);
                    }
                }
                else
                {
                    var repo = NoticePolicyRepository.GetInstance();
                    var policylist = repo.GetAll();
                    // If the file exists but holds no policies, or GetAll returns null, it is
                    // seeded exactly as on a first run. A database that already has policies is
                    // left untouched.
                    if (policylist == null || policylist.Count == 0)
                    {
                        LogUtil.Logger.Info("Recreate notify db.");
                        var add2db = new Action<NoticePolicyRepository, string>((_repo, _cat) =>
                        {
                            NoticePolicy _policy = new NoticePolicy
                            {
                                Category = _cat,
                                Name = ContractConstants.GenericNoticeItemName,
                                NotifyLevel = 1,
                            };
                            _repo.Add(_policy);
                        });
                        add2db(repo, ContractConstants.NoticeCategory_Applications);
                        add2db(repo, ContractConstants.NoticeCategory_Drivers);
                        add2db(repo, ContractConstants.NoticeCategory_Services);
                        AppDeviceManager manager = new AppDeviceManager(null);
                        var appNames = manager.GetAllAppNames();
                        foreach (var n in appNames)
                        {
                            NoticePolicy _policy = new NoticePolicy
                            {
                                Category = ContractConstants.NoticeCategory_Applications,
                                Name = n,
                                NotifyLevel = 1,
                            };
                            repo.Add(_policy);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The WindowAPI call is not guarded, so an exception from it propagates to
        /// ThemeManager.SetIsDark, which logs it. An exception from WindowManager, by contrast, is
        /// swallowed silently.
        /// </summary>
        private void NotifyThemeToUi(bool isDark)
        {
            WindowAPI.NotifyUIThemeChange(isDark);
            try
            {
                WindowManager.Instance.NotifyThemeChanged(isDark);
            }
            catch
            {
            }
        }

        public override string Name
        {
            get
            {
                // The add-in's name as reported to the host.
                return "CalmeZo";
            }
        }
        [ExcludeFromCodeCoverage]
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // Every contract request is passed to RequestDispatcher unchanged, together with the
            // progress callback.
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnSchedulerEvent(ScheduleEventArgs eventArgs)
        {
            // The null-conditional call means a null argument logs null instead of throwing.
            LogUtil.Logger.Info(eventArgs?.ToIntentedJson());
        }

        public override void OnCustomEvents(Event e)
        {
            if (e == null) return;
            LogUtil.Logger.Info(e.ToIntentedJson());

            // This event is only logged; nothing else happens in response to it.
            if (e.Name == "PostOOBEQuietPeriodEndEvent")
            {
                LogUtil.Logger.Info("PostOOBEQuietPeriodEndEvent Trigger");
            }

            // Any error from handling the theme payload is caught here and again inside
            // HandleVantageThemeUpdated, so a bad event never propagates to the host.
            if (e.Name == VantageShellThemeUpdatedEventName)
            {
                try
                {
                    HandleVantageThemeUpdated(e.EventArgs);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Handle VantageShell.ThemeUpdated failed: " + ex.Message);
                }
            }
        }

        public override void OnAppxDeploymentEvent(AppxDeploymentEventArgs eventArgs)
        {
            LogUtil.Logger.Trace("AddinEntry OnAppxDeploymentEvent: appid " + eventArgs.AppxPfn);

            // Acts only when one of the two companion app package names is uninstalled. Install
            // and update triggers for those packages are only traced.
            if ((eventArgs.AppxPfn == "E046963F.EvritraCompanion_k1h2ywk1493x8"
                || eventArgs.AppxPfn == "E046963F.EvritraCompanionBeta_k1h2ywk1493x8")
                && eventArgs.Trigger == AppxDeploymentTrigger.Uninstall)
            {
                try
                {
                    // As in the constructor, a missing settings key makes the cast throw. Here the
                    // outer catch just logs it and nothing is created.
                    int enable = (int)Microsoft.Win32.Registry.GetValue(UserContractConstants.Get.MFSettingRegPath, UserContractConstants.Get.MFEnableSettingName, 0);
                    // Nothing is sent when the flag is already 0, so the system add-in is only
                    // contacted on a real transition from enabled to disabled.
                    if (enable == 1)
                    {
                        LogUtil.Logger.Info("Disable Evritra Machine Fix");
                        //Disable MachineFix and disable alert and banner from System and User addin
                        Microsoft.Win32.Registry.SetValue(UserContractConstants.Get.MFSettingRegPath, UserContractConstants.Get.MFEnableSettingName, 0, RegistryValueKind.DWord);

                        try
                        {
                            string appGuid = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
                            // The RPC client targets the system-side add-in by the identifier
                            // string on the line above.
                            var systemClient = new RpcClient(appGuid);
                            FeatureSetInfo info = new FeatureSetInfo
                            {
                                Enable = 0
                            };
                            var requst = new Request
                            {
                                Contract = ContractConstants.Get.ContractName,
                                Command = ContractConstants.Get.CommandNameFeatureSet,
                                Payload = Newtonsoft.Json.JsonConvert.SerializeObject(info)
                            };

                            // The request is sent as JSON, and the reply string is parsed only to
                            // log its error code.
                            string response = systemClient.MakeRequest(requst.ToJson());

                            LogUtil.Logger.Info(string.Format("Operate System addin result: {0}", Response.FromJson(response).ErrorCode));

                        }
                        catch (Exception ex)
                        {
                            // A failed RPC call is logged on its own, and the local registry value
                            // stays at 0, which was already written above.
                            LogUtil.Logger.Error("InnerException when send to System addin: " + ex.Message);
                        }

                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("Exception when handle app uninstall event: " + ex.Message);
                }
            }
        }

        private void HandleVantageThemeUpdated(string payload)
        {
            try
            {
                LogUtil.Logger.Info("Receive Vantage theme updated, payload: " + payload);
                // Blank or whitespace payloads are ignored, leaving the current theme as it is.
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return;
                }

                // Expects a payload such as {"mode":"dark"}. JSON that maps to nothing can produce
                // null, which is also ignored.
                var param = Newtonsoft.Json.JsonConvert.DeserializeObject<VantageThemeChangedParam>(payload);
                if (param == null)
                {
                    return;
                }

                // An unknown or empty mode string becomes System in ThemeManager, which means
                // following the system theme.
                _themeManager.ApplyVantageMode(param.Mode);
                LogUtil.Logger.Info("Theme mode received: " + param.Mode);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("HandleVantageThemeUpdated error: " + ex.Message);
            }
        }

        /// <summary>
        /// Private DTO used only to read the mode field out of the event payload.
        /// </summary>
        private class VantageThemeChangedParam
        {
            [Newtonsoft.Json.JsonProperty("mode")]
            public string Mode { get; set; }
        }
    }
}
